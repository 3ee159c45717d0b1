namespace CECommon.Structures;

/// <summary>Data of the monthly licence report (also sent as JSON with the report mail).</summary>
public class LicenseReport
{
    public string ClientId { get; set; }
    public string ClientName { get; set; }
    public string LicenseId { get; set; }
    public DateTime CreationDate { get; set; }
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public List<LicenseInfo> Licenses { get; set; } = new();
    public List<LicenseReportAccount> Accounts { get; set; } = new();
}
