/*
 * Enums for database kinds and the connection settings of a relational database; MsSql is the only
 * RelationalDbTypes value and OracleConnectionTypes has no named values.
 */
namespace CECommon
{
    public enum RelationalDbTypes
    {
        MsSql
    }

    public enum OracleConnectionTypes
    {
    }
}

namespace CECommon.Interfaces
{
    /// <summary>
    /// Connection settings of a relational database.
    /// </summary>
    public interface IRelationalDataBaseSettings
    {
        string ConnectionString { get; set; }
        RelationalDbTypes DbType { get; set; }
        OracleConnectionTypes OracleConnectionType { get; set; }
        string OracleSchema { get; set; }
    }
}
