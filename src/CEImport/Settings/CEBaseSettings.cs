/*
 * Holds one configuration's settings and reads or writes them as a single XML document. Besides
 * the instance parts, it fills shared static state: the account list, the main error handling
 * settings, the profile, account group and locator collections, and the Global ids and project
 * folder. LoadFromXml must run before the publish checks, since it records the full path of the
 * loaded file that SetLastPublishRefresh and CheckPublishPending compare against. SettingsXml is
 * the reflection helper that stores plain properties as named child elements, both for the account
 * settings and for the accounts' own XML.
 */
using CEActAnnotations.Settings;
using CEActArchive.Settings;
using CEActBatchMerging.Settings;
using CEActBatchSplitting.Settings;
using CEActClassification.Settings;
using CEActCondition.Settings;
using CEActDocReview.Settings;
using CEActDuplicateRemoval.Settings;
using CEActExtInfoExport.Settings;
using CEActExtraction.Settings;
using CEActFileConverter.Settings;
using CEActFileInsertion.Settings;
using CEActMailNotification.Settings;
using CEActMerge.Settings;
using CEActMip.Settings;
using CEActPackaging.Settings;
using CEActRecognition.Settings;
using CEActRemoval.Settings;
using CEActRouting.Settings;
using CEActScripting.Settings;
using CEActSeparation;
using CEActSort.Settings;
using CEActStuf.Settings;
using CEActStuf.Settings.Import;
using CEActValidation.Settings;
using CEActZoneRemoval.Settings;
using CEActZoneSelection.Settings;
using CEConnectorGeneral.Settings;
using CEConnectorKC.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System.Collections;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace CEImport.Settings;

/// <summary>
/// The settings file (.ocf) of a configuration as the service uses it: database, licence,
/// logging, folders, purge and error mail settings, the profiles, account groups, locators and accounts.
/// Loading also makes it the loaded configuration (Global.LoadedConfigId/LoadedProjectFolder).
/// </summary>
[Serializable]
public class CEBaseSettings
{
    /// <summary>
    /// Static, so all instances share it. Only a non-external load clears it; loads of external
    /// projects append to it.
    /// </summary>
    public static List<BaseAccountSettings> AccountList { get; } = new();
    public static List<IActivityPlugin> Plugins { get; set; }
    /// <summary>
    /// Static, but a non-external load still replaces it and SaveToXml writes it with the instance
    /// parts.
    /// </summary>
    public static MainErrorHandlingSettings MainErrorHandlingSettings { get; set; } = new();

    /// <summary>Settings changed since they were loaded or saved.</summary>
    public static bool IsDirty { get; set; }

    /// <summary>
    /// Each part starts as a new instance, so SaveToXml and Validate find no null part even before
    /// any load.
    /// </summary>
    public DataBaseSettings DataBaseSettings { get; set; } = new();
    public LicenseSettings LicenseSettings { get; set; } = new();
    public LoggingSettings LoggingSettings { get; set; } = new();
    public FolderSettings FolderSettings { get; set; } = new();
    public ArchivePurgeSettings ArchivePurgeSettings { get; set; } = new();

    /// <summary>Program folder of the advanced recognition engine (holds its licence counters).</summary>
    public string AbbyyFolder { get; set; } = "";

    /// <summary>When the file was last saved (published) by the configuration.</summary>
    public DateTime ModifiedDateTime { get; set; }

    /// <summary>
    /// The full path of the last non-external file loaded. It stays null until such a load.
    /// </summary>
    private string loadedFileName;
    /// <summary>
    /// The file's last-write time in UTC, as recorded by SetLastPublishRefresh.
    /// </summary>
    private DateTime lastPublishRefresh;

