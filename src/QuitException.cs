/*
 * Exception that tells the program to stop at once. It carries only the standard message and
 * inner-exception constructors, plus the serialization constructor used by [Serializable].
 */
using System;
using System.Runtime.Serialization;

namespace Belravio.MFind {
    /// <summary>
    /// プログラムを直ちに終了させることを指示する例外クラス。
    /// </summary>
    [Serializable]
    public class QuitException : Exception {
        public QuitException() { }
        public QuitException(string message) : base(message) { }
        public QuitException(string message, Exception inner) : base(message, inner) { }
        protected QuitException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    }

}
