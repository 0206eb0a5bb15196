/*
 * Creates a database for SQLite, MySQL, PostgreSQL or SQL Server and fills it from an embedded
 * table script for that engine. CreateDatabaseAsync validates the connection details and then
 * dispatches on the DbType string to one engine method. Each engine method checks whether the
 * target already holds tables, asks the caller through confirmRecreate before dropping anything,
 * creates the database if needed and then runs the script one statement at a time. Progress goes
 * to reportProgress as a message plus a percentage: setup steps use fixed values up to 35, and the
 * script run fills 35 to 100. Expected failures come back as a CreateDatabaseResult carrying a
 * localized message, while errors raised while the script runs propagate as exceptions.
 */
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using PelreZo.DatabaseTool.Helpers;
using PelreZo.DatabaseTool.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Service responsible for creating PelreZo databases and applying the schema script.
/// </summary>
internal sealed class DatabaseInitializationService
{
    /// <summary>
    /// Database names must be one or more ASCII letters, digits, underscores or hyphens. The CREATE
    /// and DROP statements below splice the name into backtick, double-quote or bracket
    /// identifiers, where it cannot be passed as a parameter, so none of those quote characters may
    /// appear in it. For example, "pelre_zo-1" passes, while "my db" and "x`y" fail.
    /// </summary>
    private static readonly Regex SafeDbNameRegex = new("^[a-zA-Z0-9_\\-]+$", RegexOptions.Compiled);

    /// <summary>
    /// Creates the database and applies the schema scripts asynchronously.
    /// </summary>
    /// <param name="connection">Connection details for the target database.</param>
    /// <param name="reportProgress">Callback including progress messages and completion percentage.</param>
    /// <param name="confirmRecreate">Callback asking the user whether to recreate existing database objects.</param>
    /// <returns>Result containing success state and user message.</returns>
    public async Task<CreateDatabaseResult> CreateDatabaseAsync(
        ConnectionInfo connection,
        Func<string, int, Task> reportProgress,
        Func<string, Task<bool>> confirmRecreate)
    {
        // Validation runs before any progress is reported, so bad input returns a failure without
        // any callback. For SQLite it also creates the target directory as a side effect.
        var validationError = Validate(connection);
        if (validationError != null)
            return CreateDatabaseResult.Failure(validationError);

        // Reported at 5 percent; the engine methods continue from 10.
        await reportProgress(LocalizationService.Tr("Progress.ValidatingConnectionDetails"), 5);

        // ParseDatabaseType only ever returns one of the four values handled here, so the fallback
        // arm is not taken for a parsed value.
        var databaseType = ParseDatabaseType(connection.DbType);
        return databaseType switch
        {
            DatabaseType.Sqlite => await CreateSqliteAsync(connection, reportProgress, confirmRecreate),
            DatabaseType.MySql => await CreateMySqlAsync(connection, reportProgress, confirmRecreate),
            DatabaseType.Postgres => await CreatePostgresAsync(connection, reportProgress, confirmRecreate),
            DatabaseType.SqlServer => await CreateSqlServerAsync(connection, reportProgress, confirmRecreate),
            _ => CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.UnsupportedDatabaseType"))
        };
    }

    /// <summary>
    /// Matches the exact, case-sensitive enum member names. Any other string, such as "sqlite" or
    /// "MSSQL", becomes Sqlite without an error.
    /// </summary>
    private static DatabaseType ParseDatabaseType(string dbType) =>
        dbType switch
        {
            nameof(DatabaseType.Sqlite) => DatabaseType.Sqlite,
            nameof(DatabaseType.MySql) => DatabaseType.MySql,
            nameof(DatabaseType.Postgres) => DatabaseType.Postgres,
            nameof(DatabaseType.SqlServer) => DatabaseType.SqlServer,
            _ => DatabaseType.Sqlite
        };