    /// <summary>
    /// Reads the settings file. An external (linked) project only adds its profiles, account
    /// groups and accounts; otherwise every part and list is replaced. Missing elements throw
    /// unless optional.
    /// </summary>
    public void LoadFromXml(string fileName, bool isExternalProject, bool optional)
    {
        var xml = new XmlDocument();
        xml.Load(fileName);
        var xnMain = xml.DocumentElement;
        var configId = SettingsLoader.LoadGuid(xnMain, "Id", optional);

        if (!isExternalProject)
        {
            // The path is stored in full form so that CheckPublishPending, which also calls
            // GetFullPath on its argument, compares like with like.
            loadedFileName = Path.GetFullPath(fileName);
            Global.LoadedProjectFolder = Path.GetDirectoryName(loadedFileName);
            Global.LoadedConfigId = configId;
            Global.ActiveProjectId = 0;
            // If the attribute is missing or does not parse, TryParse leaves the out value at
            // DateTime.MinValue. SaveToXml writes the value with the invariant general format
            // ("MM/dd/yyyy HH:mm:ss"), so only whole seconds survive: 14:03:07.850 is read back as
            // 14:03:07.
            DateTime.TryParse(xnMain.GetAttribute("ModifiedDateTime"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var modified);
            ModifiedDateTime = modified;
            AbbyyFolder = SettingsLoader.LoadString(xnMain, "AbbyyFolder", optional);
            // Each part is read into a new object, so nothing from an earlier load is kept.
            DataBaseSettings = new DataBaseSettings().LoadFromXml(xnMain, optional);
            LicenseSettings = new LicenseSettings().LoadFromXml(xnMain, optional);
            LoggingSettings = new LoggingSettings().LoadFromXml(xnMain, optional);
            FolderSettings = new FolderSettings().LoadFromXml(xnMain, optional);
            ArchivePurgeSettings = new ArchivePurgeSettings().LoadFromXml(xnMain, optional);
            MainErrorHandlingSettings = new MainErrorHandlingSettings().LoadFromXml(xnMain, optional);
            // The lists are cleared before reading so that loading the main file again does not
            // add accounts or locators a second time. External projects skip this step and add to
            // what is there.
            AccountList.Clear();
            LocatorsCollection.AllItems.Clear();
        }

        ProfilesCollection.LoadContentSettingsFromXml(xnMain, !isExternalProject, isExternalProject, configId, optional);
        if (!isExternalProject)
        {
            // This must run after the profiles are read, because it only adds a default to lists
            // where the file supplied none.
            AddDefaultProfiles();
        }
        AccountGroupsCollection.LoadFromXml(xnMain, isExternalProject, configId, optional);

        foreach (XmlElement xnLocator in xnMain.SelectNodes("Locators/*"))
        {
            // The concrete type comes from the element's AssemblyQualifiedName attribute. Accounts
            // fall back to a base type at 483; locators have no fallback, so an unresolvable name
            // passes null to CreateInstance and the load throws.
            var locator = (SettingsProfile)Activator.CreateInstance(Type.GetType(xnLocator.GetAttribute("AssemblyQualifiedName")));
            locator.LoadFromXml(xnLocator, optional);
            LocatorsCollection.AllItems.Add(locator);
        }

        foreach (XmlElement xnAccount in xnMain.SelectNodes("Accounts/*"))
        {
            // Accounts saved by BaseAccountSettings.SaveToXml carry this attribute. When it does
            // not resolve, the base class loads the element instead.
            var type = Type.GetType(xnAccount.GetAttribute("AssemblyQualifiedName")) ?? typeof(BaseAccountSettings);
            var account = ((BaseAccountSettings)Activator.CreateInstance(type)).LoadFromXml(xnAccount, optional);
            // The first account with a given Id wins. An account from an external project that has
            // the same Id as one already loaded is dropped.
            if (!AccountList.Any(p => p.Id == account.Id))
            {
                AccountList.Add(account);
            }
        }
        // A load counts as a clean state, just as a save does at 601.
        IsDirty = false;
    }

    /// <summary>
    /// Puts the default ("Disabled") profile, which is never saved, back at the head of each list
    /// that lacks one. Its id is fixed per type, so the steps that refer to it find it again.
    /// </summary>
    private static void AddDefaultProfiles()
    {
        var lists = new (List<SettingsProfile> List, Type Type)[]
        {
            (ProfilesCollection.EmailNotificationSettingsImportedOriginatorProfiles, typeof(EmailNotificationSettingsImportedOriginator)),
            (ProfilesCollection.EmailNotificationSettingsImportedOtherProfiles, typeof(EmailNotificationSettingsImportedOther)),
            (ProfilesCollection.EmailNotificationSettingsImportedForwardProfiles, typeof(EmailNotificationSettingsImportedForward)),
            (ProfilesCollection.EmailNotificationSettingsErrorOriginatorProfiles, typeof(EmailNotificationSettingsErrorOriginator)),
            (ProfilesCollection.EmailNotificationSettingsErrorOtherProfiles, typeof(EmailNotificationSettingsErrorOther)),
            (ProfilesCollection.EmailNotificationSettingsErrorForwardProfiles, typeof(EmailNotificationSettingsErrorForward)),
            (ProfilesCollection.OutgoingMailSettingsProfiles, typeof(OutgoingMailSettings)),
            (ProfilesCollection.ArchiveSettingsImportedProfiles, typeof(ArchiveSettingsImported)),
            (ProfilesCollection.ArchiveSettingsErrorProfiles, typeof(ArchiveSettingsError)),
            (ProfilesCollection.ContentSettingsProfiles, typeof(BaseContentSettings)),
            (ProfilesCollection.ExtractionSettingsProfiles, typeof(ExtractionSettings)),
            (ProfilesCollection.ValidationSettingsProfiles, typeof(ValidationSettings)),
            (ProfilesCollection.ZoneSelectionSettingsProfiles, typeof(ZoneSelectionSettings)),
            (ProfilesCollection.DocReviewSettingsProfiles, typeof(DocReviewSettings)),
            (ProfilesCollection.FileInsertionSettingsProfiles, typeof(FileInsertionSettings)),
            (ProfilesCollection.StufImportSettingsProfiles, typeof(StufImportSettings)),
            (ProfilesCollection.StufExportSettingsProfiles, typeof(StufExportSettings)),
            (ProfilesCollection.MipSettingsProfiles, typeof(MipSettings)),
            (ProfilesCollection.PackageSettingsProfiles, typeof(PackageSettings)),
            (ProfilesCollection.SortSettingsProfiles, typeof(SortSettings)),
            (ProfilesCollection.ScriptSettingsProfiles, typeof(ScriptSettings)),
            (ProfilesCollection.ScriptErrorSettingsProfiles, typeof(ScriptErrorSettings)),
            (ProfilesCollection.SeparationSettingsProfiles, typeof(SeparationSettings)),
            (ProfilesCollection.MergeSettingsProfiles, typeof(MergeSettings)),
            (ProfilesCollection.DupRemovalSettingsProfiles, typeof(DupRemovalSettings)),
            (ProfilesCollection.RemovalSettingsProfiles, typeof(RemovalSettings)),
            (ProfilesCollection.ZoneRemovalSettingsProfiles, typeof(ZoneRemovalSettings)),
            (ProfilesCollection.RecognitionSettingsProfiles, typeof(RecognitionSettings)),
            (ProfilesCollection.RoutingSettingsProfiles, typeof(RoutingSettings)),
            (ProfilesCollection.BatchSplittingSettingsProfiles, typeof(BatchSplittingSettings)),
            (ProfilesCollection.BatchMergingSettingsProfiles, typeof(BatchMergingSettings)),
            (ProfilesCollection.ClassificationSettingsProfiles, typeof(ClassificationSettings)),
            (ProfilesCollection.ConvertSettingsProfiles, typeof(ConvertSettings)),
            (ProfilesCollection.BarcodeAnnotationSettingsProfiles, typeof(BarcodeAnnotationSettings)),
            (ProfilesCollection.TextAnnotationSettingsProfiles, typeof(TextAnnotationSettings)),
            (ProfilesCollection.OcrSettingsProfiles, typeof(OcrSettings)),
            (ProfilesCollection.OcrZoneSettingsProfiles, typeof(OcrZoneSettings)),
            (ProfilesCollection.BarcodeZoneSettingsProfiles, typeof(BarcodeZoneSettings)),
            (ProfilesCollection.BarcodeSettingsProfiles, typeof(BarcodeSettings)),
            (ProfilesCollection.IcrSettingsProfiles, typeof(IcrSettings)),
            (ProfilesCollection.OmrSettingsProfiles, typeof(OmrSettings)),
            (ProfilesCollection.ImageCleanupSettingsProfiles, typeof(CleanupSettings)),
            (ProfilesCollection.ImageCleanupAdvancedSettingsProfiles, typeof(CleanupAdvancedSettings)),
            (ProfilesCollection.PdfExportSettingsProfiles, typeof(PdfExportSettings)),
            (ProfilesCollection.TifCompressionSettingsProfiles, typeof(TifCompressionSettings)),
            (ProfilesCollection.JpegCompressionSettingsProfiles, typeof(JpegCompressionSettings)),
            (ProfilesCollection.KcAuthenticationProfiles, typeof(AuthenticationSettings)),
            (ProfilesCollection.ExportKcProfiles, typeof(ExportSettings)),
            (ProfilesCollection.ExportGeneralProfiles, typeof(GeneralExportSettings)),
            (ProfilesCollection.ExportExtInfoProfiles, typeof(ExtInfoExportSettings)),
            (ProfilesCollection.CompletionProcessedSettingsProfiles, typeof(CompletionProcessedSettings)),
            (ProfilesCollection.CompletionErrorSettingsProfiles, typeof(CompletionSettings)),
            (ProfilesCollection.WorkflowProfiles, typeof(Workflow)),
            (ProfilesCollection.RuleProfiles, typeof(RuleSettings)),
            (ProfilesCollection.FlowConditionSettingsProfiles, typeof(FlowConditionSettings))
        };
        // Only lists with no IsDefault entry are touched, so calling this again adds no
        // duplicates.
        foreach (var (list, type) in lists.Where(p => !p.List.Any(q => q.IsDefault)))
        {
            var profile = (SettingsProfile)Activator.CreateInstance(type);
            // An MD5 hash is exactly 16 bytes, the size the Guid constructor needs. The same type
            // name therefore always yields the same id, across loads and machines. For example,
            // every default Workflow profile gets one identical Guid.
            profile.Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(type.FullName)));
            profile.Name = "Disabled";
            profile.IsDefault = true;
            // Global.LoadedConfigId was set earlier in the same load, at 452.
            profile.ProjectId = Global.LoadedConfigId;
            list.Insert(0, profile);
        }
    }

    /// <summary>Writes the settings file in the form LoadFromXml reads, stamped with the time of saving.</summary>
    public void SaveToXml(string fileName)
    {
        var xml = new XmlDocument();
        var xnMain = xml.CreateElement("Configuration");
        xml.AppendChild(xnMain);
        // Local time is used here, and the invariant format at 575 matches the parse at 454.
        ModifiedDateTime = DateTime.Now;
        xnMain.SetAttribute("ModifiedDateTime", ModifiedDateTime.ToString(CultureInfo.InvariantCulture));
        var xe = xml.CreateElement("Id");
        // The id comes from Global.LoadedConfigId, not from this instance, so the file is stamped
        // with whichever configuration was loaded last.
        xe.InnerText = Global.LoadedConfigId.ToString();
        xnMain.AppendChild(xe);
        xe = xml.CreateElement("AbbyyFolder");
        xe.InnerText = AbbyyFolder;
        xnMain.AppendChild(xe);
        xnMain.AppendChild(DataBaseSettings.SaveToXml(xml));
        xnMain.AppendChild(LicenseSettings.SaveToXml(xml));
        xnMain.AppendChild(LoggingSettings.SaveToXml(xml));
        xnMain.AppendChild(FolderSettings.SaveToXml(xml));
        xnMain.AppendChild(ArchivePurgeSettings.SaveToXml(xml));
        xnMain.AppendChild(MainErrorHandlingSettings.SaveToXml(xml));
        ProfilesCollection.SaveToXml(xml, xnMain.AppendChild(xml.CreateElement("Profiles")));
        AccountGroupsCollection.SaveToXml(xml, xnMain.AppendChild(xml.CreateElement("AccountGroups")));
        var xnLocators = xnMain.AppendChild(xml.CreateElement("Locators"));
        foreach (var locator in LocatorsCollection.AllItems)
        {
            xnLocators.AppendChild(locator.SaveToXml(xml));
        }
        var xnAccounts = xnMain.AppendChild(xml.CreateElement("Accounts"));
        foreach (var account in AccountList)
        {
            // Each account writes an element named after its type, with the AssemblyQualifiedName
            // attribute that 483 resolves when loading.
            xnAccounts.AppendChild(account.SaveToXml(xml));
        }
        xml.Save(fileName);
        IsDirty = false;
    }

    /// <summary>
    /// Checks the configuration-wide parts (accounts are checked one by one when imported);
    /// stops early when cancelled.
    /// </summary>
    public List<ValidateResult> Validate(CancellationToken ct)
    {
        // The configuration id is the parent id passed to every part, so each part's results can
        // refer back to it.
        var ids = new List<Guid> { Global.LoadedConfigId };
        // The parts are delegates, so a part only runs when the loop reaches it.
        var parts = new Func<IEnumerable<ValidateResult>>[]
        {
            () => DataBaseSettings.Validate(ids), () => LicenseSettings.Validate(ids), () => LoggingSettings.Validate(ids),
            () => FolderSettings.Validate(ids), () => ArchivePurgeSettings.Validate(ids),
            ProfilesCollection.ValidateAllItems, AccountGroupsCollection.ValidateAllItems
        };
        var res = new List<ValidateResult>();
        // Cancellation is checked before each part starts, not during one. A request made while a
        // part runs takes effect once that part returns.
        foreach (var part in parts.TakeWhile(p => !ct.IsCancellationRequested))
        {
            res.AddRange(part());
        }
        return res;
    }

    /// <summary>
    /// The settings file the global database activates for this host and service (the service
    /// index is the first command-line argument).
    /// </summary>
    public string GetActivatedConfigFileName(string connectionString, ServiceTypes serviceType)
    {
        var dbSettings = new DataBaseSettings { ConnectionString = connectionString };
        // Environment.MachineName gives the NetBIOS name, which holds at most 15 characters. A DNS
        // host name that fits in 15 characters is looked up in that form; a longer one, such as a
        // 19-character name, is used as the DNS returns it.
        string hostName = Dns.GetHostName().Length <= 15 ? Environment.MachineName : Dns.GetHostName();
        // GetCommandLineArgs()[0] is the program itself, so index 1 is the first argument. A
        // missing argument throws IndexOutOfRangeException, and a non-numeric one throws
        // FormatException.
        int serviceIndex = int.Parse(Environment.GetCommandLineArgs()[1]);
        var fileName = new ReportDataHandler().GetActivatedConfig(dbSettings, hostName, serviceIndex, serviceType);
        // The database joins folder and file with '\'; other systems use their own separator.
        return fileName.Replace('\\', Path.DirectorySeparatorChar);
    }

    /// <summary>Remembers the loaded file's save time; a later save means a publish is pending.</summary>
    public void SetLastPublishRefresh()
    {
        // Before any load there is no file to read, so the current time is stored instead.
        lastPublishRefresh = loadedFileName != null ? File.GetLastWriteTimeUtc(loadedFileName) : DateTime.UtcNow;
    }

    /// <summary>True when another file was activated or the loaded one was saved again since it was loaded.</summary>
    public bool CheckPublishPending(string activatedFileName)
    {
        // Before a load, loadedFileName is null, the first test is true, and the short-circuit
        // skips the file lookup. The name test ignores case, so "C:\Cfg\a.ocf" matches
        // "c:\cfg\A.OCF". A write time later than the recorded one also counts as pending.
        return !string.Equals(Path.GetFullPath(activatedFileName), loadedFileName, StringComparison.OrdinalIgnoreCase)
            || File.GetLastWriteTimeUtc(loadedFileName) > lastPublishRefresh;
    }
}

