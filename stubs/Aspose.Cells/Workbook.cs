// Stand-in for the Aspose.Cells library: a workbook of which only the built-in properties of an .xlsx are read.
namespace Aspose.Cells
{
    public class Workbook : IDisposable
    {
        public Workbook(string fileName)
        {
            BuiltInDocumentProperties = CoreProperties.Read(fileName);
        }

        public CoreProperties BuiltInDocumentProperties { get; }

        // The package is read and closed by the constructor; nothing stays open.
        public void Dispose()
        {
        }
    }
}
