namespace CEActFileConverter
{
    /// <summary>A file that could not be converted.</summary>
    public class ConversionException : Exception
    {
        public ConversionException(string message, string fileName) : base(message)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