    private static string? Validate(ConnectionInfo connection)
    {
        if (string.IsNullOrWhiteSpace(connection.DbType))
            return LocalizationService.Tr("Errors.DatabaseTypeRequired");

        // SQLite needs only a writable file path; server, port, database name and credentials are
        // not checked on this branch.
        if (connection.IsSqlite)
        {
            if (string.IsNullOrWhiteSpace(connection.SqlitePath))
                return LocalizationService.Tr("Errors.SqliteDatabaseFilePathRequired");

            try
            {
                // A relative path is resolved against the process's current directory.
                var fullPath = Path.GetFullPath(connection.SqlitePath);
                var dir = Path.GetDirectoryName(fullPath);
                if (string.IsNullOrWhiteSpace(dir))
                    return LocalizationService.Tr("Errors.InvalidSqliteDatabasePath");

                // Creating the directory and then writing and deleting a uniquely named probe file
                // proves write access before any database work starts. Any IO or permission
                // exception from these steps becomes the localized error, with the exception
                // message passed in.
                Directory.CreateDirectory(dir);
                var testFile = Path.Combine(dir, $".ff_write_check_{Guid.NewGuid():N}");
                File.WriteAllText(testFile, "write-check");
                File.Delete(testFile);
            }
            catch (Exception ex)
            {
                return LocalizationService.Tr("Errors.SqlitePathNotWritable", ex.Message);
            }

            return null;
        }

        if (string.IsNullOrWhiteSpace(connection.Server))
            return LocalizationService.Tr("Errors.DatabaseServerRequired");

        // The port must be a valid TCP port from 1 through 65535; 0 and negative values are
        // rejected.
        if (connection.Port <= 0 || connection.Port > 65535)
            return LocalizationService.Tr("Errors.DatabasePortRequiredValid");

        if (string.IsNullOrWhiteSpace(connection.Database))
            return LocalizationService.Tr("Errors.DatabaseNameRequired");

        if (!SafeDbNameRegex.IsMatch(connection.Database))
            return LocalizationService.Tr("Errors.DatabaseNameCharacterRestriction");

        if (string.IsNullOrWhiteSpace(connection.Username))
            return LocalizationService.Tr("Errors.DatabaseUsernameRequired");

        // An empty or whitespace password is rejected, so accounts without a password cannot be
        // used with this service.
        if (string.IsNullOrWhiteSpace(connection.Password))
            return LocalizationService.Tr("Errors.DatabasePasswordRequired");

        return null;
    }

    /// <summary>
    /// Reuses an existing file that has no user tables. A file that has tables is deleted only
    /// after the user confirms, and then the connection below creates a fresh file and the SQLite
    /// script runs in it.
    /// </summary>
    private static async Task<CreateDatabaseResult> CreateSqliteAsync(
        ConnectionInfo connection,
        Func<string, int, Task> reportProgress,
        Func<string, Task<bool>> confirmRecreate)
    {
        var dbPath = Path.GetFullPath(connection.SqlitePath);

        await reportProgress(LocalizationService.Tr("Progress.CheckingSqliteDatabaseFile"), 10);

        if (File.Exists(dbPath))
        {
            var hasAnyTables = await SqliteHasAnyUserTables(dbPath);
            if (hasAnyTables)
            {
                var shouldRecreate = await confirmRecreate(
                    LocalizationService.Tr("Messages.SelectedSqliteContainsTablesRecreatePrompt"));
                if (!shouldRecreate)
                    return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.CreateDatabaseCancelled"));

                // The file is deleted only after the check connection is disposed and the pool has
                // let go of the file, so the new database is not written into the deleted one.
                SqliteConnection.ClearAllPools();
                File.Delete(dbPath);
                await reportProgress(LocalizationService.Tr("Progress.ExistingSqliteDatabaseRemoved"), 20);
            }
        }

        await reportProgress(LocalizationService.Tr("Progress.CreatingSqliteDatabaseFile"), 25);
        // The directory part is known to be present, because Validate already rejected any full
        // path whose directory came back empty.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        var databaseConnectionString = $"Data Source={dbPath};";

        await using var connectionDb = new SqliteConnection(databaseConnectionString);
        // Opening creates the file when it does not exist, because the connection string sets no
        // read-only or open-only mode.
        await connectionDb.OpenAsync();

        var script = GetTablesSqlScript(DatabaseType.Sqlite);
        if (string.IsNullOrWhiteSpace(script))
            return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.FailedToLoadSqlSchemaScriptForSqlite"));

        await ExecuteScriptWithProgress(
            connectionDb,
            (c, sql) => new SqliteCommand(sql, (SqliteConnection)c),
            script,
            reportProgress);

        await reportProgress(LocalizationService.Tr("Progress.SqliteDatabaseCreatedSuccessfully"), 100);
        return CreateDatabaseResult.Success(LocalizationService.Tr("Messages.SqliteDatabaseCreatedSuccessfully"));
    }

