using Avalonia;
using Avalonia.Headless;
using PelreZo.DatabaseTool;
using PelreZo.DatabaseTool.Models;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(PelreZo.Tests.TestSetup))]
// The packet-limit test changes a server-wide setting, and the headless UI runs on one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelreZo.Tests;

/// <summary>
/// The test application as the program builds it, on the headless platform, and the test
/// databases' connection settings (PELREZO_DB_HOST, PELREZO_DB_USER, PELREZO_DB_PASSWORD).
/// </summary>
public static class TestSetup
{
    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static ConnectionInfo MySql(string database) => Server("MySql", 3306, database);

    public static ConnectionInfo Postgres(string database) => Server("Postgres", 5432, database);

    public static ConnectionInfo Sqlite(string path) => new() { DbType = "Sqlite", SqlitePath = path };

    public static string TempFile(string name)
    {
        var dir = Path.Combine(Path.GetTempPath(), "pelrezo-tests");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.Delete(path);
        return path;
    }

    private static ConnectionInfo Server(string type, int port, string database) => new()
    {
        DbType = type,
        Server = Environment.GetEnvironmentVariable("PELREZO_DB_HOST") ?? "127.0.0.1",
        Port = port,
        Database = database,
        Username = Environment.GetEnvironmentVariable("PELREZO_DB_USER") ?? "pelrezo",
        Password = Environment.GetEnvironmentVariable("PELREZO_DB_PASSWORD") ?? "pelrezo-test"
    };
}
