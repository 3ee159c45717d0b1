/*
 * Exception for trigger file failures, taking either a message alone or a message with an inner
 * exception.
 */
using System;

namespace CEImport.Triggers
{
    public class TriggerFileException : Exception
    {
        public TriggerFileException(string message)
            : base(message)
        {
        }

        public TriggerFileException(string message, Exception ex)
            : base(message, ex)
        {
        }
    }
}
