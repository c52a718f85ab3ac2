/*
 * Describes the models response: each package is matched to a language by Full_Code and turned
 * into a download item, with its version and sizes parsed from these string fields.
 */
namespace Evnelor.Translator.Services
{
    public class LanguageModelsResponse
    {
        public string Err { get; set; }
        public ResponsePackage[] Result { get; set; }
    }

    public class ResponsePackage
    {
        public int Id { get; set; }
        public string Lang { get; set; }
        public string Full_Code { get; set; }
        public string Local_Name { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public ResponseFile Model { get; set; }
        public ResponseFile Update { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3} {4}", Id, Lang, Full_Code, Type, Version);
        }
    }

    public class ResponseFile
    {
        public string Url { get; set; }
        /// <summary>
        /// Kept as text and parsed with long.Parse during conversion, so it must hold a whole
        /// number.
        /// </summary>
        public string Size { get; set; }
        public string CompressedSize { get; set; }
    }
}
