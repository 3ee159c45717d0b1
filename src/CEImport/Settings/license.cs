/*
 * Models a product license that is checked against the local machine, the configured profiles and
 * the consumed volume. Validate first requires every profile feature in use to be covered by a
 * licensed addon (CheckAddons), then requires a licensed server whose name equals the local DNS
 * host name and which shares an IPv4, IPv6 or MAC address with a local network interface.
 * MergeLicenseFile folds an addon license into this one by adding its first volume, its addons and
 * its new servers. IncrementVolume charges document and process steps against the month's Usage
 * entry, and the XmlIgnore properties derive totals and remaining volume by summing Volumes and
 * CountersImport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml.Serialization;
using CECommon.Interfaces;
using CECommon;
using CEActRecognition.Settings;
using CEImport.Exceptions;
using System.Runtime.InteropServices;

namespace CEImport.Settings
{
    public sealed class License
    {
        public string LicenseRegKey => @"License";
        public Guid Id { get; set; }
        public Guid BaseLicenseGuid { get; set; }        
        public DateTime CreationDate { get; set; }        
        public DateTime LastLicenseWarningSent { get; set; }
        public DateTime LastLicenseReportSent { get; set; }
        /// <summary>
        /// Validate and ValidateDesigner reject a license with this flag unless the caller passes
        /// isAddon as true.
        /// </summary>
        public bool IsAddonLicense { get; set; }
        /// <summary>
        /// On an addon being merged, this flag shortens its merge window to 4 days and marks every
        /// server of this license as reset pending.
        /// </summary>
        public bool IsLicenseMatchReset { get; set; }
        public string EndUserName { get; set; }
        public string EndUserId { get; set; }
        public string ResellerName { get; set; }
        public string ResellerId { get; set; }        
        public DateTime LastProcessedDate { get; set; }
        public DateTime LastLicenseResetDate { get; set; }        
        /// <summary>
        /// Each merged addon is recorded here with its activation time, and MergeLicenseFile
        /// refuses an addon whose Id is already listed.
        /// </summary>
        public List<AddedLicense> AddedLicenses { get; set; }
        public List<Addons> Addons { get; set; }
        /// <summary>
        /// Exposes Addons as plain ints. The getter returns an empty list when Addons is null, and
        /// the setter replaces Addons wholesale, casting each int back to the enum.
        /// </summary>
        public List<int> AddonsTemp
        {
            get => Addons?.Select(p => (int)p).ToList() ?? new List<int>();
            set
            {
                Addons = new List<Addons>();
                foreach (var item in value)
                    try
                    {
                        Addons.Add((Addons)item);
                    }
                    catch (Exception) {/* do not care, for newly added Addons*/}
            }
        }
        private List<int> addonsTemp;

        /// <summary>
        /// Each entry adds its counts to the volume totals below. A merge appends at most one
        /// volume per addon license.
        /// </summary>
        public List<LicenseVolume> Volumes { get; set; }        
        public List<LicensedServer> Servers { get; set; }

        /// <summary>
        /// Monthly usage entries; the used-volume properties sum across all of them regardless of
        /// month or year.
        /// </summary>
        public List<Usage> CountersImport { get; set; }

        /// Resets consumed yearly volume
        internal void ResetYearlyVolumes()
        {            
            // Triggers only when no entry's Date starts with the current UTC year. For example, if
            // every entry is dated in a previous year, such as "202412" with the current year
            // 2025, the yearly counts of all entries are zeroed, while the Stats counters and
            // one-time counts are kept.
            if (!CountersImport.Any(p => p.Date.StartsWith(DateTime.UtcNow.ToString("yyyy"))))            
                CountersImport.ForEach(p =>
                {
                    p.DocCountYearly = 0;
                    p.ProcessCountYearly = 0;
                });
        }

        /// <summary>
        /// Charges stepDoc and stepProcess to the current month, drawing first on yearly volume (or
        /// unlimited), then on one-time volume. It returns false when a step exceeds both. The
        /// document step is handled first, and a document failure returns before the process step
        /// is counted.
        /// </summary>
        public bool IncrementVolume(int stepDoc, int stepProcess)
        {
            // Usage is a class, so increments on counterList[0] change the entry held in
            // CountersImport.
            var counterList = CountersImport.Where(p => p.Date.Equals(DateTime.UtcNow.ToString("yyyyMM"))).ToList();

            // A zero or negative step skips this block.
            if (stepDoc > 0) //Feeder
            {
                // With an unlimited volume the yearly counter keeps growing past the total, so
                // DocTotalVolumeAvailableYearly can go negative.
                if (DocTotalVolumeAvailableYearly >= stepDoc || Volumes.Any(p => p.IsDocUnlimited))
                {
                    if (counterList.Count > 0)
                    {
                        counterList[0].DocCountYearly += stepDoc;
                        counterList[0].DocCountYearlyStats += stepDoc;
                    }
                    else
                        CountersImport.Add(new Usage(DateTime.UtcNow.ToString("yyyyMM"), stepDoc, 0, 0, 0));
                }
                else if (DocTotalVolumeAvailableOneTime >= stepDoc)
                {
                    if (counterList.Count > 0)
                        counterList[0].DocCountOneTime += stepDoc;
                    else
                        CountersImport.Add(new Usage(DateTime.UtcNow.ToString("yyyyMM"), 0, stepDoc, 0, 0));

                }
                else
                {
                    // Neither pool covers the step, so whatever remains in both is consumed.
                    // Example: yearly total 100 with 95 used, one-time total 10 with 0 used,
                    // stepDoc 20. The yearly check fails (5 < 20) and the one-time check fails (10
                    // < 20), so one-time gets +10 and yearly gets +5.
                    if (counterList.Count > 0)
                    {
                        counterList[0].DocCountOneTime += DocTotalVolumeAvailableOneTime;
                        counterList[0].DocCountYearly += DocTotalVolumeAvailableYearly;
                    }
                    else
                        CountersImport.Add(new Usage(DateTime.UtcNow.ToString("yyyyMM"), DocTotalVolumeAvailableYearly, DocTotalVolumeAvailableOneTime, 0, 0));

                    // Both pools now hold zero remaining volume, and the process step is not
                    // charged.
                    return false;
                }
            }

            // If the document branch just created this month's entry, counterList is still empty
            // here, so a second entry for the same month is added. The summing properties still
            // give correct totals.
            if (stepProcess > 0)  // Export
            {
                if (ProcessTotalVolumeAvailableYearly >= stepProcess || Volumes.Any(p => p.IsProcessUnlimited))
                {
                    if (counterList.Count > 0)
                    {
                        counterList[0].ProcessCountYearly += stepProcess;
                        counterList[0].ProcessCountYearlyStats += stepProcess;
                    }
                    else
                        CountersImport.Add(new Usage(DateTime.UtcNow.ToString("yyyyMM"), 0, 0, stepProcess, 0));
                }
                else if (ProcessTotalVolumeAvailableOneTime >= stepProcess)
                {
                    if (counterList.Count > 0)
                        counterList[0].ProcessCountOneTime += stepProcess;
                    else
                        CountersImport.Add(new Usage(DateTime.UtcNow.ToString("yyyyMM"), 0, 0, 0, stepProcess));
                }
                else
                {
                    if (counterList.Count > 0)
                    {
                        counterList[0].ProcessCountOneTime += ProcessTotalVolumeAvailableOneTime;
                        counterList[0].ProcessCountYearly += ProcessTotalVolumeAvailableYearly;
                    }
                    else
                        CountersImport.Add(new Usage(DateTime.UtcNow.ToString("yyyyMM"), 0, 0, ProcessTotalVolumeAvailableYearly, ProcessTotalVolumeAvailableOneTime));

                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Check Addons to determine if Required addon is available to the current configuration
        /// </summary>
        /// <returns></returns>
        public List<ValidateResult> CheckAddons()
        {
            var result = new List<ValidateResult>();
            // Each check pairs a kind of profile in use (any non-default one, or one using the
            // advanced engine or export type) with the addon it needs. One Critical result is
            // added per unmet pair, so an empty list means every needed addon is licensed.
            if (ProfilesCollection.ExportKcProfiles.Any(p => !p.IsDefault) &&
                !Addons.Contains(CECommon.Addons.KcExport))
                result.Add(new ValidateResult("Invalid license: Required addon 'Kofax Capture Export' is not licensed", ValidateResult.Weights.Critical, ValidateResult.ObjectTypes.License));
            if (ProfilesCollection.PdfExportSettingsProfiles.Any(p => !p.IsDefault && (p as PdfExportSettings).PdfExportType == PdfExportTypes.AdvancedPdf) &&
                !Addons.Contains(CECommon.Addons.AdvancedPdf))
                result.Add(new ValidateResult("Invalid license: Advanced pdf export profiles require addon 'Advanced Pdf'", ValidateResult.Weights.Critical, ValidateResult.ObjectTypes.License));
            if (ProfilesCollection.RecognitionSettingsProfiles.Any(p => !p.IsDefault) &&
                !Addons.Contains(CECommon.Addons.AdvancedRecognition))
                result.Add(new ValidateResult("Invalid license: Recognition activity profiles require addon 'Advanced Recognition'", ValidateResult.Weights.Critical, ValidateResult.ObjectTypes.License));
            if (ProfilesCollection.OcrSettingsProfiles.Any(p => !p.IsDefault && (p as OcrSettings).OcrEngineType == OcrEngineTypes.AdvancedOcr) &&
                !Addons.Contains(CECommon.Addons.AdvancedRecognition))
                result.Add(new ValidateResult("Invalid license: Advanced OCR engine requires addon 'Advanced Recognition'", ValidateResult.Weights.Critical, ValidateResult.ObjectTypes.License));
            if (ProfilesCollection.OcrZoneSettingsProfiles.Any(p => !p.IsDefault) &&
                !Addons.Contains(CECommon.Addons.AdvancedRecognition))
                result.Add(new ValidateResult("Invalid license: Zonal OCR engine requires addon 'Advanced Recognition'", ValidateResult.Weights.Critical, ValidateResult.ObjectTypes.License));
            if (ProfilesCollection.BarcodeSettingsProfiles.Any(p => !p.IsDefault && (p as BarcodeSettings).BarcodeEngineType == BarcodeEngineTypes.AdvancedBarcodeReader) &&
                !Addons.Contains(CECommon.Addons.AdvancedRecognition))
                result.Add(new ValidateResult("Invalid license: Advanced Barcode engine requires addon 'Advanced Recognition'", ValidateResult.Weights.Critical, ValidateResult.ObjectTypes.License));
            if (ProfilesCollection.BarcodeZoneSettingsProfiles.Any(p => !p.IsDefault) &&
                !Addons.Contains(CECommon.Addons.AdvancedRecognition))
                result.Add(new ValidateResult("Invalid license: Zonal Barcode engine requires addon 'Advanced Recognition'", ValidateResult.Weights.Critical, ValidateResult.ObjectTypes.License));
            if (ProfilesCollection.IcrSettingsProfiles.Any(p => !p.IsDefault && (p as IcrSettings).EngineType == IcrEngineTypes.AdvancedIcr) &&
                !Addons.Contains(CECommon.Addons.HandPrint))
                result.Add(new ValidateResult("Invalid license: ICR engine requires addon 'Handprint Recognition'", ValidateResult.Weights.Critical, ValidateResult.ObjectTypes.License));
            return result;
        }

        /// <summary>
        /// Vaildate License
        /// </summary>
        /// <param name="isAddon">is Addon license</param>
        /// <param name="checkCount">should processed count be checked</param>
        /// <param name="updateRegistry">update the registry if counters were updated</param>
        /// <param name="date">Last license status check</param>
        /// <param name="checkTimeExpiration">whether the time expiration is checked</param>
        /// <returns>valid</returns>
        public (bool valid, DateTime? date) Validate(bool isAddon = false, bool checkCount = true, bool updateRegistry = false, DateTime? date = null, bool checkTimeExpiration = true)
        {
            DateTime? dtMainInner = null;
            var isValid = false;
            try
            {
                // Returns invalid before any addon or hardware check.
                if (IsAddonLicense && !isAddon) return (false, dtMainInner);

                // The exception thrown here is caught below and rethrown as a new
                // InvalidLicenseException carrying the same joined message.
                var validateAddons = CheckAddons();
                if (validateAddons.Any())
                    throw new InvalidLicenseException(string.Join(Environment.NewLine, validateAddons.Select(p => p.ErrString)));
                // The license is valid if any one server passes. An empty Servers list leaves
                // isValid false.
                foreach (var server in Servers)
                {
                    // Only the host name test can lower this count, so the matchCount >= 3 test
                    // below requires the server name to equal the DNS host name, ignoring case.
                    var matchCount = 3; // number of parameters compared
                    if (!server.Name.Equals(System.Net.Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)) matchCount--;
                    var isMatch = false;
                    foreach (var licNic in server.NetworkInterfaces)
                    {
                        // Re-queries the local interfaces for every licensed interface. A match on
                        // any one of IPv4, IPv6 or MAC is enough, and the inner break only leaves
                        // this loop.
                        foreach (var dvNic in GetNetworkInterfaces())
                        {
                            if (!string.IsNullOrEmpty(dvNic.IpV4Address) && dvNic.IpV4Address.Equals(licNic.IpV4Address))
                            {
                                isMatch = true;
                                break;
                            }
                            if (!string.IsNullOrEmpty(dvNic.IpV6Address) && dvNic.IpV6Address.Equals(licNic.IpV6Address))
                            {
                                isMatch = true;
                                break;
                            }
                            if (!string.IsNullOrEmpty(dvNic.MacAddress) && dvNic.MacAddress.Equals(licNic.MacAddress))
                            {
                                isMatch = true;
                                break;
                            }
                        }
                        // Stops scanning licensed interfaces once one has matched.
                        if (isMatch) break;
                    }

                    if (isMatch && matchCount >= 3)
                        isValid = true;
                }
                if (!isValid) return (false, dtMainInner);
            }
            catch (Exception e)
            {
                // Any failure, including the addon exception above, reaches the caller as
                // InvalidLicenseException.
                throw new InvalidLicenseException(e.Message);
            }

            // No path shown assigns dtMainInner, so the date element is always returned as null.
            return (true, dtMainInner);
        }

        /// <summary>
        /// Light Validation for Designer purpose
        /// </summary>
        /// <param name="isAddon"></param>
        /// <returns></returns>
        public bool ValidateDesigner(bool isAddon)
        {
            try
            {
                // Applies the same addon-license and addon-coverage checks as Validate but returns
                // false instead of throwing, and skips the server and network match.
                if (IsAddonLicense && !isAddon) return false;

                var validateAddons = CheckAddons();
                if (validateAddons.Any()) return false;
            }
            catch (Exception e)
            {
                throw new InvalidLicenseException(e.Message);
            }

            return true;
        }

        /// <summary>
        /// Try to merge addon into this license
        /// </summary>
        /// <param name="licAddon">addon license to be merged</param>
        public void MergeLicenseFile(License licAddon)
        {
            try
            {
                // Checks run in this order: the addon must name this license as its base, must not
                // have been merged already, and must be no older than its merge window.
                if (!Id.Equals(licAddon.BaseLicenseGuid))
                    throw new MergeLicenseException("Selected addon license is not valid for this license and cannot be merged");
                // The error message reports when the earlier copy was activated, taken from its
                // AddedLicense entry.
                if (AddedLicenses.Where(p => p.License.Id.Equals(licAddon.Id)).Count() > 0)
                    throw new MergeLicenseException("Selected addon license was already added to this license on '" + AddedLicenses.Where(p => p.License.Id.Equals(licAddon.Id)).First().ActivationDate.ToString("dd/MM/yyyy HH:mm:ss") + "' and cannot be merged");

                var now = DateTime.UtcNow;
                var diff = now.Subtract(licAddon.CreationDate);
                // TimeSpan.Days counts whole days only, so an addon 30 days and 23 hours old still
                // passes.
                if (diff.Days > 30) // addon license expire within 1 month from the creation date
                    throw new MergeLicenseException("Selected Addon license has expired and cannot be merged.");

                // Reset addons have a tighter window. Days > 4 lets an addon merge for up to 4
                // whole days after creation.
                if (licAddon.IsLicenseMatchReset)
                {
                    now = DateTime.UtcNow;
                    diff = now.Subtract(licAddon.CreationDate);
                    if (diff.Days > 4) // addon license expire within 5 days from the creation date
                        throw new MergeLicenseException("Selected Addon license has expired and cannot be merged.");

                    foreach (var server in Servers)
                    {
                        // Clears each server's last-use time to DateTime's default value and
                        // stamps the reset as pending now.
                        server.ResetPending = DateTime.UtcNow;
                        server.LastUsedDate = new DateTime();
                    }
                }

                // Only the addon's first volume is merged, and only if one of its four counts is
                // positive. A volume carrying just an unlimited flag with zero counts is not
                // added.
                if (licAddon.Volumes.Any() && (licAddon.Volumes[0].ProcessYearlyCount > 0 || licAddon.Volumes[0].ProcessOneTimeCount > 0 || licAddon.Volumes[0].DocYearlyCount > 0 || licAddon.Volumes[0].DocOneTimeCount > 0))
                {
                    licAddon.Volumes[0].ActivationDate = DateTime.UtcNow;
                    Volumes.Add(licAddon.Volumes[0]);
                }

                // Addons are added as a set, so an addon already licensed is not duplicated.
                foreach (var addon in licAddon.Addons)
                    if (!Addons.Contains(addon))
                        Addons.Add(addon);

                foreach (var server in licAddon.Servers)
                {
                    // A server is skipped if the list already contains it or already has one with
                    // the same name, ignoring case. Once the servers are merged, the addon is
                    // recorded in AddedLicenses with the current time.
                    if (!Servers.Contains(server) && !Servers.Exists(p=>p.Name.Equals(server.Name, StringComparison.InvariantCultureIgnoreCase)))
                        Servers.Add(server);
                }

                //Register Addon
                AddedLicenses.Add(new AddedLicense(DateTime.UtcNow, licAddon));
            }
            catch (Exception)

            {
                // Exceptions propagate to the caller unchanged.
                throw;
            }
        }

        /// <summary>
        /// Looks up the server whose name matches CurrentServerName. CurrentServerName uses
        /// Environment.MachineName when the DNS host name is 14 characters or fewer, and otherwise
        /// the DNS host name. First throws InvalidOperationException if no server matches.
        /// </summary>
        public Guid CurrentServerId =>
            Servers.First(p => p.Name.Equals(CurrentServerName, StringComparison.InvariantCultureIgnoreCase)).ServerId;

        /// <summary>
        /// Machine Unique name, limiter to 15 char of windows client machine
        /// </summary>
        public string CurrentServerName => System.Net.Dns.GetHostName().Length <= 14 ? Environment.MachineName : System.Net.Dns.GetHostName();

        /// <summary>
        /// Uses the same name lookup as CurrentServerId and throws the same way when no server
        /// matches.
        /// </summary>
        public LicensedServer CurrentServer => Servers.First(p => p.Name.Equals(CurrentServerName, StringComparison.InvariantCultureIgnoreCase));

        private List<LicenseNetworkInterface> GetNetworkInterfaces()
        {
            var serverNetIf = new List<LicenseNetworkInterface>();
            // Excludes loopback and tunnel interfaces and any interface whose name or description
            // contains "vmware" or "virtual" in any case. An interface whose name contains "local
            // area connection" is kept regardless of those rules.
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces().Where(p=> (p.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback 
                                                                                            && p.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel
                                                                                            && !p.Name.ToLower().Contains("vmware")
                                                                                            && !p.Name.ToLower().Contains("virtual")
                                                                                            && !p.Description.ToLower().Contains("vmware")
                                                                                            && !p.Description.ToLower().Contains("virtual" ))
                                                                                        || p.Name.ToLower().Contains("local area connection")))
            {
                var serverNetInter = new LicenseNetworkInterface();
                serverNetInter.Name = network.Name;
                // PhysicalAddress.ToString gives the MAC as hex digits without separators, which
                // is the form compared in Validate.
                serverNetInter.MacAddress = network.GetPhysicalAddress().ToString();
                serverNetInter.Description = network.Description;
                // Each assignment overwrites the last, so an interface with several addresses of
                // one family keeps only the last listed.
                foreach (var ip in network.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        serverNetInter.IpV4Address = ip.Address.ToString();
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                        serverNetInter.IpV6Address = ip.Address.ToString();
                }
                // Keeps only interfaces that have a MAC and at least one IP address, so an adapter
                // without an address cannot match.
                if (!String.IsNullOrEmpty(serverNetInter.MacAddress) && (!String.IsNullOrEmpty(serverNetInter.IpV4Address) || !String.IsNullOrEmpty(serverNetInter.IpV6Address)))
                    serverNetIf.Add(serverNetInter);
            }
            return serverNetIf;
        }

        #region License Volumes

        #region DOCUMENTS

        /// <summary>
        /// Checked by IncrementVolume as an override that allows document steps beyond the yearly
        /// total.
        /// </summary>
        [XmlIgnore]
        public bool DocUnlimited => Volumes.Any(p => p.IsDocUnlimited);

        /// <summary>
        /// Totals sum every volume, including those merged from addons.
        /// </summary>
        [XmlIgnore]
        public int DocTotalVolumeYearly => Volumes.Sum(p => p.DocYearlyCount);
        [XmlIgnore]
        public int DocTotalVolumeOneTime => Volumes.Sum(p => p.DocOneTimeCount);
        [XmlIgnore]
        public int DocTotalVolumeUsedOneTime => CountersImport.Sum(p => p.DocCountOneTime);
        [XmlIgnore]
        public int DocTotalVolumeUsedYearly => CountersImport.Sum(p => p.DocCountYearly);
        [XmlIgnore]
        public int DocTotalVolumeUsedYearlyStats => CountersImport.Sum(p => p.DocCountYearlyStats);
        /// <summary>
        /// Each available value is the total minus the used sum. Example: yearly volumes 1000 and
        /// 500, with counters using 300 and 200, give 1000 available.
        /// </summary>
        [XmlIgnore]
        public int DocTotalVolumeAvailableOneTime => DocTotalVolumeOneTime - DocTotalVolumeUsedOneTime;
        [XmlIgnore]
        public int DocTotalVolumeAvailableYearly => DocTotalVolumeYearly - DocTotalVolumeUsedYearly;
        /// <summary>
        /// Combines both pools, so this total can fall below either pool when the other has gone
        /// negative.
        /// </summary>
        [XmlIgnore]
        public int DocTotalVolumeAvailable => DocTotalVolumeAvailableOneTime + DocTotalVolumeAvailableYearly;
        #endregion
        #region Processed Transcations
        /// <summary>
        /// Same derivations as the document region, using the process counts.
        /// </summary>
        [XmlIgnore]
        public bool ProcessUnlimited => Volumes.Any(p => p.IsProcessUnlimited);
        [XmlIgnore]
        public int ProcessTotalVolumeYearly => Volumes.Sum(p => p.ProcessYearlyCount);
        [XmlIgnore]
        public int ProcessTotalVolumeOneTime => Volumes.Sum(p => p.ProcessOneTimeCount);
        [XmlIgnore]
        public int ProcessTotalVolumeUsedOneTime => CountersImport.Sum(p => p.ProcessCountOneTime);
        [XmlIgnore]
        public int ProcessTotalVolumeUsedYearly => CountersImport.Sum(p => p.ProcessCountYearly);
        /// <summary>
        /// Unlike ProcessTotalVolumeUsedYearly, this sum keeps growing after ResetYearlyVolumes
        /// zeroes the yearly counters.
        /// </summary>
        [XmlIgnore]
        public int ProcessTotalVolumeUsedYearlyStats => CountersImport.Sum(p => p.ProcessCountYearlyStats);
        [XmlIgnore]
        public int ProcessTotalVolumeAvailableOneTime => ProcessTotalVolumeOneTime - ProcessTotalVolumeUsedOneTime;
        /// <summary>
        /// IncrementVolume compares against this first. Zero or less sends a process step to the
        /// one-time pool.
        /// </summary>
        [XmlIgnore]
        public int ProcessTotalVolumeAvailableYearly => ProcessTotalVolumeYearly - ProcessTotalVolumeUsedYearly;
        [XmlIgnore]
        public int ProcessTotalVolumeAvailable => ProcessTotalVolumeAvailableOneTime + ProcessTotalVolumeAvailableYearly;
        #endregion

        #endregion
    }

}