/// <summary>
/// Saves and loads the plain settings of an object as child elements named after its properties:
/// text, numbers, enums (as int), Guid, DateTime, and lists of these or of objects made of these
/// (one Item element each). Properties of SettingsProfile itself and [XmlIgnore] ones are left
/// out; secrets (PassWord, ...Secret) are stored encrypted like the database connection string.
/// </summary>
internal static class SettingsXml
{
    /// <summary>
    /// Decimal and nullable types are not primitive, so properties of those types are neither saved
    /// nor loaded.
    /// </summary>
    private static bool IsPlain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(Guid) || t == typeof(DateTime);

    /// <summary>
    /// Only a List&lt;T&gt; counts as a collection here; arrays and other collection types are
    /// skipped by Properties.
    /// </summary>
    private static Type ItemType(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

    /// <summary>
    /// The property must be both readable and writable, because Load sets each value that Save
    /// reads.
    /// </summary>
    private static IEnumerable<PropertyInfo> Properties(Type t) => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.DeclaringType != typeof(SettingsProfile)
            && !p.IsDefined(typeof(XmlIgnoreAttribute)) && (IsPlain(p.PropertyType) || ItemType(p.PropertyType) != null));

    public static XmlElement Save(XmlDocument xml, XmlElement xe, object o)
    {
        foreach (var p in Properties(o.GetType()))
        {
            var node = xml.CreateElement(p.Name);
            var value = p.GetValue(o);
            // A list is written as one Item child per entry. Plain entries become text; object
            // entries are saved recursively with the same property filter.
            if (ItemType(p.PropertyType) is Type itemType)
            {
                // A null list is written as an empty element, and Load reads that back as an empty
                // list, not null.
                foreach (var item in (IEnumerable)value ?? Array.Empty<object>())
                {
                    var xnItem = xml.CreateElement("Item");
                    if (IsPlain(itemType))
                    {
                        xnItem.InnerText = ToText(item);
                    }
                    else
                    {
                        Save(xml, xnItem, item);
                    }
                    node.AppendChild(xnItem);
                }
            }
            else
            {
                var text = ToText(value);
                // Encryption applies to scalar properties only; plain list entries are written as
                // they are. Nested objects do get their own secret properties encrypted, through
                // the recursive call at 686.
                node.InnerText = PasswordEncryptor.IsSecret(p.Name) ? PasswordEncryptor.EncryptSetting(text) : text;
            }
            xe.AppendChild(node);
        }
        return xe;
    }

