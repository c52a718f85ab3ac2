/*
 * Carries the modifier and key of a pressed key combination; only this assembly can create one.
 */
using System;

namespace Evnelor.Translator.WPF
{
    public class KeyPressedEventArgs : EventArgs
    {
        internal KeyPressedEventArgs(ModKeys modifier, System.Windows.Forms.Keys key)
        {
            Modifier = modifier;
            Key = key;
        }

        public ModKeys Modifier { get; }

        public System.Windows.Forms.Keys Key { get; }
    }
}
