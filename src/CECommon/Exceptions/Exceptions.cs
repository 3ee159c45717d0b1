using System.Runtime.Serialization;

namespace CECommon.Exceptions
{
    /// <summary>The service must stop: it cannot go on with this configuration or licence.</summary>
    [Serializable]
    public class StopApplicationException : Exception
    {
        public StopApplicationException() { }

        public StopApplicationException(string message) : base(message) { }

        protected StopApplicationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>The service must restart itself (memory trouble, invalid configuration).</summary>
    [Serializable]
    public class RestartRequiredException : Exception
    {
        public RestartRequiredException(string message) : base(message) { }
    }

    /// <summary>A new configuration was activated or published; the service restarts to load it.</summary>
    [Serializable]
    public class PublishRequiredException : Exception
    {
        public PublishRequiredException(string message) : base(message) { }
    }

    /// <summary>Content of a type that the workflow does not accept.</summary>
    [Serializable]
    public class UnsupportedTypeException : Exception
    {
        public UnsupportedTypeException(string message) : base(message) { }
    }
}