    public static void Load(XmlNode xn, object o, bool optional)
    {
        foreach (var p in Properties(o.GetType()))
        {
            // Load matches elements by name, so the order in which Save wrote them does not
            // matter. A null xn is treated like a missing element.
            var node = xn?.SelectSingleNode(p.Name);
            if (node == null)
            {
                if (!optional)
                {
                    throw new Exception($"Setting '{p.Name}' is missing" + (xn == null ? "" : $" in '{xn.Name}'"));
                }
                continue;
            }
            if (ItemType(p.PropertyType) is Type itemType)
            {
                // A new list replaces the property's current value, so default entries from the
                // constructor are discarded whenever the element is present.
                var list = (IList)Activator.CreateInstance(p.PropertyType);
                foreach (XmlNode xnItem in node.SelectNodes("Item"))
                {
                    object item = IsPlain(itemType) ? FromText(xnItem.InnerText, itemType) : Activator.CreateInstance(itemType);
                    if (!IsPlain(itemType))
                    {
                        Load(xnItem, item, optional);
                    }
                    list.Add(item);
                }
                p.SetValue(o, list);
            }
            else
            {
                var text = node.InnerText;
                // Decryption happens before conversion, mirroring the order at 694, where the
                // value is turned into text and then encrypted.
                p.SetValue(o, FromText(PasswordEncryptor.IsSecret(p.Name) ? PasswordEncryptor.DecryptSetting(text) : text, p.PropertyType));
            }
        }
    }

