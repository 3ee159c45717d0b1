// Stand-in for the paid Aspose.Pdf library's licence: no licence can be had here, so it always refuses.
namespace Aspose.Pdf
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("No valid Aspose.Pdf licence: " + licenseName);
        }
    }
}
