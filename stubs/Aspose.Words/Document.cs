// Stand-in for the Aspose.Words library: a Word document of which only the built-in properties of a .docx are read.
namespace Aspose.Words
{
    public class Document
    {
        public Document(string fileName)
        {
            BuiltInDocumentProperties = CoreProperties.Read(fileName);
        }

        public CoreProperties BuiltInDocumentProperties { get; }
    }
}
