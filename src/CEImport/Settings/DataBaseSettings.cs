/*
 * Holds the reporting database settings, keeps the connection string only in encrypted form, and
 * writes the settings to and reads them from an XML element. The ConnectionString property
 * decrypts on read and encrypts on write. SaveToXml and LoadFromXml move the encrypted text
 * straight between the backing field and the XML, so the file holds the encrypted text. Validate
 * checks an MS SQL connection string field by field, opens the connection and compares the schema
 * with the latest migration. It reports problems as results rather than throwing. Migrate rewrites
 * the connection string and Oracle schema through a ConfigMigration.
 */
using CECommon;
using CECommon.Interfaces;
using CEStructures;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Xml;

namespace CEImport.Settings;

[Serializable]
public class DataBaseSettings : IValidate, IMigrate, IRelationalDataBaseSettings
{
    #region Properties
    public string ConnectionString
    {
        get
        {
            // Empty or whitespace-only backing text yields an empty string without calling
            // Decrypt. Otherwise the key is rebuilt on every read from the same literal the setter
            // uses, so both must stay identical or stored strings stop decrypting.
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                return PasswordEncryptor.Decrypt(connectionString, PasswordEncryptor.GenerateAPassKey("PASSKEY_PLACEHOLDER"), false);
            }
            return "";
        }
        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                connectionString = PasswordEncryptor.Encrypt(value, PasswordEncryptor.GenerateAPassKey("PASSKEY_PLACEHOLDER"));
            }
            else
            {
                connectionString = "";
            }
            // Every assignment marks the shared settings as changed, including the empty
            // assignment in each constructor; LoadFromXml clears the flag afterwards.
            CEBaseSettings.IsDirty = true;
        }
    }
    public RelationalDbTypes DbType { get; set; }
    public OracleConnectionTypes OracleConnectionType { get; set; }
    public string OracleSchema { get; set; }
    public string Prefix { get; set; }
    public bool IsStoreInfoFrom { get; set; }
    public bool IsStoreInfoSubject { get; set; }
    public bool IsStoreInfoAttachments { get; set; }
    public string Table { get; set; }
    #endregion Properties

    #region Methods
    /// <summary>
    /// Holds the encrypted form of the connection string; only the ConnectionString property
    /// decrypts it.
    /// </summary>
    private string? connectionString;
    private string appName = "";

    public DataBaseSettings()
    {
        ConnectionString = "";
    }
    public DataBaseSettings(string appName)
    {
        this.appName = appName;
        ConnectionString = "";
    }

    /// <summary>
    /// Builds a DataBaseSettings element with one child per setting. Enums are written as their
    /// integer values and booleans as True/False text, which LoadFromXml reads back with the
    /// matching SettingsLoader calls.
    /// </summary>
    public XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement main = xml.CreateElement("DataBaseSettings");

        var node = xml.CreateElement("ConnectionString");
        // The backing field is written, not the property, so the XML holds the encrypted text.
        node.InnerText = connectionString;
        main.AppendChild(node);

        node = xml.CreateElement("DbType");
        node.InnerText = ((int)DbType).ToString();
        main.AppendChild(node);

        node = xml.CreateElement("OracleConnectionType");
        node.InnerText = ((int)OracleConnectionType).ToString();
        main.AppendChild(node);

        node = xml.CreateElement("OracleSchema");
        node.InnerText = OracleSchema;
        main.AppendChild(node);

        node = xml.CreateElement("Prefix");
        node.InnerText = Prefix;
        main.AppendChild(node);

        node = xml.CreateElement("IsStoreInfoFrom");
        node.InnerText = IsStoreInfoFrom.ToString();
        main.AppendChild(node);

        node = xml.CreateElement("IsStoreInfoSubject");
        node.InnerText = IsStoreInfoSubject.ToString();
        main.AppendChild(node);

        node = xml.CreateElement("IsStoreInfoAttachments");
        node.InnerText = IsStoreInfoAttachments.ToString();
        main.AppendChild(node);

        return (main);
    }

    public DataBaseSettings LoadFromXml(XmlNode xnMain, bool optional)
    {

        var n = xnMain.SelectSingleNode("DataBaseSettings");
        DbType = (RelationalDbTypes)SettingsLoader.LoadInteger(n, "DbType", optional);
        OracleConnectionType = (OracleConnectionTypes)SettingsLoader.LoadInteger(n, "OracleConnectionType", optional);
        OracleSchema = SettingsLoader.LoadString(n, "OracleSchema", optional);
        Prefix = SettingsLoader.LoadString(n, "Prefix", optional);
        IsStoreInfoFrom = SettingsLoader.LoadBoolean(n, "IsStoreInfoFrom", optional);
        IsStoreInfoSubject = SettingsLoader.LoadBoolean(n, "IsStoreInfoSubject", optional);
        IsStoreInfoAttachments = SettingsLoader.LoadBoolean(n, "IsStoreInfoAttachments", optional);

        // Assigned to the field rather than the property, so the stored encrypted text is kept
        // without being encrypted a second time and without marking the settings dirty.
        connectionString = SettingsLoader.LoadString(n, "ConnectionString", optional);

        // Loading resets the dirty flag, because the in-memory state now matches what was read.
        CEBaseSettings.IsDirty = false;

        return this;
    }

    /// <summary>
    /// Returns each problem found as a ValidateResult, or an empty list when the database is
    /// usable; exceptions are turned into results. Only MsSql is handled. Any other DbType throws
    /// NotSupportedException, which the outer catch reports as "Invalid connection string: "
    /// followed by that exception's message.
    /// </summary>
    public virtual List<ValidateResult> Validate(List<Guid> parentIds)
    {
        var res = new List<ValidateResult>();

        try
        {
            switch (DbType)
            {
                case RelationalDbTypes.MsSql:
                    {
                        // Cleared by any failed field check. Every missing field is still
                        // reported, and only then is the connection attempt skipped.
                        bool isDataSource = true;

                        SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(ConnectionString);

                        // A .db file is the SQLite stand-in of the database; SqlDbContext makes its
                        // schema on first use, so only the connection is tried.
                        if (csb.DataSource.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                        {
                            using var context = new SqlDbContext(new DbContextOptions<SqlDbContext>()) { ConnString = ConnectionString };
                            context.Database.OpenConnection();
                            // Leaves the switch with no results, so a reachable .db file passes
                            // without the field or migration checks; a failure to open falls to
                            // the outer catch.
                            break;
                        }

                        if (string.IsNullOrWhiteSpace(csb.DataSource))
                        {
                            isDataSource = false;
                            res.Add(new ValidateResult("Invalid connection string: Datasource not set"));
                        }
                        if (string.IsNullOrWhiteSpace(csb.InitialCatalog))
                        {
                            isDataSource = false;
                            res.Add(new ValidateResult("Invalid connection string: Database not set"));
                        }
                        // User ID and password are required only for SQL authentication; with
                        // integrated security they are not checked.
                        if (!csb.IntegratedSecurity)
                        {
                            if (string.IsNullOrWhiteSpace(csb.UserID))
                            {
                                isDataSource = false;
                                res.Add(new ValidateResult("Invalid connection string: UserID not set"));
                            }
                            if (string.IsNullOrWhiteSpace(csb.Password))
                            {
                                isDataSource = false;
                                res.Add(new ValidateResult("Invalid connection string: Password not set"));
                            }
                        }

                        if (isDataSource)
                        {
                            using (SqlConnection conn = new SqlConnection(csb.ConnectionString))
                            {
                                try
                                {
                                    conn.Open();
                                    if (conn.State == System.Data.ConnectionState.Open)
                                    {
                                        // Looks for the row of the newest migration known to
                                        // SqlDbContext. The parameter keeps the name out of the
                                        // SQL text, and a null name is sent as an empty string.
                                        using (SqlCommand c = new SqlCommand("SELECT * FROM [dbo].[__EFMigrationsHistory] WHERE MigrationId = @migrationId", conn))
                                        {
                                            c.Parameters.AddWithValue("@migrationId", SqlDbContext.lastMigrationName ?? "");
                                            try
                                            {
                                                // No row means the latest migration was never
                                                // applied, so the full script is suggested.
                                                if (c.ExecuteScalar() == null)
                                                {
                                                    res.Add(new ValidateResult("Reporting database is out of date. Please upgrade using " + Path.Combine(getAssemblyDirectory(), "Sql Scripts\\Sql Server full.sql")));
                                                }
                                            }
                                            catch (Exception checkEx)
                                            {
                                                // A failing query whose message names the history
                                                // table is taken to mean a 3.x schema, which gets
                                                // its own upgrade script. Any other error is
                                                // rethrown: a SqlException reaches the handler
                                                // below, and other types reach the outer catch.
                                                if (checkEx.Message.Contains("dbo.__EFMigrationsHistory"))
                                                {
                                                    res.Add(new ValidateResult("Reporting database is out of date (version 3.x). Please upgrade using " + Path.Combine(getAssemblyDirectory(), "Sql Scripts\\Sql Server Upgrade 3.2.sql")));
                                                }
                                                else
                                                {
                                                    throw;
                                                }
                                            }
                                        }

                                    }
                                    else
                                    {
                                        res.Add(new ValidateResult("Invalid connection string: Connection failed"));
                                    }

                                    conn.Close();
                                }
                                catch (SqlException sqlex)
                                {
                                    // Failures while opening or querying, including rethrown ones,
                                    // become a single result carrying the driver's message.
                                    res.Add(new ValidateResult("Invalid connection string: " + sqlex.Message));
                                }
                            }
                        }
                        break;
                    }
                default:
                    throw new NotSupportedException();
            }
        }
        catch (Exception ex)
        {
            res.Add(new ValidateResult("Invalid connection string: " + ex.Message));
        }

        return res;
    }

    /// <summary>
    /// Resolves the folder of the running assembly for the script paths in the messages above. The
    /// location goes through UriBuilder and is unescaped, so an escaped space (%20) comes back as a
    /// space before the file name is stripped.
    /// </summary>
    public string getAssemblyDirectory()
    {
        var codeBase = System.Reflection.Assembly.GetExecutingAssembly().Location;
        var uri = new UriBuilder(codeBase);
        var path = Uri.UnescapeDataString(uri.Path);
        return Path.GetDirectoryName(path);
    }

    public void Migrate(ConfigMigration migration)
    {
        // Passes the decrypted string to the migration; assigning through the property re-encrypts
        // the result and marks the settings dirty.
        ConnectionString = migration.Migrate(ConnectionString, MigrationProperties.DataBasePassword);
        OracleSchema = migration.Migrate(OracleSchema, MigrationProperties.None);
    }
    #endregion Methods
}
