/*
 * Builds the whole multipart body in a MemoryStream first, and only then creates the HTTP POST.
 * This order lets ContentLength be set to the body's exact byte count, and the Content-Type header
 * names the same boundary that separates the parts. The response is returned unread, so the caller
 * owns it and must dispose it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// Posts multipart/form-data: FileParameter values as files, everything else as text fields
    /// (null as an empty one).
    /// </summary>
    public static class FileUploader
    {
        public class FileParameter
        {
            public byte[] File { get; }
            public string FileName { get; }
            public string ContentType { get; }

            public FileParameter(byte[] file, string fileName, string contentType)
            {
                File = file;
                FileName = fileName;
                ContentType = contentType;
            }
        }

        public static HttpWebResponse MultipartFormDataPost(string url, string userAgent, Dictionary<string, object> parameters)
        {
            // The "N" format gives 32 hex digits with no hyphens, so the boundary is ten dashes
            // plus 32 hex digits. Each part line adds two more dashes in front of it.
            var boundary = "----------" + Guid.NewGuid().ToString("N");
            byte[] body;
            using (var stream = new MemoryStream())
            {
                foreach (var parameter in parameters)
                {
                    string header;
                    // A null value fails this type test and goes to the text branch, where
                    // interpolation renders it as nothing.
                    if (parameter.Value is FileParameter file)
                    {
                        // A blank line (CRLF CRLF) ends the part headers. The raw file bytes
                        // follow, and the CRLF written after them closes the part before the next
                        // boundary.
                        header = $"--{boundary}\r\nContent-Disposition: form-data; name=\"{parameter.Key}\"; filename=\"{file.FileName}\"\r\nContent-Type: {file.ContentType}\r\n\r\n";
                        Write(stream, header);
                        stream.Write(file.File, 0, file.File.Length);
                        Write(stream, "\r\n");
                    }
                    else
                    {
                        header = $"--{boundary}\r\nContent-Disposition: form-data; name=\"{parameter.Key}\"\r\n\r\n{parameter.Value}\r\n";
                        Write(stream, header);
                    }
                }
                // The trailing "--" marks the closing delimiter, so it must come after every part.
                Write(stream, $"--{boundary}--\r\n");
                body = stream.ToArray();
            }

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.UserAgent = userAgent;
            // Must be set before GetRequestStream, and must equal the number of bytes written
            // next.
            request.ContentLength = body.Length;
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }
            return (HttpWebResponse)request.GetResponse();
        }

        private static void Write(Stream stream, string text)
        {
            // Boundary lines, field names and text values are all encoded as UTF-8, so a non-ASCII
            // character takes more than one byte.
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
