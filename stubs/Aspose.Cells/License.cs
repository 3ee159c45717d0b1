// Stand-in for the paid Aspose.Cells library's licence: no licence can be had here, so it always refuses.
namespace Aspose.Cells
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("No valid Aspose.Cells licence: " + licenseName);
        }
    }
}
