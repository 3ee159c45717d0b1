// Stand-in for the Aspose.Slides library: a presentation of which only the document properties of a .pptx are read.
namespace Aspose.Slides
{
    public class Presentation : IDisposable
    {
        public Presentation(string fileName)
        {
            DocumentProperties = CoreProperties.Read(fileName);
        }

        public CoreProperties DocumentProperties { get; }

        // The package is read and closed by the constructor; nothing stays open.
        public void Dispose()
        {
        }
    }
}
