/*
 * Exception carrying a message together with the inner exception that caused it.
 */
using System;

namespace Evnelor.Translator.Common
{
    public class StorageException : Exception
    {
        public StorageException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