    private static async Task<CreateDatabaseResult> CreateMySqlAsync(
        ConnectionInfo connection,
        Func<string, int, Task> reportProgress,
        Func<string, Task<bool>> confirmRecreate)
    {
        // The admin connection targets the built-in "mysql" database because the target database
        // may not exist yet.
        var adminConnectionString = BuildMySqlConnectionString(connection, database: "mysql");
        await reportProgress(LocalizationService.Tr("Progress.ConnectingToMySqlServer"), 10);

        await using var adminConnection = new MySqlConnection(adminConnectionString);
        try
        {
            // Only a failure to open this admin connection is turned into a result. The later
            // OpenAsync calls let their exceptions propagate to the caller.
            await adminConnection.OpenAsync();
        }
        catch (Exception ex)
        {
            return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.UnableToConnectMySqlServer", ex.Message));
        }

        var exists = await DatabaseExistsMySql(adminConnection, connection.Database);
        var recreate = false;
        if (exists)
        {
            await reportProgress(LocalizationService.Tr("Progress.DatabaseExistsCheckingTables"), 20);
            var dbConnectionString = BuildMySqlConnectionString(connection, connection.Database);
            await using var dbConnection = new MySqlConnection(dbConnectionString);
            await dbConnection.OpenAsync();

            // Only base tables in the named schema are counted, so a database that holds nothing
            // but views counts as empty and is kept without a prompt.
            var tableCount = await CountMySqlTables(dbConnection, connection.Database);
            if (tableCount > 0)
            {
                var shouldRecreate = await confirmRecreate(
                    LocalizationService.Tr("Messages.DatabaseExistsContainsTablesRecreatePrompt"));
                if (!shouldRecreate)
                    return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.CreateDatabaseCancelled"));

                recreate = true;
            }
        }

        // There are three cases. A missing database is created. An existing database with tables
        // is dropped and created again after confirmation. An existing empty database is left as
        // it is, and the script runs into it.
        if (!exists || recreate)
        {
            await reportProgress(LocalizationService.Tr("Progress.CreatingDatabase"), 30);

            // Drop and create are sent as one command text on the admin connection. The character
            // set and collation are fixed at utf8 with utf8_unicode_ci.
            var createSql = recreate
                ? $"drop database `{connection.Database}`; create database `{connection.Database}` character set utf8 collate 'utf8_unicode_ci';"
                : $"create database `{connection.Database}` character set utf8 collate 'utf8_unicode_ci';";

            try
            {
                await using (var cmd = new MySqlCommand(createSql, adminConnection))
                    await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.ConnectedMySqlFailedCreateDatabase", ex.Message));
            }
        }

        await reportProgress(LocalizationService.Tr("Progress.ApplyingSchema"), 35);
        var tablesScript = GetTablesSqlScript(DatabaseType.MySql);
        if (string.IsNullOrWhiteSpace(tablesScript))
            return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.FailedToLoadSqlSchemaScriptForMySql"));

        // A new connection is opened with the target as its default database, so unqualified table
        // names in the script land there. The admin connection stays open until the method
        // returns.
        var dbConn = BuildMySqlConnectionString(connection, connection.Database);
        await using var finalConnection = new MySqlConnection(dbConn);
        await finalConnection.OpenAsync();

        await ExecuteScriptWithProgress(
            finalConnection,
            (c, sql) => new MySqlCommand(sql, (MySqlConnection)c),
            tablesScript,
            reportProgress);

        await reportProgress(LocalizationService.Tr("Progress.MySqlDatabaseCreatedSuccessfully"), 100);
        return CreateDatabaseResult.Success(LocalizationService.Tr("Messages.MySqlDatabaseCreatedSuccessfully"));
    }

