// Part of the CEActRecognition stand-in assembly (stubs/): the actions the recognition helper program is started with.
namespace CEActRecognition
{
    /// <summary>
    /// What the recognition helper program does with a file; it gets the value as an integer.
    /// </summary>
    public enum Actions
    {
        Recognize,
        ExportPdf
    }
}
