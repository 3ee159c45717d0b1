/*
 * Serializable exception carrying only an optional message; callers decide when to throw it.
 */
using System;

namespace CEImport
{
    [Serializable]
    public class StateLockedException : Exception
    {
        public StateLockedException() { }
        public StateLockedException(string message) : base(message) { }
    }



}
