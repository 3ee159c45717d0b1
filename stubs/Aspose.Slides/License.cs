// Stand-in for the paid Aspose.Slides library's licence: no licence can be had here, so it always refuses.
namespace Aspose.Slides
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("No valid Aspose.Slides licence: " + licenseName);
        }
    }
}
