using System.IO;
using Microsoft.Data.Sqlite;
using SyteLix.Wpf.Services;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// A database update script run on a database made from create.sql, as the updater runs it.
/// </summary>
public class SqliteScriptRunnerTests
{
    private static string Script(string sql)
    {
        // A new name for each call keeps tests that run at the same time from writing over one
        // another's scripts.
        var path = Path.Combine(Path.GetTempPath(), $"sytelix-{Guid.NewGuid():N}.sql");
        File.WriteAllText(path, sql);
        return path;
    }

    private static bool HasColumn(TestDb t, string table, string column)
    {
        using var conn = new SqliteConnection(t.ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info($t) WHERE name = $c";
        cmd.Parameters.AddWithValue("$t", table);
        cmd.Parameters.AddWithValue("$c", column);
        return (long)cmd.ExecuteScalar() == 1;
    }

    [Fact]
    public void Script_runs_and_skips_an_already_applied_column()
    {
        using var t = new TestDb();
        var file = Script("""
            -- release 1.1
            ALTER TABLE Branches ADD COLUMN Slogan TEXT;
            ALTER TABLE StockItems ADD COLUMN ItemCode TEXT; -- already there
            UPDATE Branches SET Slogan = 'أهلاً';
            """);

        // Executed 2 is the Slogan column plus the UPDATE. The "-- release" line and the trailing
        // comment are not counted as statements. Adding the existing ItemCode column is the one
        // skip, reported with SQLite's message.
        var result = SqliteScriptRunner.RunFile(t.ConnectionString, file);

        Assert.Equal(2, result.Executed);
        Assert.Equal(1, result.Skipped);
        Assert.Contains("duplicate column name", Assert.Single(result.SkippedDetails));
        using var conn = new SqliteConnection(t.ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // 7 is the id of the branch TestDb creates.
        cmd.CommandText = "SELECT Slogan FROM Branches WHERE Id = 7";
        Assert.Equal("أهلاً", cmd.ExecuteScalar());
        File.Delete(file);
    }

    [Fact]
    public void A_bad_statement_rolls_the_whole_script_back()
    {
        using var t = new TestDb();
        var file = Script("""
            ALTER TABLE Branches ADD COLUMN Slogan TEXT;
            UPDATE Branches SET NoSuchColumn = 1;
            """);

        // The bad UPDATE comes after the Slogan column was added. The column is missing
        // afterwards, so the whole file runs in one transaction that is rolled back when any
        // statement fails.
        var error = Assert.Throws<InvalidOperationException>(() => SqliteScriptRunner.RunFile(t.ConnectionString, file));

        Assert.Contains("NoSuchColumn", error.Message);
        Assert.False(HasColumn(t, "Branches", "Slogan"));
        File.Delete(file);
    }

    [Fact]
    public async Task Shipped_update_script_adds_the_stock_card_tables_to_an_older_database()
    {
        using var t = new TestDb();
        using (var conn = new SqliteConnection(t.ConnectionString))
        {
            conn.Open();
            using var drop = conn.CreateCommand();
            // Dropping both tables makes the database look like one created before they existed.
            drop.CommandText = "DROP TABLE StockMovements; DROP TABLE ItemAddition;";
            drop.ExecuteNonQuery();
        }
        var script = Path.Combine(AppContext.BaseDirectory, "update.sql");

        // The second run still counts 2 executed with no skips. The shipped statements therefore
        // succeed on a database that already has the tables.
        Assert.Equal(2, SqliteScriptRunner.RunFile(t.ConnectionString, script).Executed);
        Assert.Equal(2, SqliteScriptRunner.RunFile(t.ConnectionString, script).Executed);
        using var db = t.Open();
        var extra = await SyteLix.Data.Helpers.ItemAdditionsStore.AddAsync(db, "بدون بصل", "1");
        Assert.True(extra > 0);
        Assert.True(HasColumn(t, "StockMovements", "BalanceAfter"));
    }
}
