/*
 * Holds app details, a feedback address and a message as settable properties; strings start null
 * and appPaid starts false.
 */
namespace Evnelor.Translator.WPF
{
	public class AttachmentFormat
	{
		public string appVersion { get; set; }
		public string appPlatform { get; set; }
		public string appLanguage { get; set; }
		public bool appPaid { get; set; }
		public string feedBackEmail { get; set; }
		public string message { get; set; }
		public string uuid { get; set; }
		public string store { get; set; }
	}
}
