// Stand-in for the paid Aspose.Words library's licence: no licence can be had here, so it always refuses.
namespace Aspose.Words
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("No valid Aspose.Words licence: " + licenseName);
        }
    }
}
