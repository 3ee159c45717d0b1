/*
 * Loads the template settings file into a temporary project and checks selected workflow values.
 * It then saves the settings back, compares the XML in normalized form, and checks the validation
 * messages. A second test saves and reloads a changed workflow flag and a mail password, and
 * checks that the password never appears as plain text in the file. Each test gets its own root
 * folder, which Dispose deletes after clearing SQLite connection pools.
 */
using System.Xml;
using CEActArchive.Settings;
using CEImport.Settings;
using Xunit;

namespace CEImport.Tests
{
    [Collection("Global")]
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a separate root:
        /// "cesettings-" plus the first 8 of the 32 hex digits of a new Guid in "N" format.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "cesettings-" + Guid.NewGuid().ToString("N")[..8]);

        /// <summary>Writes Data/Settings/Settings.ocf as root/proj/proj.ocf, its paths ({root}) under root.</summary>
        internal static string WriteProject(string root)
        {
            // Creates proj, work and in under root, then writes the template with every {root}
            // placeholder replaced by root, so the paths in the settings point inside this test's
            // folder.
            string ocf = Path.Combine(root, "proj", "proj.ocf");
            Directory.CreateDirectory(Path.Combine(root, "proj"));
            Directory.CreateDirectory(Path.Combine(root, "work"));
            Directory.CreateDirectory(Path.Combine(root, "in"));
            File.WriteAllText(ocf, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Settings", "Settings.ocf")).Replace("{root}", root));
            return ocf;
        }

        /// <summary>
        /// Makes two saved files comparable: it drops ModifiedDateTime from the root element and
        /// marks every element that has no child nodes, text included, as empty, so
        /// &lt;A&gt;&lt;/A&gt; and &lt;A/&gt; serialize alike in OuterXml.
        /// </summary>
        private static string Normalized(string fileName)
        {
            var xml = new XmlDocument();
            xml.Load(fileName);
            xml.DocumentElement.RemoveAttribute("ModifiedDateTime");
            foreach (XmlElement xe in xml.SelectNodes("//*[not(node())]"))
            {
                xe.IsEmpty = true;
            }
            return xml.OuterXml;
        }

        [Fact]
        public void SettingsFileLoadsValidatesAndSavesBackUnchanged()
        {
            string ocf = WriteProject(root);
            var settings = new CEBaseSettings();
            settings.LoadFromXml(ocf, false, false);

            // ProfilesCollection is static, so the load fills it; exactly one loaded workflow is
            // not the default.
            var workflow = ProfilesCollection.WorkflowProfiles.OfType<Workflow>().Single(p => !p.IsDefault);
            // The expected path is root followed by /archive, which shows the placeholder
            // replacement done by WriteProject.
            Assert.Equal(root + "/archive", ((ArchiveSettings)workflow.Activities[1].ActivitySettings).ArchivePath);
            Assert.Equal("Disabled", workflow.Activities[2].ActivitySettings.Name);
            Assert.True(workflow.Activities[2].ActivitySettings.IsDefault);

            string saved = Path.Combine(root, "saved.ocf");
            settings.SaveToXml(saved);
            // The loaded-then-saved file must match the original in everything except the
            // timestamp and empty-element form.
            Assert.Equal(Normalized(ocf), Normalized(saved));

            // The database is pointed at a file under root before validation, so Dispose clears
            // the pools and then removes it with the folder.
            settings.DataBaseSettings.ConnectionString = "Data Source=" + Path.Combine(root, "r.db");
            var account = CEBaseSettings.AccountList.Single();
            account.HostName = "";
            // Settings validation must report exactly one error, the missing licence file under
            // root; account validation with its host emptied must report only the missing host or
            // folder.
            Assert.Equal(new[] { $"License file '{root}/octobox.lic' does not exist" }, settings.Validate(CancellationToken.None).Select(p => p.ErrString));
            Assert.Equal(new[] { "The account has no host or folder set" }, account.Validate(new List<Guid>()).Select(p => p.ErrString));
        }

        [Fact]
        public void WorkflowValuesAndProfileSecretsSurviveASaveAndLoadWithTheSecretsEncrypted()
        {
            string ocf = WriteProject(root);
            var settings = new CEBaseSettings();
            settings.LoadFromXml(ocf, false, false);
            ProfilesCollection.WorkflowProfiles.OfType<Workflow>().Single(p => !p.IsDefault).OptimizeWorkingFolder = true;
            ProfilesCollection.OutgoingMailSettingsProfiles.Add(new CEActMailNotification.Settings.OutgoingMailSettings { Id = Guid.NewGuid(), Name = "smtp", PassWord = "pw-1234" });

            settings.SaveToXml(ocf);
            // The later assertions read the static ProfilesCollection after this fresh load, so
            // they see the values read back from the saved file.
            new CEBaseSettings().LoadFromXml(ocf, false, false);

            // The saved file text must not contain the plain password, yet the reloaded profile
            // must yield it again.
            Assert.DoesNotContain("pw-1234", File.ReadAllText(ocf));
            Assert.Equal("pw-1234", ProfilesCollection.OutgoingMailSettingsProfiles.OfType<CEActMailNotification.Settings.OutgoingMailSettings>().Single(p => p.Name == "smtp").PassWord);
            Assert.True(ProfilesCollection.WorkflowProfiles.OfType<Workflow>().Single(p => !p.IsDefault).OptimizeWorkingFolder);
        }

        [Fact]
        public void NewFolderSettingsWithAnExistingWorkingFolderValidateClean()
        {
            Directory.CreateDirectory(root);
            Assert.Empty(new FolderSettings { TempFolder = root }.Validate(new List<Guid>()));
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep the database file under root open, so the pools
            // are cleared before the recursive delete.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }
    }
}
