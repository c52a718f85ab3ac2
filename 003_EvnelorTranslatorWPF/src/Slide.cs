/*
 * Plain data holder for one slide's header, details text and image string; ToString returns the
 * header for display.
 */
namespace Evnelor.Translator.WPF
{
    public class Slide
    {
        public string Header
        {
            get;
            set;
        }

        public string Details
        {
            get;
            set;
        }

        public string Image
        {
            get;
            set;
        }

        public override string ToString()
        {
            return this.Header;
        }
    }
}
