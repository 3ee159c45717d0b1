/*
 * Holds the output formats of a conversion step, each with the ID of a profile it refers to.
 * LoadProfilesToObject asks the static lookup events for those profiles and stores them on the
 * object.
 */
using CEActRecognition.Settings;
using CECommon;

namespace CEActFileConverter.Settings
{
    /// <summary>
    /// A conversion step and its output formats. LoadProfilesToObject copies the profiles the
    /// formats refer to into the object, so a helper process that only gets its XML has them too.
    /// </summary>
    public class ConvertSettings : SettingsProfile
    {
        public PdfSettings PdfSettings { get; set; } = new PdfSettings();
        public TifSettings TifSettings { get; set; } = new TifSettings();
        public JpegSettings JpegSettings { get; set; } = new JpegSettings();

        public void LoadProfilesToObject()
        {
            PdfSettings.LoadProfilesToObject();
            TifSettings.LoadProfilesToObject();
            JpegSettings.LoadProfilesToObject();
        }
    }

    public class PdfSettings
    {
        /// <summary>
        /// A static event, shared by all instances; whoever resolves profiles must subscribe before
        /// LoadProfilesToObject runs.
        /// </summary>
        public static event Func<Guid, PdfExportSettings> GetPdfExportSettings;

        public Guid PdfExportSettingsId { get; set; }
        public PdfExportSettings PdfExportSettings { get; set; }

        public void LoadProfilesToObject()
        {
            // Without a subscriber the profile is set to null, clearing any earlier value. With
            // several subscribers, the last one's result is kept, as with any multicast Func.
            PdfExportSettings = GetPdfExportSettings?.Invoke(PdfExportSettingsId);
        }
    }

    public class TifSettings
    {
        public static event Func<Guid, TifCompressionSettings> GetCompressionSettings;

        public Guid CompressionSettingsId { get; set; }
        public TifCompressionSettings CompressionSettings { get; set; }

        public void LoadProfilesToObject()
        {
            CompressionSettings = GetCompressionSettings?.Invoke(CompressionSettingsId);
        }
    }

    public class JpegSettings
    {
        public static event Func<Guid, JpegCompressionSettings> GetCompressionSettings;

        public Guid CompressionSettingsId { get; set; }
        public JpegCompressionSettings CompressionSettings { get; set; }

        public void LoadProfilesToObject()
        {
            CompressionSettings = GetCompressionSettings?.Invoke(CompressionSettingsId);
        }
    }

    public class TifCompressionSettings : SettingsProfile
    {
    }

    public class JpegCompressionSettings : SettingsProfile
    {
    }
}
