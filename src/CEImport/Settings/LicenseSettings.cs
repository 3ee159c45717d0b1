/*
 * Holds the importer's license configuration and coordinates reads and rewrites of the encrypted
 * license file. Settings such as the license file path and the volume-warning and report options
 * are persisted through SaveToXml and LoadFromXml. The decoded License, server list, addons and
 * server identity live in static properties shared by all instances. Each method that rewrites the
 * file first creates an exclusive sibling ".lck" file, then decrypts and deserializes the License
 * XML, validates it, changes counters or timestamps, and re-encrypts and writes it back, retrying
 * on contention. Document volume is counted in memory by IncrementDocVolumeCounter and written out
 * by UpdateLicenseFile, and both read the static License, which LoadLicense fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;
using CECommon;
using CECommon.Interfaces;
using CEActExtraction.Settings;
using CEActRecognition.Settings;
using CEActValidation.Settings;

namespace CEImport.Settings
{
    /// <summary>
    /// One server entry as stored inside the license; LoadLicenseServers copies the license's
    /// server list into the static Servers, which Validate then searches by Name.
    /// </summary>
    public sealed class LicensedServer
    {
        public LicensedServer()
        {
        }

        public DateTime CreationDate { get; set; }
        public DateTime ActivationDate { get; set; }
        public DateTime LastUsedDate { get; set; }
        public DateTime ResetPending { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Interfaces stored per server; nothing in this class reads them.
        /// </summary>
        public List<LicenseNetworkInterface> NetworkInterfaces { get; set; }
        public Guid ServerId { get; set; }
        public string WindowsName { get; set; }
    }

    /// <summary>
    /// Plain data record describing one network adapter, used by both LicensedServer and
    /// LicenseRequest.
    /// </summary>
    public class LicenseNetworkInterface
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string IpV4Address { get; set; }
        public string IpV6Address { get; set; }
        public string MacAddress { get; set; }
    }

    /// <summary>
    /// Pairs a License with the date it was activated; the parameterless constructor leaves License
    /// null and ActivationDate at DateTime.MinValue.
    /// </summary>
    public class AddedLicense
    {
        public DateTime ActivationDate { get; set; }
        public License? License { get; set; }

        public AddedLicense()
        {
        }

        public AddedLicense(DateTime dt, License? lic)
        {
            License = lic;
            ActivationDate = dt;
        }
    }

    /// <summary>
    /// Plain data record describing the requesting host; this class neither fills nor reads it.
    /// </summary>
    public class LicenseRequest
    {
        public DateTime CreationDate { get; set; }
        public string ServerHostName { get; set; }
        public List<LicenseNetworkInterface> NetworkInterfaces { get; set; }
        public string KcStationId { get; set; }
        public string WindowsName { get; set; }
    }


    /// <summary>
    /// Despite the attribute, persistence in this class is done by hand through SaveToXml and
    /// LoadFromXml, and only instance properties plus StoredServerList are written there.
    /// </summary>
    [Serializable]
    public sealed class LicenseSettings : IValidate, IMigrate
    {
        /// <summary>
        /// Backing field for ActivatedLicenseFile; LoadLicenseServers reads it directly instead of
        /// going through the property.
        /// </summary>
        private string? activatedLicenseFile;

        /// <summary>
        /// Documents counted in memory since the last write of the license file;
        /// IncrementVolumeCounterFile resets it to 0 after each successful write.
        /// </summary>
        private int DocUsedCnt { get; set; }
        /// <summary>
        /// Remaining document volume (one-time plus yearly) as last read from the file; stays 0
        /// until the first file access sets DocInitCntInitialized.
        /// </summary>
        private int DocInitCnt { get; set; }
        private bool DocInitCntInitialized { get; set; }
        /// <summary>
        /// Process counterpart of DocUsedCnt, passed to the file by UpdateLicenseFile and reset to
        /// 0 with it.
        /// </summary>
        private int ProcessUsedCnt { get; set; }
        /// <summary>
        /// Remaining process volume (one-time plus yearly) as last read from the file;
        /// IncrementDocVolumeCounter requires it to be at least 1 unless ProcessUnlimited.
        /// </summary>
        private int ProcessInitCnt { get; set; }
        private bool ProcessInitCntInitialized { get; set; }

        /// <summary>
        /// Copy of the last ActivatedLicenseFile value set on any instance, so code without an
        /// instance can locate the license file.
        /// </summary>
        public static string? ActivatedLicenseFileStatic { get; set; }

        /// <summary>
        /// Creating any instance replaces the shared static Servers and StoredServerList with new
        /// empty lists, so whatever an earlier instance loaded into them is dropped.
        /// </summary>
        public LicenseSettings()
        {
            Servers = new List<LicensedServer>();
            StoredServerList = new List<string>();
            OutgoingMailWarningTo = "";
            ActivatedLicenseFile = "";
        }

        public string ActivatedLicenseFile
        {
            get => activatedLicenseFile;
            // Writing the static copy here keeps ActivatedLicenseFileStatic in step with every
            // assignment, including the one in the constructor and in LoadFromXml and Migrate.
            set
            {
                activatedLicenseFile = value;
                ActivatedLicenseFileStatic = value;
            }
        }

        public bool SendEmailOnRemainingVolumePercentage { get; set; }
        public int WarningRemainingVolumePercentage { get; set; }
        public int DocWarningRemainingVolumeOneTime { get; set; }
        public int ProcessWarningRemainingVolumeOneTime { get; set; }
        public string OutgoingMailWarningTo { get; set; }
        public string LicenseReportMailTo { get; set; }
        public string LicenseReportArchivePath { get; set; }
        public string LicenseReportService { get; set; }

        /// <summary>
        /// The decoded license shared by all instances; set by LoadLicense and by the docProcess
        /// overload of IncrementVolumeCounterFile, and read without a null check by
        /// IncrementDocVolumeCounter and CheckLicenseVolume.
        /// </summary>
        public static License? License { get; private set; }
        public static List<LicensedServer> Servers { get; set; }
        public static List<Addons>? StaticAddons { get; set; }
        public static Guid ServerId { get; set; }
        public static string? ServerName { get; set; }
        public static LicensedServer? Server { get; set; }
        /// <summary>
        /// Reads the HTML template from the Notifications folder beside the assembly on every
        /// access, so a missing file throws at the point of use, not at load.
        /// </summary>
        public string LicenseWarning =>
            File.ReadAllText(Path.Combine(Path.Combine(Importer.GetAssemblyDirectory(), "Notifications"),
                "BodyLicenseWarning.html"));

        /// <summary>
        /// Saved as one ';'-joined element, though the property itself is static and shared by all
        /// instances.
        /// </summary>
        public static List<string> StoredServerList { get; set; }


        /// <summary>
        /// Builds a LicenseSettings element with one child per persisted value; only
        /// StoredServerList needs conversion, joined with ';' so ["A","B"] becomes "A;B".
        /// </summary>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            var xmlnode = xml.CreateElement("LicenseSettings");
            var subnode = xml.CreateElement("ActivatedLicenseFile");
            subnode.InnerText = ActivatedLicenseFile;
            xmlnode.AppendChild(subnode);

            subnode = xml.CreateElement("SendEmailOnRemainingVolumePercentage");
            subnode.InnerText = SendEmailOnRemainingVolumePercentage.ToString();
            xmlnode.AppendChild(subnode);
            subnode = xml.CreateElement("WarningRemainingVolumePercentage");
            subnode.InnerText = WarningRemainingVolumePercentage.ToString();
            xmlnode.AppendChild(subnode);
            subnode = xml.CreateElement("DocWarningRemainingVolumeOneTime");
            subnode.InnerText = DocWarningRemainingVolumeOneTime.ToString();
            xmlnode.AppendChild(subnode);
            subnode = xml.CreateElement("ProcessWarningRemainingVolumeOneTime");
            subnode.InnerText = ProcessWarningRemainingVolumeOneTime.ToString();
            xmlnode.AppendChild(subnode);
            subnode = xml.CreateElement("OutgoingMailWarningTo");
            subnode.InnerText = OutgoingMailWarningTo;
            xmlnode.AppendChild(subnode);

            subnode = xml.CreateElement("LicenseReportArchivePath");
            subnode.InnerText = LicenseReportArchivePath;
            xmlnode.AppendChild(subnode);
            subnode = xml.CreateElement("LicenseReportMailTo");
            subnode.InnerText = LicenseReportMailTo;
            xmlnode.AppendChild(subnode);

            subnode = xml.CreateElement("StoredServerList");
            // An empty list yields empty text, which LoadFromXml treats as "keep the current
            // list".
            subnode.InnerText = string.Join(";", StoredServerList);
            xmlnode.AppendChild(subnode);

            subnode = xml.CreateElement("LicenseReportService");
            subnode.InnerText = LicenseReportService;
            xmlnode.AppendChild(subnode);

            return xmlnode;
        }

        /// <summary>
        /// Reads each value from the LicenseSettings child of xnMain through SettingsLoader,
        /// passing optional along, and returns this so the call can be chained.
        /// </summary>
        public LicenseSettings LoadFromXml(XmlNode? xnMain, bool optional)
        {
            var xnSub = xnMain.SelectSingleNode("LicenseSettings");
            // Assigning through the property also updates ActivatedLicenseFileStatic.
            ActivatedLicenseFile = SettingsLoader.LoadString(xnSub, "ActivatedLicenseFile", optional);
            SendEmailOnRemainingVolumePercentage =
                SettingsLoader.LoadBoolean(xnSub, "SendEmailOnRemainingVolumePercentage", optional);
            WarningRemainingVolumePercentage =
                SettingsLoader.LoadInteger(xnSub, "WarningRemainingVolumePercentage", optional);
            DocWarningRemainingVolumeOneTime =
                SettingsLoader.LoadInteger(xnSub, "DocWarningRemainingVolumeOneTime", optional);
            ProcessWarningRemainingVolumeOneTime =
                SettingsLoader.LoadInteger(xnSub, "ProcessWarningRemainingVolumeOneTime", optional);
            OutgoingMailWarningTo = SettingsLoader.LoadString(xnSub, "OutgoingMailWarningTo", optional);

            LicenseReportArchivePath = SettingsLoader.LoadString(xnSub, "LicenseReportArchivePath", optional);
            LicenseReportMailTo = SettingsLoader.LoadString(xnSub, "LicenseReportMailTo", optional);
            LicenseReportService = SettingsLoader.LoadString(xnSub, "LicenseReportService", optional);

            // The list is replaced only when the stored text is non-blank; for example "A;B"
            // becomes ["A","B"], while a blank value leaves the list set by the constructor or an
            // earlier load in place.
            if (!string.IsNullOrWhiteSpace(SettingsLoader.LoadString(xnSub, "StoredServerList", optional)))
                StoredServerList = SettingsLoader.LoadString(xnSub, "StoredServerList", optional).Split(';').ToList();


            return this;
        }

        /// <summary>
        /// Counts stepDoc more documents in memory and throws OutOfVolumeException once the running
        /// total exceeds the remaining volume read from the file; nothing is written to the file
        /// here, which is UpdateLicenseFile's job.
        /// </summary>
        public bool IncrementDocVolumeCounter(int stepDoc, BaseDocumentProcess? docProcess)
        {
            // First use reads the file with zero steps, which fills DocInitCnt and ProcessInitCnt
            // without consuming volume; if the license file does not exist the counters stay 0.
            if (!DocInitCntInitialized)
            {
                IncrementVolumeCounterFile(0, 0);
            }

            // The count is added before the limit check, so a call that throws still leaves its
            // documents counted in memory and on docProcess.
            DocUsedCnt = DocUsedCnt + stepDoc;

            if (docProcess != null)
            {
                docProcess.DocLicenseCount = docProcess.DocLicenseCount + stepDoc;
            }

            // Example: DocInitCnt 10 and DocUsedCnt 9 before a step of 2 gives 10 - 11 = -1, so it
            // throws unless the static License has DocUnlimited.
            if ((DocInitCnt - DocUsedCnt < 0) && !License.DocUnlimited)
            {
                throw new Exceptions.OutOfVolumeException();
            }

            // Only checks that at least one process unit remains (ProcessInitCnt of 1 or more);
            // the process count itself is not changed here.
            if ((ProcessInitCnt - 1 < 0) && !License.ProcessUnlimited)
            {
                throw new Exceptions.OutOfVolumeException();
            }

            return true;
        }

        /// <summary>
        /// Writes the in-memory counts into the license file; with nothing counted the file is not
        /// touched, and a false result from the write surfaces as OutOfVolumeException.
        /// </summary>
        public void UpdateLicenseFile()
        {
            if (DocUsedCnt > 0 || ProcessUsedCnt > 0)
            {
                if (!IncrementVolumeCounterFile(DocUsedCnt, ProcessUsedCnt))
                {
                    throw new Exceptions.OutOfVolumeException();
                }
            }
        }

        /// <summary>
        /// Adds step documents and stepProcess processes to the counters inside the license file
        /// and refreshes the in-memory totals from it; returns false when the increment is refused
        /// or no document volume remains, but the file is still rewritten in both cases.
        /// </summary>
        private bool IncrementVolumeCounterFile(int step, int stepProcess)
        {
            var filePath = ActivatedLicenseFile;
            bool ret = true;

            // A missing license file means no work and a result of true, leaving
            // DocInitCntInitialized false.
            if (File.Exists(filePath))
            {
                bool done = false;
                // Loops until the whole read-modify-write succeeds; only InvalidLicenseException
                // and errors whose messages do not match the contention texts end the loop early.
                while (!done)
                {
                    try
                    {
                        // CreateNew fails when the ".lck" file already exists, which makes it a
                        // cross-process lock; DeleteOnClose removes it when this using block ends.
                        using (new FileStream(filePath + ".lck", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
                        {
                            //then read license file, validate, and increment used counter if valid
                            var rsa = new RSAEncryptor();
                            var decrypted = rsa.Decrypt(ReadLicenseFileExclusive(filePath));
                            XmlSerializer serializer = new XmlSerializer(typeof(License));
                            License? license = null;
                            using (TextReader reader = new StringReader(decrypted))
                            {
                                license = (License)serializer.Deserialize(reader);
                            }

                            // Validates against the current UTC time, so an expired license raises
                            // InvalidLicenseException and no counters change.
                            var validation = license.Validate(date: DateTime.UtcNow);
                            if (validation.valid == false)
                            {
                                throw new Exceptions.InvalidLicenseException("Invalid license file");
                            }

                            // Yearly volumes are reset before incrementing so the new counts land
                            // in the right period.
                            license.ResetYearlyVolumes();

                            if (!license.IncrementVolume(step, stepProcess))
                            {
                                ret = false;
                            }

                            // Even when the increment succeeded, no remaining document volume on
                            // either counter makes the result false unless DocUnlimited.
                            if (license.DocTotalVolumeAvailableOneTime <= 0 && license.DocTotalVolumeAvailableYearly <= 0 && !license.DocUnlimited)
                            {
                                ret = false;
                            }

                            // Example: 100 one-time plus 50 yearly remaining gives DocInitCnt 150;
                            // the used counters go back to 0 because their values are now inside
                            // the file.
                            DocInitCnt = license.DocTotalVolumeAvailableOneTime + license.DocTotalVolumeAvailableYearly;
                            ProcessInitCnt = license.ProcessTotalVolumeAvailableOneTime + license.ProcessTotalVolumeAvailableYearly;
                            DocUsedCnt = 0;
                            ProcessUsedCnt = 0;
                            DocInitCntInitialized = true;

                            //serialize
                            XmlSerializer serializer2 = new XmlSerializer(typeof(License));
                            StringWriter sww = new StringWriter();
                            serializer2.Serialize(sww, license);
                            string xml2 = sww.ToString();
                            // The whole file is rewritten with the re-encrypted XML while the lock
                            // is still held.
                            WriteLicenseFileExclusive(filePath, rsa.Encrypt(xml2));
                            done = true;
                        }
                    }
                    catch (Exceptions.InvalidLicenseException)
                    {
                        throw; //re-throw as it should be processed upwards
                    }
                    catch (Exception e)
                    {
                        // Matching is on the message text; any other exception is rethrown to the
                        // caller instead of retried.
                        if (e.Message.Contains("being used by another process") || e.Message.Contains("already exists") || e.Message.ToLower().Contains(".lic.lck"))
                        {
                            //we run in n (parallel?) threads, e.g. PageMerge, and sometimes we run into read problems - retry after waiting some milliseconds
                            //also 'Immediate' might have inconsistend reads
                            //also delete the lock file if it seems to be broken
                            System.Threading.Thread.Sleep(300);
                            try
                            {
                                // Clears a lock file left behind so the next pass can create it
                                // again.
                                File.Delete(filePath + ".lck");
                            }
                            catch (Exception) { }

                        }
                        else
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        // Runs after each pass, whether it succeeded or failed.
                        if (File.Exists(filePath + ".lck"))
                        {
                            try
                            {
                                File.Delete(filePath + ".lck");
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Page-based variant: adds only the pages of docProcess not yet written to the file, then
        /// stores the updated license in the static License; unlike the other overload it leaves
        /// the in-memory document and process counters alone.
        /// </summary>
        internal bool IncrementVolumeCounterFile(BaseDocumentProcess? docProcess)
        {
            var filePath = ActivatedLicenseFile;
            bool ret = true;

            if (File.Exists(filePath))
            {
                bool done = false;
                while (!done)
                {
                    try
                    {
                        using (new FileStream(filePath + ".lck", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
                        {
                            //then read license file, validate, and increment used counter if valid
                            var rsa = new RSAEncryptor();
                            var decrypted = rsa.Decrypt(ReadLicenseFileExclusive(filePath));
                            XmlSerializer serializer = new XmlSerializer(typeof(License));
                            License? license = null;
                            using (TextReader reader = new StringReader(decrypted))
                            {
                                license = (License)serializer.Deserialize(reader);
                            }

                            // The date returned by this first validation is kept for the recovery
                            // call in the inner catch below.
                            var (valid, date) = license.Validate(date: DateTime.UtcNow);
                            if (valid == false)
                            {
                                throw new Exceptions.InvalidLicenseException("Invalid license file");
                            }
                            try
                            {
                                license.ResetYearlyVolumes();

                                if (docProcess != null)
                                {
                                    // Example: AnoPageLicenseCount 12 and PageLicenseCountRemoved
                                    // 5 adds 7 pages; PageLicenseCountRemoved then becomes 12, so
                                    // a repeat call with the same count adds 0.
                                    if (!license.IncrementVolume(docProcess.AnoPageLicenseCount - docProcess.PageLicenseCountRemoved, 0))
                                    {
                                        ret = false;
                                    }
                                    docProcess.PageLicenseCountRemoved = docProcess.AnoPageLicenseCount;
                                }

                                // A failed increment or an exhausted non-unlimited document volume
                                // only turns the result false; the file is still written.
                                if (license.DocTotalVolumeAvailableOneTime <= 0 && license.DocTotalVolumeAvailableYearly <= 0 && !license.DocUnlimited)
                                {
                                    ret = false;
                                }

                                //serialize
                                XmlSerializer serializer2 = new XmlSerializer(typeof(License));
                                StringWriter sww = new StringWriter();
                                serializer2.Serialize(sww, license);
                                string xml2 = sww.ToString();
                                WriteLicenseFileExclusive(filePath, rsa.Encrypt(xml2));
                                done = true;
                            }
                            catch (Exception)
                            {
                                // Calls Validate again with the earlier date before rethrowing, so
                                // the outer catch decides whether to retry.
                                license.Validate(date: date);
                                throw;
                            }
                            // Only reached after a successful write, so the shared License
                            // reflects the counters just stored.
                            LicenseSettings.License = license;
                        }
                        // Ends this pass; the while condition then sees done set to true and
                        // leaves the loop.
                        continue;
                    }
                    catch (Exceptions.InvalidLicenseException ile)
                    {
                        throw ile; // to be handled by caller
                    }
                    catch (Exception e)
                    {
                        if (e.Message.Contains("being used by another process") || e.Message.Contains("already exists") || e.Message.ToLower().Contains(".lic.lck"))
                        {
                            //we run in n (parallel?) threads, e.g. PageMerge, and sometimes we run into read problems - retry after waiting some milliseconds
                            //also 'Immediate' might have inconsistend reads
                            //also delete the lock file if it seems to be broken
                            System.Threading.Thread.Sleep(300);
                            try
                            {
                                File.Delete(filePath + ".lck");
                            }
                            catch (Exception) { }

                        }
                        else
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        if (File.Exists(filePath + ".lck"))
                        {
                            try
                            {
                                File.Delete(filePath + ".lck");
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Stamps LastLicenseWarningSent in the file with local time under the same lock-and-retry
        /// pattern; it returns true whenever it returns, failures surface as exceptions.
        /// </summary>
        internal bool SetLastLicenseWarningSent()
        {
            var filePath = ActivatedLicenseFile;

            if (File.Exists(filePath))
            {
                bool done = false;
                while (!done)
                {
                    try
                    {
                        using (new FileStream(filePath + ".lck", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
                        {
                            //then read license file, validate, and increment used counter if valid
                            var rsa = new RSAEncryptor();
                            var decrypted = rsa.Decrypt(ReadLicenseFileExclusive(filePath));
                            XmlSerializer serializer = new XmlSerializer(typeof(License));
                            License? license = null;
                            using (TextReader reader = new StringReader(decrypted))
                            {
                                license = (License)serializer.Deserialize(reader);
                            }

                            // Expiration is not checked here, so an expired license can still
                            // record the warning time.
                            var validation = license.Validate(checkTimeExpiration: false);
                            if (validation.valid == false)
                            {
                                throw new Exceptions.InvalidLicenseException("Invalid license file");
                            }

                            license.LastLicenseWarningSent = DateTime.Now;

                            //serialize
                            XmlSerializer serializer2 = new XmlSerializer(typeof(License));
                            StringWriter sww = new StringWriter();
                            serializer2.Serialize(sww, license);
                            string xml2 = sww.ToString();
                            WriteLicenseFileExclusive(filePath, rsa.Encrypt(xml2));
                            done = true;
                        }
                    }
                    catch (Exceptions.InvalidLicenseException ile)
                    {
                        throw ile; // to be handled by caller
                    }
                    catch (Exception e)
                    {
                        // Retries only on these two message texts; the ".lic.lck" match used by
                        // the counter methods is absent here.
                        if (e.Message.Contains("being used by another process") || e.Message.Contains("already exists"))
                        {
                            //we run in n (parallel?) threads, e.g. PageMerge, and sometimes we run into read problems - retry after waiting some milliseconds
                            //also 'Immediate' might have inconsistend reads
                            //also delete the lock file if it seems to be broken
                            System.Threading.Thread.Sleep(300);
                            try
                            {
                                File.Delete(filePath + ".lck");
                            }
                            catch (Exception) { }

                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same pattern as SetLastLicenseWarningSent, but stamps LastLicenseReportSent with local
        /// time.
        /// </summary>
        internal bool SetLastLicenseReportSent()
        {
            var filePath = ActivatedLicenseFile;

            if (File.Exists(filePath))
            {
                bool done = false;
                while (!done)
                {
                    try
                    {
                        using (new FileStream(filePath + ".lck", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
                        {
                            //then read license file, validate, and increment used counter if valid
                            var rsa = new RSAEncryptor();
                            var decrypted = rsa.Decrypt(ReadLicenseFileExclusive(filePath));
                            XmlSerializer serializer = new XmlSerializer(typeof(License));
                            License? license = null;
                            using (TextReader reader = new StringReader(decrypted))
                            {
                                license = (License)serializer.Deserialize(reader);
                            }

                            // Skips the expiration check, as for the warning timestamp.
                            var validation = license.Validate(checkTimeExpiration: false);
                            if (validation.valid == false)
                            {
                                throw new Exceptions.InvalidLicenseException("Invalid license file");
                            }

                            license.LastLicenseReportSent = DateTime.Now;

                            //serialize
                            XmlSerializer serializer2 = new XmlSerializer(typeof(License));
                            StringWriter sww = new StringWriter();
                            serializer2.Serialize(sww, license);
                            string xml2 = sww.ToString();
                            WriteLicenseFileExclusive(filePath, rsa.Encrypt(xml2));
                            done = true;
                        }
                    }
                    catch (Exceptions.InvalidLicenseException ile)
                    {
                        throw ile; // to be handled by caller
                    }
                    catch (Exception e)
                    {
                        if (e.Message.Contains("being used by another process") || e.Message.Contains("already exists"))
                        {
                            //we run in n (parallel?) threads, e.g. PageMerge, and sometimes we run into read problems - retry after waiting some milliseconds
                            //also 'Immediate' might have inconsistend reads
                            //also delete the lock file if it seems to be broken
                            System.Threading.Thread.Sleep(300);
                            try
                            {
                                File.Delete(filePath + ".lck");
                            }
                            catch (Exception) { }

                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads and decodes the license file without the lock file or validation and returns its
        /// addons; any failure, including a missing or unset file, gives null, and the static
        /// StaticAddons is not changed.
        /// </summary>
        public List<Addons>? GetLicenseAddons()
        {
            try
            {
                var rsa = new RSAEncryptor();
                var decrypted = rsa.Decrypt(ReadLicenseFileExclusive(ActivatedLicenseFile));
                XmlSerializer serializer = new XmlSerializer(typeof(License));
                License? license = null;
                using (TextReader reader = new StringReader(decrypted))
                {
                    license = (License)serializer.Deserialize(reader);
                }

                return license.Addons;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Fills the shared static license state from the file once per process: while ServerId is
        /// still Guid.Empty it reads and validates the file, and later calls do nothing.
        /// </summary>
        public void LoadLicense()
        {
            var filePath = ActivatedLicenseFile;


            if (ServerId == Guid.Empty)
            {
                // With no license file the static state stays empty and a later call will try
                // again.
                if (File.Exists(filePath))
                {
                    bool done = false;
                    while (!done)
                    {
                        try
                        {
                            //then read license file, validate, and increment used counter if valid
                            var rsa = new RSAEncryptor();
                            var decrypted = rsa.Decrypt(ReadLicenseFileExclusive(filePath));
                            XmlSerializer serializer = new XmlSerializer(typeof(License));
                            License? license = null;
                            using (TextReader reader = new StringReader(decrypted))
                            {
                                license = (License)serializer.Deserialize(reader);
                            }

                            // Expiration is not checked, so an expired but otherwise valid license
                            // still loads.
                            var validation = license.Validate(checkTimeExpiration: false);
                            if (validation.valid == false)
                            {
                                throw new Exceptions.InvalidLicenseException("Invalid license file");
                            }

                            XmlSerializer serializer2 = new XmlSerializer(typeof(License));
                            // ServerId is set here, which makes later LoadLicense calls return
                            // without reading the file.
                            ServerId = license.CurrentServerId;
                            ServerName = license.CurrentServerName;
                            Server = license.CurrentServer;
                            StaticAddons = license.Addons;
                            License = license;
                            done = true;
                        }
                        catch (Exceptions.InvalidLicenseException ile)
                        {
                            throw ile; // to be handled by caller
                        }
                        catch (Exception e)
                        {
                            // No lock file is taken in this method, yet on these message texts it
                            // still waits and deletes the ".lck" file before retrying.
                            if (e.Message.Contains("being used by another process") || e.Message.Contains("already exists"))
                            {
                                //we run in n (parallel?) threads, e.g. PageMerge, and sometimes we run into read problems - retry after waiting some milliseconds
                                //also 'Immediate' might have inconsistend reads
                                //also delete the lock file if it seems to be broken
                                System.Threading.Thread.Sleep(300);
                                try
                                {
                                    File.Delete(filePath + ".lck");
                                }
                                catch (Exception) { }

                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether any document volume is left, combining the file's remaining volume with
        /// the count kept in memory.
        /// </summary>
        public bool CheckLicenseVolume()
        {
            if (!DocInitCntInitialized)
            {
                // Zero steps only read the file and fill the counters, without consuming volume.
                IncrementVolumeCounterFile(0, 0); // perform read only
            }

            //check document volume
            if ((DocInitCnt - DocUsedCnt > 0) || License.DocUnlimited)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Collects a ValidateResult for each configuration problem found; an empty list means
        /// none, and no check stops the others from running.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var retVal = new List<ValidateResult>();

            // A missing path and a path to a non-existent file are reported as separate cases,
            // never both.
            if (string.IsNullOrEmpty(ActivatedLicenseFile))
            {
                retVal.Add(new ValidateResult("License file not set"));
            }
            else if (!File.Exists(ActivatedLicenseFile))
            {
                retVal.Add(new ValidateResult($"License file '{ActivatedLicenseFile}' does not exist"));
            }

            // With warnings on, at least one of the three triggers must be non-zero, otherwise no
            // warning could ever fire.
            if (SendEmailOnRemainingVolumePercentage &&
                (WarningRemainingVolumePercentage == 0 && DocWarningRemainingVolumeOneTime == 0 && ProcessWarningRemainingVolumeOneTime == 0))
            {
                retVal.Add(new ValidateResult("Warning on remaining volume % is active, but no trigger % is selected"));
            }

            if (SendEmailOnRemainingVolumePercentage)
            {
                if (!new RegexUtilities().IsValidEmail(OutgoingMailWarningTo))
                {
                    retVal.Add(new ValidateResult($"Email To '{OutgoingMailWarningTo}' does not contain a valid email"));
                }

                // A missing outgoing mail profile counts as default through the ?? true, so it is
                // reported as not set.
                if (((SettingsProfile)CEBaseSettings.MainErrorHandlingSettings.OutgoingMailSettingsError)?.IsDefault ?? true)
                {
                    retVal.Add(new ValidateResult($"License warning notification requires outgoing mail settings profile to be set on configuration error handling settings"));
                }
            }

            if (!string.IsNullOrEmpty(LicenseReportMailTo))
            {
                if (!new RegexUtilities().IsValidEmail(LicenseReportMailTo))
                {
                    retVal.Add(new ValidateResult($"License report email To '{LicenseReportMailTo}' does not contain a valid email"));
                }

                if (((SettingsProfile)CEBaseSettings.MainErrorHandlingSettings.OutgoingMailSettingsError)?.IsDefault ?? true)
                {
                    retVal.Add(new ValidateResult($"License report email requires outgoing mail settings profile to be set on configuration error handling settings"));
                }
            }

            if (!string.IsNullOrEmpty(LicenseReportArchivePath))
            {
                if (!Directory.Exists(LicenseReportArchivePath))
                {
                    retVal.Add(new ValidateResult($"License report archive path '{LicenseReportArchivePath}' does not exist"));
                }
            }

            // A report needs a generating service whether it is mailed or archived.
            if (!string.IsNullOrEmpty(LicenseReportMailTo) || !string.IsNullOrEmpty(LicenseReportArchivePath))
            {
                if (string.IsNullOrWhiteSpace(LicenseReportService))
                {
                    retVal.Add(new ValidateResult($"License report generation service not set"));
                }

                //check that the service exists in the licensed servers collection
                if ((LicenseSettings.Servers != null && LicenseSettings.Servers.Any()) && !LicenseSettings.Servers.Any(p => p.Name.Equals(LicenseReportService.Split('[')[0])))
                {
                    retVal.Add(new ValidateResult($"Service '{LicenseReportService}' is not available in the activated license"));
                }
            }

            // Addon checks run only after LoadLicense has filled StaticAddons; default profiles
            // are ignored.
            if (LicenseSettings.StaticAddons != null)
            {
                if (!LicenseSettings.StaticAddons.Contains(Addons.AbbyyFre))
                {
                    if (((IEnumerable<SettingsProfile>)ProfilesCollection.OcrSettingsProfiles).Any(p => (!p.IsDefault && (p as OcrSettings).OcrEngineType == OcrEngineTypes.AbbyyFre)))
                    {
                        retVal.Add(new ValidateResult($"Use of Abbyy recognition profiles, require the Abbyy addon license", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Profile, null));
                    }
                }

                // Barcode profiles using the Abbyy engine are checked against the same
                // Addons.AbbyyFre entry as the OCR profiles above.
                if (!LicenseSettings.StaticAddons.Contains(Addons.AbbyyFre))
                {
                    if (((IEnumerable<SettingsProfile>)ProfilesCollection.BarcodeSettingsProfiles).Any(p => (!p.IsDefault && (p as BarcodeSettings).BarcodeEngineType == BarcodeEngineTypes.Abbyy)))
                    {
                        retVal.Add(new ValidateResult($"Use of Abbyy recognition profiles, require the Abbyy addon license", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Profile, null));
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads the whole file as text; any exclusion comes from the ".lck" file that the calling
        /// method holds.
        /// </summary>
        public static string ReadLicenseFileExclusive(string fileName)
        {
            return File.ReadAllText(fileName);
        }

        /// <summary>
        /// Overwrites the whole file with the given contents.
        /// </summary>
        public static void WriteLicenseFileExclusive(string fileName, string contents)
        {
            File.WriteAllText(fileName, contents);
        }

        /// <summary>
        /// The path is migrated first so LoadLicenseServers reads the license at its migrated
        /// location.
        /// </summary>
        public void Migrate(ConfigMigration migration)
        {
            ActivatedLicenseFile = migration.Migrate(ActivatedLicenseFile, MigrationProperties.Path);
            LoadLicenseServers();
            OutgoingMailWarningTo = migration.Migrate(OutgoingMailWarningTo, MigrationProperties.Email);
        }

        /// <summary>
        /// Decodes the license without lock or validation and replaces the static Servers with its
        /// list; a missing file keeps the current list, and decrypt or deserialize errors propagate
        /// to Migrate.
        /// </summary>
        private void LoadLicenseServers()
        {
            if (File.Exists(activatedLicenseFile))
            {
                var rsa = new RSAEncryptor();
                var decrypted = rsa.Decrypt(ReadLicenseFileExclusive(activatedLicenseFile));
                XmlSerializer serializer = new XmlSerializer(typeof(License));
                License? license = null;
                using (TextReader reader = new StringReader(decrypted))
                {
                    license = (License)serializer.Deserialize(reader);
                }
                Servers = license.Servers;
            }
        }
    }
}
