/*
 * Reports how a long operation ended. The flags have protected setters and Value has an internal
 * one, so results are normally built with the static factories. Canceled leaves IsSuccessful false
 * and ErrorMessage null, and Failure(Exception) keeps just the exception's Message.
 */
using System;

namespace Evnelor.Translator.Common
{
    /// <summary>
    /// Outcome of a long operation: successful, canceled, or failed with a message.
    /// </summary>
    public class Result
    {
        public bool IsSuccessful { get; protected set; }

        public bool IsCanceled { get; protected set; }

        public string ErrorMessage { get; protected set; }

        public static Result<T> Success<T>(T value) => new Result<T> { IsSuccessful = true, Value = value };

        public static Result<T> Failure<T>(string errorMessage) => Result<T>.Failure(errorMessage);
    }

    public class Result<T> : Result
    {
        public T Value { get; internal set; }

        public static Result<T> Failure(string errorMessage) => new Result<T> { ErrorMessage = errorMessage };

        public static Result<T> Failure(Exception exception) => Failure(exception.Message);

        public static Result<T> Canceled() => new Result<T> { IsCanceled = true };
    }
}
