using System.ComponentModel.DataAnnotations;

namespace CECommon.Structures;

/// <summary>
/// A licence volume (product or engine) as stored for the licence report.
/// </summary>
public class LicenseInfo
{
    public enum Types
    {
        Document
    }

    public enum RenewalTypes
    {
        Monthly
    }

    [Key]
    public int Id { get; set; }
    public string? LicenseId { get; set; }
    public Types LicenseType { get; set; }
    public RenewalTypes RenewalType { get; set; }
    public int CntTotal { get; set; }
    public int CntRemaining { get; set; }
}

/// <summary>
/// Licence counts of one account for a report period.
/// </summary>
public class LicenseReportAccount
{
    public int AccountId { get; set; }
    public string? AccountName { get; set; }
    public int? ProjectId { get; set; }
    public string? ProjectName { get; set; }
    public int CountLicDoc { get; set; }
    public int CountLicAdv { get; set; }
    public int CountLicAnoPage { get; set; }
    public int CountLicClassPage { get; set; }
    public int CountPage { get; set; }
}
