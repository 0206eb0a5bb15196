/*
 * Gives every engine the same schema and data and reads it back as text that can be compared.
 * CreateEmptyAsync drops the database and lets the initialization service create it, and
 * CreateFilledAsync adds a fixed set of rows. InsertAsync maps positional values to the first
 * columns listed in Columns. ReadAllAsync selects those same columns from each table and turns
 * each row into one line through Normalize, so two databases match when their line lists are
 * equal.
 */
using System.Globalization;
using PelreZo.DatabaseTool.Models;
using PelreZo.DatabaseTool.Services;

namespace PelreZo.Tests;

/// <summary>
/// Creates a test database with the application schema, fills it, and reads it back for comparison.
/// </summary>
internal static class Seed
{
    /// <summary>
    /// This column order drives both the inserts and the reads. A column left out here is neither
    /// filled nor compared.
    /// </summary>
    public static readonly Dictionary<string, string[]> Columns = new()
    {
        ["DbObject"] = ["Uid", "Name", "Type", "DateCreated", "DateModified", "Data"],
        ["RevisionedObject"] = ["Uid", "RevisionUid", "RevisionName", "RevisionType", "RevisionDate", "RevisionData"],
        ["LibraryFile"] = ["Uid", "Name", "Status", "OriginalSize", "IsDirectory", "DateCreated", "OriginalMetadata", "FinalMetadata", "ExecutedNodes", "CustomVariables", "Additional", "Tags"],
        ["AuditLog"] = ["Uid", "OperatorName", "LogDate", "Action", "Parameters", "Changes"]
    };

    /// <summary>
    /// Drops and creates the database through the service.
    /// </summary>
    public static async Task CreateEmptyAsync(ConnectionInfo info)
    {
        await Db.DropAsync(info);
        // Any prompt from the service is answered yes.
        var created = await new DatabaseInitializationService().CreateDatabaseAsync(info, (_, _) => Task.CompletedTask, _ => Task.FromResult(true));
        Assert.True(created.IsSuccess, created.Message);
    }

    /// <summary>
    /// Creates the database empty, then inserts rows; marker tells the data sets apart.
    /// </summary>
    public static async Task CreateFilledAsync(ConnectionInfo info, string marker = "src")
    {
        await CreateEmptyAsync(info);

        var date = new DateTime(2024, 2, 29, 13, 45, 10);
        // The values include non-ASCII text, tabs, quotes, semicolons, newlines, a backslash-N
        // sequence and a size above the 32-bit range (5,000,000,000), to exercise escaping and
        // types on each copy path.
        await InsertAsync(info, "DbObject", marker + "-o1", "Größe ünïcode", "Settings", date, date.AddDays(1), "{\"a\": \"tab\\there; 'quote'\"}");
        await InsertAsync(info, "DbObject", marker + "-o2", "Second", "Flow", date.AddHours(2), date.AddHours(3), "line1\nline2 \\N");
        await InsertAsync(info, "RevisionedObject", marker + "-r1", "rev-uid", "Rev", "Library", date, "{}");
        await InsertAsync(info, "LibraryFile", marker + "-f1", "/media/film.mkv", 2, 5_000_000_000L, true, date, "{\"meta\":1}", null, "[]", null, "x", null);
        await InsertAsync(info, "LibraryFile", marker + "-f2", "/media/dir", 0, 0L, false, date.AddMinutes(5), null, null, null, null, null, "tag");
        await InsertAsync(info, "AuditLog", marker + "-a1", "admin", date, 3, "{\"p\":1}", null);
    }

    public static async Task InsertAsync(ConnectionInfo info, string table, params object?[] values)
    {
        // Values fill columns from the left. Example: five values for AuditLog fill Uid through
        // Parameters and leave Changes out of the INSERT.
        var columns = Columns[table].Take(values.Length).ToArray();
        await using var connection = await Db.OpenAsync(info);
        await Db.ExecAsync(connection,
            $"INSERT INTO {Db.Quote(info, table)} ({string.Join(",", columns.Select(c => Db.Quote(info, c)))}) VALUES ({string.Join(",", columns.Select((_, i) => "@p" + i))})",
            values);
    }

    /// <summary>
    /// Every row of every table, ordered by Uid, with values in one form for all engines.
    /// </summary>
    public static async Task<List<string>> ReadAllAsync(ConnectionInfo info)
    {
        await using var connection = await Db.OpenAsync(info);
        var result = new List<string>();
        // Tables are read in the dictionary's insertion order and rows are sorted by Uid, so the
        // line order does not depend on the engine.
        foreach (var (table, columns) in Columns)
        {
            var rows = await Db.QueryAsync(connection,
                $"SELECT {string.Join(",", columns.Select(c => Db.Quote(info, c)))} FROM {Db.Quote(info, table)} ORDER BY {Db.Quote(info, "Uid")}");
            result.AddRange(rows.Select(r => table + ": " + string.Join(" | ", r.Select(Normalize))));
        }
        return result;
    }

    /// <summary>
    /// Booleans become 1 or 0 so they match an integer 1 or 0 stored by another engine. DateTime
    /// values and text in the exact seconds format both end in the same seconds form. Other numbers
    /// are written in invariant culture.
    /// </summary>
    private static string Normalize(object? value) => value switch
    {
        null => "NULL",
        bool b => b ? "1" : "0",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        string s when DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()!
    };
}
