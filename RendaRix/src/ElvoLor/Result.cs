/*
 * Holds either a value or an error message prefixed with the caller's name. A null Message means
 * success, which the bool conversion tests.
 */
using System.Runtime.CompilerServices;

namespace ElvoLor
{
    public class Result<T>
    {
        /// <summary>
        /// Counts as success even though Result&lt;bool&gt;.Empty has a Value of false.
        /// </summary>
        public static Result<T> Empty { get; } = new Result<T>(default(T));

        public T Value { get; }

        public string Message { get; }

        public bool HasValue => Message == null;

        public Result(T value)
        {
            Value = value;
        }

        public Result(string message, [CallerMemberName] string funcName = "")
        {
            Message = $"{funcName}() -> {message}";
        }

        public static implicit operator bool(Result<T> result) => result.HasValue;
    }
}
