namespace CEActFileConverter
{
    /// <summary>
    /// Sets the licence of the document libraries the converter works with. A refused licence is
    /// not caught: without it those libraries cannot be used.
    /// </summary>
    public class LicenseHandler
    {
        const string LicenseName = "Aspose.Total.NET.lic";

        public void LoadAsposeLicenses()
        {
            new Aspose.Words.License().SetLicense(LicenseName);
            new Aspose.Cells.License().SetLicense(LicenseName);
            new Aspose.Slides.License().SetLicense(LicenseName);
            new Aspose.Pdf.License().SetLicense(LicenseName);
        }
    }
}