    private static async Task<CreateDatabaseResult> CreatePostgresAsync(
        ConnectionInfo connection,
        Func<string, int, Task> reportProgress,
        Func<string, Task<bool>> confirmRecreate)
    {
        // Connects to the maintenance database "postgres" because the target may not exist yet,
        // and CREATE DATABASE and DROP DATABASE need a session outside the target.
        var adminConnectionString = BuildPostgresConnectionString(connection, "postgres");
        await reportProgress(LocalizationService.Tr("Progress.ConnectingToPostgreSqlServer"), 10);

        await using var adminConnection = new NpgsqlConnection(adminConnectionString);
        try
        {
            await adminConnection.OpenAsync();
        }
        catch (Exception ex)
        {
            return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.UnableToConnectPostgreSqlServer", ex.Message));
        }

        var exists = await DatabaseExistsPostgres(adminConnection, connection.Database);
        var recreate = false;
        if (exists)
        {
            await reportProgress(LocalizationService.Tr("Progress.DatabaseExistsCheckingTables"), 20);
            var dbConnectionString = BuildPostgresConnectionString(connection, connection.Database);
            await using var dbConnection = new NpgsqlConnection(dbConnectionString);
            await dbConnection.OpenAsync();

            // Only tables in the public schema are counted, so tables in other schemas do not
            // trigger the recreate prompt.
            var tableCount = await CountPostgresTables(dbConnection);
            if (tableCount > 0)
            {
                var shouldRecreate = await confirmRecreate(
                    LocalizationService.Tr("Messages.DatabaseExistsContainsTablesRecreatePrompt"));
                if (!shouldRecreate)
                    return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.CreateDatabaseCancelled"));

                recreate = true;
            }
        }

        if (!exists || recreate)
        {
            await reportProgress(LocalizationService.Tr("Progress.CreatingDatabase"), 30);
            // Postgres cannot drop a database from a session connected to it, so this runs on the
            // admin connection to the "postgres" database, after the pooled sessions are closed.
            if (recreate)
                NpgsqlConnection.ClearAllPools();
            // The name is double-quoted, so Postgres keeps its letter case, and the hyphens that
            // the name rule allows are accepted inside the identifier.
            var createSql = recreate
                ? $"drop database if exists \"{connection.Database}\"; create database \"{connection.Database}\";"
                : $"create database \"{connection.Database}\";";

            try
            {
                await using var cmd = new NpgsqlCommand(createSql, adminConnection);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.ConnectedPostgreSqlFailedCreateDatabase", ex.Message));
            }
        }

        await reportProgress(LocalizationService.Tr("Progress.ApplyingSchema"), 35);
        var tablesScript = GetTablesSqlScript(DatabaseType.Postgres);
        if (string.IsNullOrWhiteSpace(tablesScript))
            return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.FailedToLoadSqlSchemaScriptForPostgreSql"));

        var dbConn = BuildPostgresConnectionString(connection, connection.Database);
        await using var finalConnection = new NpgsqlConnection(dbConn);
        await finalConnection.OpenAsync();

        await ExecuteScriptWithProgress(
            finalConnection,
            (c, sql) => new NpgsqlCommand(sql, (NpgsqlConnection)c),
            tablesScript,
            reportProgress);

        await reportProgress(LocalizationService.Tr("Progress.PostgreSqlDatabaseCreatedSuccessfully"), 100);
        return CreateDatabaseResult.Success(LocalizationService.Tr("Messages.PostgreSqlDatabaseCreatedSuccessfully"));
    }

