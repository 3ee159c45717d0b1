/*
 * Serializable exception holding nothing beyond an optional message; it adds no members.
 */
using System;

namespace CEImport
{
    [Serializable]
    public class StateOutOfSynchException : Exception
    {
        public StateOutOfSynchException() { }
        public StateOutOfSynchException(string message) : base(message) { }
    }

   
}
