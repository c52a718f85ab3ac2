/*
 * Serves dictionary lookups (meanings and word completions) from a native WordNet library loaded
 * from a "wordNet_pack" folder under the models folder. The constructor initialises the library
 * before registering the service and subscribes to download-folder changes. Each lookup passes
 * ANSI strings plus a preallocated StringBuilder that the native call fills. When the downloads
 * folder moves, the handler copies the English pack to the new location, re-initialises the
 * library and deletes the old copy.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text;
using System.Web.Script.Serialization;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    public class WordNetService : IDictionaryService
    {
        /// <summary>
        /// Initial capacity of each result buffer, in characters, and so the space the native call
        /// has to write into.
        /// </summary>
        private const int RESULT_SIZE = 8196;

        /// <summary>
        /// All imports marshal StringBuilder arguments as ANSI with cdecl calls; each output
        /// parameter must be allocated by the caller before the call.
        /// </summary>
        [DllImport("WordNetLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int initWN(StringBuilder pathToFolder);

        [DllImport("WordNetLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getMeaningByWord(StringBuilder word, int mode, StringBuilder lang, StringBuilder result);

        [DllImport("WordNetLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getAutoCompleteByWord(StringBuilder word, StringBuilder lang, StringBuilder result);

        [DllImport("WordNetLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getTranslatedWordByWord(StringBuilder word, StringBuilder from, StringBuilder to, StringBuilder result);

        [DllImport("WordNetLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getMeaningWithTransWord(StringBuilder word, StringBuilder lang, StringBuilder result);

        private JavaScriptSerializer _serializer = new JavaScriptSerializer();

        /// <summary>
        /// Init runs first so the library is loaded, when its folder exists, before other code can
        /// resolve IDictionaryService from GSP.
        /// </summary>
        public WordNetService()
        {
            Init();

            GSP.Add<IDictionaryService>(this);
            SettingsService.DownloadsFolderChanged += SettingsService_DownloadsFolderChanged;
        }

        /// <summary>
        /// Does nothing when the pack folder is absent, and swallows any exception, including a
        /// failure to load the native DLL, so construction always completes.
        /// </summary>
        private void Init()
        {
            try
            {
                string modelsPath = GSP.Get<ISettingsService>().GetModelsFolder();
                string wordNetFolder = Path.Combine(modelsPath, "wordNet_pack");
                if (Directory.Exists(wordNetFolder))
                {
                    int result = initWN(new StringBuilder(wordNetFolder));
                }
            }
            catch (Exception)
            {
            }
        }

        public LexicalMeaningResponse GetLexicalMeaning(string word, string fromCode, string toCode)
        {
            LexicalMeaningResponse result = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(word) && !string.IsNullOrWhiteSpace(fromCode))
                {
                    fromCode = fromCode.Split('_')[0];

                    StringBuilder builder = new StringBuilder(RESULT_SIZE, Int32.MaxValue);

                    int res = getMeaningWithTransWord(new StringBuilder(word), new StringBuilder(fromCode), builder);

                    string resultString = builder.ToString();

                    // The native reply is marshalled as ANSI text. Turning it back into bytes with
                    // the default code page and decoding those bytes as UTF-8 reads the reply as
                    // UTF-8 text.
                    var bytes = Encoding.Default.GetBytes(resultString);
                    resultString = Encoding.UTF8.GetString(bytes);
                    // The decoded reply is parsed as JSON into a LexicalResult; malformed JSON
                    // ends up as a TranslateException.
                    result = new LexicalMeaningResponse()
                    {
                        Result = _serializer.Deserialize<LexicalResult>(resultString)
                    };
                }
            }
            catch (Exception e)
            {
                throw new TranslateException(e.Message, e);
            }

            return result;
        }

        /// <summary>
        /// Returns the completions for word as a string array, or null when word or langCode is
        /// blank.
        /// </summary>
        public IEnumerable GetWordDictionary(string word, string langCode)
        {
            IEnumerable result = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(word) && !string.IsNullOrWhiteSpace(langCode))
                {
                    langCode = langCode.Split('_')[0];

                    StringBuilder builder = new StringBuilder(RESULT_SIZE, Int32.MaxValue);
                    int res = getAutoCompleteByWord(new StringBuilder(word), new StringBuilder(langCode), builder);

                    // Suggestions come back one per line; empty lines are dropped.
                    result = builder.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            catch (Exception e)
            {
                throw new TranslateException(e.Message, e);
            }

            return result;
        }

        /// <summary>
        /// Only the English pack is moved, and nothing happens unless both folders are given and
        /// the old pack exists.
        /// </summary>
        private void SettingsService_DownloadsFolderChanged(string oldFolder, string newFolder)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(oldFolder) && !string.IsNullOrWhiteSpace(newFolder))
                {
                    string currentPath = Path.Combine(oldFolder, "Models", "wordNet_pack", "en");
                    string newPath = Path.Combine(newFolder, "Models", "wordNet_pack", "en");

                    // The same folder chosen again keeps its pack where it is.
                    if (Directory.Exists(currentPath) && !string.Equals(currentPath, newPath, StringComparison.OrdinalIgnoreCase))
                    {
                        DirectoryInfo destDir = new DirectoryInfo(newPath);
                        // Directory.Move cannot cross drives and fails while the library holds the
                        // pack open, so the files are copied: an existing target is deleted first,
                        // and otherwise its parent is created.
                        if (destDir.Exists)
                            destDir.Delete(true);
                        else
                        if (!destDir.Parent.Exists)
                            Directory.CreateDirectory(destDir.Parent.FullName);
                        foreach (string file in Directory.GetFiles(currentPath, "*", SearchOption.AllDirectories))
                        {
                            // The part of each file path after the old pack root is appended to
                            // the new root. With the old root "D:\old\Models\wordNet_pack\en" and
                            // file "D:\old\Models\wordNet_pack\en\dict\index", "\dict\index" is
                            // appended to the new root.
                            string newFile = newPath + file.Substring(currentPath.Length);
                            Directory.CreateDirectory(Path.GetDirectoryName(newFile));
                            File.Copy(file, newFile);
                        }

                        // Re-initialise the library so it loads from the folder currently given by
                        // settings, then the old copy is deleted.
                        Init();
                        Directory.Delete(currentPath, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged and are not rethrown into the settings code that raised
                // the event. Files already copied stay in place.
                Logger.Log?.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public SentencesByWordResponse GetSentencesByWord(string word, string fromCode, string toCode)
        {
            return null;
        }
    }
}
