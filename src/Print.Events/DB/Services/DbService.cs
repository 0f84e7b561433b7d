/*
 * Stores page totals per printer in an SQLite file under the user's application-data folder. The
 * constructor creates that folder and builds the connection string once. Every query then goes
 * through OpenAsync, which opens a new connection and creates the PrinterInfo table if it is
 * missing, so callers need no setup step. AddPageAsync inserts or increments a row keyed by the
 * printer's generated Id, and GetByIdAsync reads that row back.
 */
using Microsoft.Data.Sqlite;
using Print.Events.DB.Entities;
using Print.Events.Printer.Models;

namespace Print.Events.DB.Services;

/// <summary>
/// Page counts per printer in an SQLite file under ApplicationData/Print.Events; the table is
/// created when missing.
/// </summary>
public class DbService : IDbService
{
    /// <summary>
    /// Set only in the constructor and shared by every connection that OpenAsync opens.
    /// </summary>
    private readonly string _connectionString;

    public DbService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Print.Events");
        Directory.CreateDirectory(folder);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "print.events.db") }.ToString();
    }

    public async Task<PrinterInfo?> GetByIdAsync(string generatedId)
    {
        using var connection = await OpenAsync();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT GeneratedId, Name, PagesCount FROM PrinterInfo WHERE GeneratedId = $id";
        command.Parameters.AddWithValue("$id", generatedId);
        using var reader = await command.ExecuteReaderAsync();
        // No matching row gives null rather than a PrinterInfo with zero pages.
        if (!await reader.ReadAsync()) return null;
        return new PrinterInfo { GeneratedId = reader.GetString(0), Name = reader.GetString(1), PagesCount = reader.GetInt32(2) };
    }

    /// <summary>
    /// Adds settings.NumberOfCopies pages to the row of settings.Id, creating the row with the
    /// printer's name.
    /// </summary>
    public async Task AddPageAsync(PrinterSettings settings)
    {
        using var connection = await OpenAsync();
        using var command = connection.CreateCommand();
        // An upsert keyed on GeneratedId, the table's primary key. A new Id inserts the name with
        // $pages. An existing Id only adds to PagesCount and keeps the stored Name, e.g. 3 stored
        // pages plus 2 copies gives 5.
        command.CommandText = "INSERT INTO PrinterInfo (GeneratedId, Name, PagesCount) VALUES ($id, $name, $pages) " +
                              "ON CONFLICT(GeneratedId) DO UPDATE SET PagesCount = PagesCount + $pages";
        // The Id is stored as its string form, which is the same text GetByIdAsync is given as its
        // key.
        command.Parameters.AddWithValue("$id", settings.Id.ToString());
        command.Parameters.AddWithValue("$name", settings.Name);
        command.Parameters.AddWithValue("$pages", settings.NumberOfCopies);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns an open connection that the caller owns and disposes. The CREATE TABLE IF NOT EXISTS
    /// step runs on each open, so the table exists before any query.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE IF NOT EXISTS PrinterInfo (GeneratedId TEXT PRIMARY KEY, " +
                              "Name TEXT NOT NULL, PagesCount INTEGER NOT NULL DEFAULT 0)";
        await command.ExecuteNonQueryAsync();
        return connection;
    }
}
