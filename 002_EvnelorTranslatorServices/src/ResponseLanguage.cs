/*
 * Describes one language entry returned by the service, including named mode flags that
 * ConvertToLanguages turns into capability booleans.
 */
namespace Evnelor.Translator.Services
{
    public class ResponseLanguage
    {
        public string Full_Code { get; set; }
        public string Code_Alpha_1 { get; set; }
        public string EnglishName { get; set; }
        public string CodeName { get; set; }
        public string FlagPath { get; set; }
        public ResponseMode[] Modes { get; set; }

        public override string ToString()
        {
            return Code_Alpha_1 + " " + EnglishName + " " + FlagPath;
        }
    }

    public class ResponseMode
    {
        public string Name { get; set; }
        /// <summary>
        /// A mode counts as available only when Value is true.
        /// </summary>
        public bool Value { get; set; }
    }
}
