/*
 * Pairs a value with an integer status, where a negative Result marks failure and the implicit
 * bool conversion reports success. The public constructors put the caller's member name in front
 * of the message.
 */
using System;
using System.Runtime.CompilerServices;

namespace ElvoLor
{
    public class ResultInt<T>
    {
        public T Value { get; }
        public int Result { get; }
        public string Message { get; }
        
        public bool HasValue => Result >= 0;

        private ResultInt(string message, int result)
        {
            this.Message = message;
            this.Result = result;
        }

        public ResultInt(T value, int result, string message = null, [CallerMemberName] string funcName = null)
        {
            this.Value = value;
            this.Result = result;

            if (!String.IsNullOrWhiteSpace(message))
                this.Message = String.IsNullOrWhiteSpace(funcName) ? message : $"{funcName}() -> {message}";
        }

        /// <summary>
        /// Always sets Result to -1, so HasValue is false; a call from Parse with "bad" gives
        /// "Parse() -&gt; bad".
        /// </summary>
        public ResultInt(string message, [CallerMemberName] string funcName = "")
        {
            this.Result = -1;
            this.Message = $"{funcName}() -> {message}";
        }

        public static implicit operator bool(ResultInt<T> result) => result.HasValue;

        /// <summary>
        /// Built once with the private constructor, so its message stays "Error" with no caller
        /// prefix.
        /// </summary>
        public static ResultInt<T> Error { get; } = new ResultInt<T>("Error", -1);
    }
}