    /// <summary>
    /// Enums are written as their Int64 value, so renaming an enum member does not affect saved
    /// files. DateTime uses the round-trip "o" format, which keeps its Kind. Bool has no
    /// IFormattable and falls through to "True"/"False".
    /// </summary>
    private static string ToText(object value) => value switch
    {
        null => "",
        Enum e => Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture),
        DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    /// <summary>
    /// The text of a string is returned as it is, so a null string saved as an empty element loads
    /// back as an empty string.
    /// </summary>
    private static object FromText(string text, Type t)
    {
        if (t == typeof(string))
        {
            return text;
        }
        // Blank text for a non-string type gives that type's default: 0, false, Guid.Empty,
        // DateTime.MinValue, or the enum member whose value is 0.
        if (string.IsNullOrWhiteSpace(text))
        {
            return Activator.CreateInstance(t);
        }
        if (t.IsEnum)
        {
            return Enum.ToObject(t, long.Parse(text, CultureInfo.InvariantCulture));
        }
        if (t == typeof(Guid))
        {
            return Guid.Parse(text);
        }
        if (t == typeof(DateTime))
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
        // Primitive values go through Convert.ChangeType with the invariant culture. This reads
        // back "True" for bool and "1.5" for double, as ToText wrote them.
        return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
    }
}
