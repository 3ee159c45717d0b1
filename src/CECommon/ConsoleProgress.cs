namespace CECommon
{
    /// <summary>Reports progress by calling the handler at once on the reporting thread.</summary>
    public class ConsoleProgress<T> : IProgress<T>
    {
        private readonly Action<T> handler;

        public ConsoleProgress(Action<T> handler)
        {
            this.handler = handler;
        }

        public void Report(T value)
        {
            handler?.Invoke(value);
        }
    }
}
