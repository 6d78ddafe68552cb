/*
 * Two database engine choices for the data layer: SQL Server or SQLite.
 */
namespace SyteLix.Data.Database;

public enum DatabaseType
{
    SqlServer,
    Sqlite
}