    private static async Task<CreateDatabaseResult> CreateSqlServerAsync(
        ConnectionInfo connection,
        Func<string, int, Task> reportProgress,
        Func<string, Task<bool>> confirmRecreate)
    {
        // Connects to "master" because the target may not exist yet, and a session cannot drop the
        // database it is using.
        var adminConnectionString = BuildSqlServerConnectionString(connection, "master");
        await reportProgress(LocalizationService.Tr("Progress.ConnectingToSqlServer"), 10);

        await using var adminConnection = new SqlConnection(adminConnectionString);
        try
        {
            await adminConnection.OpenAsync();
        }
        catch (Exception ex)
        {
            return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.UnableToConnectSqlServer", ex.Message));
        }

        var exists = await DatabaseExistsSqlServer(adminConnection, connection.Database);
        var recreate = false;
        if (exists)
        {
            await reportProgress(LocalizationService.Tr("Progress.DatabaseExistsCheckingTables"), 20);
            var dbConnectionString = BuildSqlServerConnectionString(connection, connection.Database);
            await using var dbConnection = new SqlConnection(dbConnectionString);
            await dbConnection.OpenAsync();

            // Counts base tables in every schema of the database, unlike the Postgres check, which
            // looks only at public.
            var tableCount = await CountSqlServerTables(dbConnection);
            if (tableCount > 0)
            {
                var shouldRecreate = await confirmRecreate(
                    LocalizationService.Tr("Messages.DatabaseExistsContainsTablesRecreatePrompt"));
                if (!shouldRecreate)
                    return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.CreateDatabaseCancelled"));

                recreate = true;
            }
        }

        if (!exists || recreate)
        {
            await reportProgress(LocalizationService.Tr("Progress.CreatingDatabase"), 30);
            // SET SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and disconnects other sessions,
            // including pooled connections left from the table check, so DROP DATABASE is not
            // blocked by users still connected. The UTF-8 enabled collation lets varchar columns
            // hold Unicode text.
            var createSql = recreate
                ? $"ALTER DATABASE [{connection.Database}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [{connection.Database}]; CREATE DATABASE [{connection.Database}] COLLATE Latin1_General_100_CI_AS_SC_UTF8;"
                : $"CREATE DATABASE [{connection.Database}] COLLATE Latin1_General_100_CI_AS_SC_UTF8;";

            try
            {
                await using var cmd = new SqlCommand(createSql, adminConnection);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.ConnectedSqlServerFailedCreateDatabase", ex.Message));
            }
        }

        await reportProgress(LocalizationService.Tr("Progress.ApplyingSchema"), 35);
        var tablesScript = GetTablesSqlScript(DatabaseType.SqlServer);
        if (string.IsNullOrWhiteSpace(tablesScript))
            return CreateDatabaseResult.Failure(LocalizationService.Tr("Errors.FailedToLoadSqlSchemaScriptForSqlServer"));

        var dbConn = BuildSqlServerConnectionString(connection, connection.Database);
        await using var finalConnection = new SqlConnection(dbConn);
        await finalConnection.OpenAsync();

        await ExecuteScriptWithProgress(
            finalConnection,
            (c, sql) => new SqlCommand(sql, (SqlConnection)c),
            tablesScript,
            reportProgress);

        await reportProgress(LocalizationService.Tr("Progress.SqlServerDatabaseCreatedSuccessfully"), 100);
        return CreateDatabaseResult.Success(LocalizationService.Tr("Messages.SqlServerDatabaseCreatedSuccessfully"));
    }

    /// <summary>
    /// Runs each statement from SplitSqlStatements as its own command, using the factory to build a
    /// command of the provider's type, and reports progress after each statement. There is no
    /// transaction, so if a statement throws, the statements before it stay applied and the
    /// exception leaves this method.
    /// </summary>
    private static async Task ExecuteScriptWithProgress(
        DbConnection connection,
        Func<DbConnection, string, DbCommand> commandFactory,
        string script,
        Func<string, int, Task> reportProgress)
    {
        var statements = SplitSqlStatements(script);
        // An empty statement list is treated as an error rather than as success. No caller catches
        // this exception, so it surfaces from CreateDatabaseAsync.
        if (statements.Count == 0)
            throw new InvalidOperationException(LocalizationService.Tr("Errors.NoSqlStatementsFoundInSchemaScript"));

        for (var i = 0; i < statements.Count; i++)
        {
            var stmt = statements[i].Trim();
            if (string.IsNullOrWhiteSpace(stmt))
                continue;

            await using var cmd = commandFactory(connection, stmt);
            await cmd.ExecuteNonQueryAsync();

            // Maps completed statements onto the range 35 to 100. With 4 statements: after the
            // first, 35 + round(16.25) = 51. After the second, round(32.5) gives 32 under
            // Math.Round's default round-to-even rule, so 67. After the third, 84. The last
            // statement always lands on exactly 100.
            var percent = 35 + (int)Math.Round((i + 1) * 65.0 / statements.Count);
            await reportProgress(LocalizationService.Tr("Progress.ApplyingSchemaStatement", i + 1, statements.Count), percent);
        }
    }

    /// <summary>
    /// ExecuteScalar yields null when no row matches, so a null or DBNull result means the schema
    /// does not exist.
    /// </summary>
    private static async Task<bool> DatabaseExistsMySql(MySqlConnection adminConnection, string dbName)
    {
        await using var cmd = new MySqlCommand(
            "select schema_name from information_schema.schemata where schema_name = @name limit 1",
            adminConnection);
        cmd.Parameters.AddWithValue("@name", dbName);
        var result = await cmd.ExecuteScalarAsync();
        return result != null && result != DBNull.Value;
    }

