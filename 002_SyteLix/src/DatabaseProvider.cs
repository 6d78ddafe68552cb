/*
 * Builds a SyteLixContext that connects to SQL Server or SQLite with the given connection string.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Database;

public class DatabaseProvider
{
    public SyteLix.Data.Context.SyteLixContext Create(DatabaseType databaseType, string connectionString)
    {
        var optionsBuilder =
            new DbContextOptionsBuilder<SyteLix.Data.Context.SyteLixContext>();
        // Any other DatabaseType leaves the options with no provider configured.
        switch (databaseType)
        {
            case DatabaseType.SqlServer:
                optionsBuilder.UseSqlServer(connectionString);
                break;
            case DatabaseType.Sqlite:
                optionsBuilder.UseSqlite(connectionString);
                break;
        }

        return new SyteLix.Data.Context.SyteLixContext(optionsBuilder.Options);
    }
}
