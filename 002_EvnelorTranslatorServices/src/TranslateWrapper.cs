/*
 * Declares the cdecl entry points of the native translator library. The caller runs initCylania,
 * then translateCylania for each text, then closeCylania with the same index. Each returns an int
 * and receives error as a buffer that the native side can fill, so its capacity must be set
 * beforehand.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// Native engine bindings. index selects the engine instance set up by initCylania and is
    /// passed unchanged to translate and close.
    /// </summary>
    public static class TranslateWrapper
    {
        /// <summary>
        /// The three path strings are converted to ANSI, so characters outside the system code page
        /// may not survive the conversion.
        /// </summary>
        [DllImport("Cylania_C_Translator_Lib.dll",
        EntryPoint = "initCylania", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.I4)]
        public static extern int initCylania(
            [MarshalAsAttribute(UnmanagedType.LPStr)] string exportModelDir,
            [MarshalAsAttribute(UnmanagedType.LPStr)] string fromToSpmModel,
            [MarshalAsAttribute(UnmanagedType.LPStr)] string toFromSpmModel,
            int index,
            StringBuilder error);

        /// <summary>
        /// sourceText is passed as raw bytes, so the caller chooses its encoding. resultText, like
        /// error, is filled in place and must be large enough.
        /// </summary>
        [DllImport("Cylania_C_Translator_Lib.dll",
        EntryPoint = "translateCylania", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.I4)]
        public static extern int translateCylania(
            byte[] sourceText,
            StringBuilder resultText,
            int index,
            StringBuilder error);

        [DllImport("Cylania_C_Translator_Lib.dll",
        EntryPoint = "closeCylania", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAsAttribute(UnmanagedType.I4)]
        public static extern int closeCylania(
            int index, StringBuilder error);
    }
}