    private static async Task<int> CountMySqlTables(MySqlConnection dbConnection, string dbName)
    {
        await using var cmd = new MySqlCommand(
            "select count(*) from information_schema.tables where table_schema = @name and table_type = 'BASE TABLE'",
            dbConnection);
        cmd.Parameters.AddWithValue("@name", dbName);
        var result = await cmd.ExecuteScalarAsync();
        // count(*) comes back as a 64-bit integer, and Convert.ToInt32 narrows it to an int.
        return Convert.ToInt32(result);
    }

    private static async Task<bool> DatabaseExistsPostgres(NpgsqlConnection adminConnection, string dbName)
    {
        // The CASE form always returns one row holding 1 or 0, so no null check is needed.
        await using var cmd = new NpgsqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM pg_database WHERE datname = @name) THEN 1 ELSE 0 END",
            adminConnection);
        cmd.Parameters.AddWithValue("@name", dbName);
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result) == 1;
    }

    private static async Task<int> CountPostgresTables(NpgsqlConnection dbConnection)
    {
        await using var cmd = new NpgsqlCommand(
            "select count(*) from information_schema.tables where table_schema = 'public' and table_type = 'BASE TABLE'",
            dbConnection);
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result);
    }

    private static async Task<bool> DatabaseExistsSqlServer(SqlConnection adminConnection, string dbName)
    {
        await using var cmd = new SqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.databases WHERE name = @name) THEN 1 ELSE 0 END",
            adminConnection);
        cmd.Parameters.AddWithValue("@name", dbName);
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result) == 1;
    }

    private static async Task<int> CountSqlServerTables(SqlConnection dbConnection)
    {
        await using var cmd = new SqlCommand(
            "select count(*) from information_schema.tables where table_type = 'BASE TABLE'",
            dbConnection);
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result);
    }

    private static async Task<bool> SqliteHasAnyUserTables(string dbPath)
    {
        // Opening a missing path here would create a file, but this helper is only called after
        // File.Exists has returned true.
        var connectionString = $"Data Source={dbPath};";
        await using var con = new SqliteConnection(connectionString);
        await con.OpenAsync();

        await using var cmd = new SqliteCommand(
            "select count(*) from sqlite_master where type = 'table' and name not like 'sqlite_%'",
            con);
        var result = await cmd.ExecuteScalarAsync();
        var count = Convert.ToInt32(result);
        return count > 0;
    }

    private static string BuildMySqlConnectionString(ConnectionInfo connection, string database)
    {
        // AllowUserVariables lets script text use @variables without MySqlConnector reading them
        // as undeclared command parameters.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = connection.Server,
            Port = (uint)connection.Port,
            UserID = connection.Username,
            Password = connection.Password,
            Database = database,
            AllowUserVariables = true
        };

        return builder.ConnectionString;
    }

    private static string BuildPostgresConnectionString(ConnectionInfo connection, string database)
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = connection.Server,
            Port = connection.Port,
            Username = connection.Username,
            Password = connection.Password,
            Database = database
        };

        return builder.ConnectionString;
    }

    private static string BuildSqlServerConnectionString(ConnectionInfo connection, string database)
    {
        // SQL Server takes the port as a comma suffix on the data source, for example
        // "dbhost,1433". TrustServerCertificate makes the client accept the server's certificate
        // without chain validation.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = $"{connection.Server},{connection.Port}",
            InitialCatalog = database,
            UserID = connection.Username,
            Password = connection.Password,
            TrustServerCertificate = true
        };

        return builder.ConnectionString;
    }

    private static string GetTablesSqlScript(DatabaseType databaseType)
    {
        // The enum member name is the folder name in the embedded resource path, so MySql loads
        // "Scripts.MySql.Tables.sql".
        var fileName = databaseType switch
        {
            DatabaseType.Sqlite => DatabaseType.Sqlite.ToString(),
            DatabaseType.MySql => DatabaseType.MySql.ToString(),
            DatabaseType.Postgres => DatabaseType.Postgres.ToString(),
            DatabaseType.SqlServer => DatabaseType.SqlServer.ToString(),
            _ => throw new ArgumentOutOfRangeException(nameof(databaseType), databaseType, null)
        };

        // Every caller treats a null, empty or whitespace return as a failed load and returns a
        // failure result.
        return EmbeddedResourceReader.GetString($"Scripts.{fileName}.Tables.sql");
    }

    /// <summary>
    /// Splits a SQL script into individually executable statements.
    /// Respects single-quoted string literals (with '' escape) and PostgreSQL
    /// named dollar-quoted bodies ($name$...$name$), so function bodies
    /// containing semicolons, quotes, and comment markers are not broken apart.
    /// "-- ..." and "/* ... */" comments outside literals are kept with their statement.
    /// </summary>
    private static List<string> SplitSqlStatements(string script)
    {
        // Blank input returns an empty list, which ExecuteScriptWithProgress reports as an error.
        var statements = new List<string>();
        if (string.IsNullOrWhiteSpace(script))
            return statements;

        // sb collects the current statement. inSingleQuote and inDollarQuote tell whether a
        // semicolon seen now belongs to a literal or a body. dollarTag holds the opening tag that
        // must appear again to close a dollar-quoted body.
        var sb = new StringBuilder();
        var inSingleQuote = false;
        var inDollarQuote = false;
        string? dollarTag = null;

        for (var i = 0; i < script.Length; i++)
        {
            var ch = script[i];
            var next = i + 1 < script.Length ? script[i + 1] : (char?)null;

            // Inside a dollar-quoted body everything is copied verbatim, and the body ends only at
            // a '$' that starts the same full tag. With tag $fn$ and the text "x; $fn$", this
            // copies "x; ", then at the '$' appends the remaining "fn$" and moves i onto the tag's
            // last character.
            if (inDollarQuote)
            {
                sb.Append(ch);
                if (ch == '$' && script.Substring(i).StartsWith(dollarTag!))
                {
                    sb.Append(script.Substring(i + 1, dollarTag!.Length - 1));
                    i += dollarTag.Length - 1;
                    inDollarQuote = false;
                    dollarTag = null;
                }
                continue;
            }

            // An opening tag is '$', then a letter or underscore, then optional letters, digits or
            // underscores, then '$', as in $body$. A '$' that does not start such a tag falls
            // through and is copied as a plain character.
            if (ch == '$')
            {
                var remainder = script.Substring(i);
                var match = Regex.Match(remainder, @"^\$[a-zA-Z_][a-zA-Z0-9_]*\$");
                if (match.Success)
                {
                    dollarTag = match.Value;
                    inDollarQuote = true;
                    sb.Append(dollarTag);
                    // Moves i to the tag's last '$'; the loop increment then steps past it.
                    i += dollarTag.Length - 1;
                    continue;
                }
            }

            // Each quote flips the literal state, and this also covers the '' escape. In 'it''s'
            // the state flips in, out, in again and out at the final quote, so the semicolon rule
            // stays off for the whole literal.
            if (ch == '\'')
            {
                inSingleQuote = !inSingleQuote;
                sb.Append(ch);
                continue;
            }

            // A line comment is copied through to its end, so quotes, '$' or ';' inside it never
            // change state. The loop stops with i on the newline; the appended '\n' stands in for
            // it and the loop increment skips it. At the end of a script with no newline, a '\n'
            // is still appended.
            if (!inSingleQuote && ch == '-' && next == '-')
            {
                while (i < script.Length && script[i] != '\n')
                {
                    sb.Append(script[i]);
                    i++;
                }
                sb.Append('\n');
                continue;
            }

            if (!inSingleQuote && ch == '/' && next == '*')
            {
                sb.Append("/*");
                i += 2;
                while (i < script.Length - 1 && !(script[i] == '*' && script[i + 1] == '/'))
                {
                    sb.Append(script[i]);
                    i++;
                }
                sb.Append("*/");
                i++;
                continue;
            }

            // A semicolon outside any literal, body or comment ends a statement, and the semicolon
            // itself is not kept. Statements that are empty after trimming, such as the one
            // produced by ";;", are dropped.
            if (!inSingleQuote && ch == ';')
            {
                var sql = sb.ToString().Trim();
                if (sql.Length > 0)
                    statements.Add(sql);
                sb.Clear();
                continue;
            }

            sb.Append(ch);
        }

        // Text after the last semicolon still forms a statement, so a script whose final statement
        // has no semicolon loses nothing.
        if (sb.Length > 0)
        {
            var sql = sb.ToString().Trim();
            if (sql.Length > 0)
                statements.Add(sql);
        }

        return statements;
    }
}
