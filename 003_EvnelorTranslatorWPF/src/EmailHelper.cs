/*
 * Sends a support feedback message over SMTP. MailSettings carries the recipient, subject, server,
 * port, credentials, timeout and attachment name, and Default fills them with the app's values.
 * SendEmail builds an HTML message whose body holds the user's text followed by app and OS
 * details. The same data goes along as a JSON attachment. The OS description comes from a WMI
 * query in GetOSVersionAndCaption, while GetOsFriendlyName maps Environment version numbers to
 * Windows names.
 */
using System.Management;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using Evnelor.Translator.Services.Misc;
using System.Threading.Tasks;
using System;
using System.Globalization;
using System.Net.Mime;
using System.Threading;


namespace Evnelor.Translator.WPF
{
    public class MailSettings
    {
        public string From { get; set; }
        public string FromDisplayName { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int Timeout { get; set; }
        public string AttachmentName { get; set; }

        /// <summary>
        /// Each access builds a new instance, so a caller can change its copy without touching
        /// anyone else's. Port 0 makes SendEmail use the host-only SmtpClient constructor. Timeout
        /// 15000 is 15 seconds.
        /// </summary>
        public static MailSettings Default => new MailSettings
        {
            From = "desktopclient@mail.example",
            FromDisplayName = "Windows Desktop Client",
            To = "support@mail.example",
            Subject = "Translator Windows Support",
            Host = "smtp.mail.example",
            Port = 0,
            UserName = "<SMTP_USERNAME_BASE64>".FromBase64(),
            Password = "<SMTP_PASSWORD_BASE64>".FromBase64(),
            Timeout = 15000,
            AttachmentName = "clientParameters.json"
        };
    }

    public static class EmailHelper
    {

        public static async Task SendEmail(string feedBackEmail, string message,MailSettings settings)
        {
            // A blank address or message, or null settings, returns quietly without sending, so
            // the caller gets no error and no mail.
            if (string.IsNullOrWhiteSpace(feedBackEmail) || string.IsNullOrWhiteSpace(message) || (settings == null))
                return;

            // From
            var maFrom = new MailAddress(feedBackEmail);

            // To
            var maTo = new MailAddress(settings.To);

            // UTF-8 for the body, headers and subject keeps non-Latin feedback text intact.
            var mailMessage = new MailMessage(maFrom, maTo)
            {
                BodyEncoding = Encoding.UTF8,
                HeadersEncoding = Encoding.UTF8,
                SubjectEncoding = Encoding.UTF8,
                BodyTransferEncoding = TransferEncoding.EightBit,

                Priority = MailPriority.High,
                Subject = settings.Subject,
                IsBodyHtml = true
            };

            // Attachment
            var attachmentFormat = new AttachmentFormat
            {
                appVersion = $"v{Assembly.GetExecutingAssembly().GetName().Version}",
                appPlatform = "windowsDesktop",
                appLanguage = Thread.CurrentThread.CurrentUICulture.Name.Replace("-", "_"),
                appPaid = await GSP.Get<ISettingsService>().GetIsPaidVersion(),
                feedBackEmail = feedBackEmail,
                uuid = GSP.Get<ISettingsService>().GetAppUuid(),
                message = message,
                store = AnalyticsInfo.Instance.app_store
            };


            // JavaScriptSerializer writes the public members of AttachmentFormat as one JSON
            // object. This is the same data the body lists below.
            var jsonString = new JavaScriptSerializer().Serialize(attachmentFormat);

            // The JSON text is sent as a file named by settings.AttachmentName, for example
            // clientParameters.json. It is Base64 encoded with a UTF-8 charset, so non-ASCII
            // message text survives transport.
            var attachment = Attachment.CreateAttachmentFromString(jsonString, settings.AttachmentName);
            attachment.NameEncoding = Encoding.UTF8;
            attachment.ContentType.CharSet = "utf-8";
            attachment.TransferEncoding = TransferEncoding.Base64;

            mailMessage.Attachments.Add(attachment);

            // Add info to body

            var body = new StringBuilder();

            body.AppendLine(message);
            // IsBodyHtml is true, so line breaks come from the <br> tags. The newlines added by
            // AppendLine would not show.
            body.AppendLine("<br>");
            body.AppendLine("<br>");
            body.AppendLine("-------<br>");
            body.AppendLine("App version: " + attachmentFormat.appVersion + "<br>");
            body.AppendLine("App platform: " + attachmentFormat.appPlatform + "<br>");
            body.AppendLine("App language: " + attachmentFormat.appLanguage + "<br>");
            body.AppendLine("OS version: " + GetOSVersionAndCaption() + "<br>");
            // InstalledUICulture is the language Windows was installed with, which can differ from
            // the app language above. That one is taken from the thread's UI culture.
            body.AppendLine("OS language: " + $"{CultureInfo.InstalledUICulture.TwoLetterISOLanguageName}" + "<br>");
            body.AppendLine($"App paid: {attachmentFormat.appPaid}<br>");
            body.AppendLine("Feedback e-mail: " + feedBackEmail + "<br>");
            body.AppendLine("UUID: " + attachmentFormat.uuid + "<br>");
            body.AppendLine("Store: " + attachmentFormat.store + "<br>");
            body.AppendLine("-------<br>");

            mailMessage.Body = body.ToString();

            // SMTP
            SmtpClient client = (settings.Port > 0) ? new SmtpClient(settings.Host, settings.Port) : new SmtpClient(settings.Host);
            client.EnableSsl = true;
            client.UseDefaultCredentials = false;

            var credentials = new NetworkCredential
            {
                UserName = settings.UserName,
                Password = settings.Password
            };

            client.Credentials = credentials;
            client.Timeout = settings.Timeout; // milliseconds
            // Send is synchronous and blocks the calling thread for up to Timeout milliseconds. An
            // SMTP failure throws and reaches the caller through the Task.
            client.Send(mailMessage);
        }

        public static string GetOSVersionAndCaption()
        {
            // Only the first Win32_OperatingSystem result is used, giving text such as "<caption>,
            // <version>".
            var searcher = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem");
            try
            {
                foreach (var os in searcher.Get())
                {
                    string version = os["Version"].ToString();
                    string caption = os["Caption"].ToString();

                    return caption + ", " + version;
                }
            }
            catch
            {
            }

            return "Unknown OS";
        }

        public static string GetOsFriendlyName()
        {
            var os = System.Environment.OSVersion;
            
            // The checks match exact major and minor pairs. For example, 6.3 gives "Windows 8.1",
            // and a pair not listed, such as 5.0, gives "Unknown OS".
            if ((os.Version.Major == 10))
                return "Windows 10";

            if ((os.Version.Major == 6) && (os.Version.Minor == 3))
                return "Windows 8.1";

            if ((os.Version.Major == 6) && (os.Version.Minor == 2))
                return "Windows 8";

            if ((os.Version.Major == 6) && (os.Version.Minor == 1))
                return "Windows 7";

            if ((os.Version.Major == 6) && (os.Version.Minor == 0))
                return "Windows Vista";

            if ((os.Version.Major == 5) && (os.Version.Minor == 2))
                return "Windows XP Professional Edition";

            if ((os.Version.Major == 5) && (os.Version.Minor == 1))
                return "Windows XP";

            return "Unknown OS";
        }
    }
}
