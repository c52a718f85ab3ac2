/*
 * Holds a saved window layout with no logic of its own: size, position, window state, whether the
 * header, footer and side panels are shown, their sizes, vertical orientation and which of the
 * history, bookmarks and dictionary toggles is checked.
 */
using System.Windows;

namespace Evnelor.Translator.WPF
{
    public class Layout
    {
        public double Width { get; set; }
        public double Height { get; set; }

        public double Left { get; set; }
        public double Top { get; set; }

        public bool IsVertical { get; set; }
        public bool IsHeaderVisible { get; set; }
        public bool IsFooterVisible { get; set; }
        public bool IsSideVisible { get; set; }

        public double TranslateWidth { get; set; }
        public double SideWidth { get; set; }
        public double HeaderHeight { get; set; }
        public double FooterHeight { get; set; }

        public bool IsHistoryChecked { get; set; }
        public bool IsBookmarksChecked { get; set; }
        public bool IsDictionaryChecked { get; set; }

        public WindowState WindowState { get; set; }
    }
}
