/*
 * Holds the chosen database type and its connection string, which starts empty.
 */
namespace SyteLix.Data.Database
{
    public class DatabaseOptions
    {
        public DatabaseType DatabaseType { get; set; }
        public string ConnectionString { get; set; } = string.Empty;
    }
}
