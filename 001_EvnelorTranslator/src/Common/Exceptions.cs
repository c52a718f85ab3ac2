using System;
using System.Net;

namespace Evnelor.Translator.Common
{
    public enum TranslateError
    {
        None,
        Unknown,
        UnknownError,
        ModelNotFound,
        DownloadLanguageFile
    }

    /// <summary>
    /// A translation failure; Error tells the program which remedy to offer.
    /// </summary>
    public class TranslateException : Exception
    {
        public TranslateError Error { get; }

        public TranslateException(string message) : this(message, null)
        {
        }

        public TranslateException(string message, Exception innerException) : this(message, innerException, TranslateError.Unknown)
        {
        }

        public TranslateException(string message, Exception innerException, TranslateError error) : base(message, innerException)
        {
            Error = error;
        }
    }

    /// <summary>
    /// A failed web request; Message is the server's error text.
    /// </summary>
    public class TranslateWebException : Exception
    {
        public string Address { get; }

        public int StatusCode { get; }

        public TranslateWebException(WebException ex, string address, string error, int status) : base(error, ex)
        {
            Address = address;
            StatusCode = status;
        }
    }
}
