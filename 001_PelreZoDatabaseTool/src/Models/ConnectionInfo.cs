using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelreZo.DatabaseTool.Models;

/// <summary>
/// Connection details of one database, as the connection card edits them
/// </summary>
public class ConnectionInfo : INotifyPropertyChanged
{
    private string _dbType = string.Empty;
    private string _sqlitePath = string.Empty;
    private string _server = string.Empty;
    private int _port;
    private string _database = string.Empty;
    private string _username = string.Empty;
    private string _password = string.Empty;

    /// <summary>
    /// Gets or sets the database type name: "Sqlite", "MySql", "Postgres" or "SqlServer"
    /// </summary>
    public string DbType
    {
        get => _dbType;
        set
        {
            if (!SetField(ref _dbType, value))
                return;
            // The card shows the fields of the selected type, so the type flags change with it.
            OnPropertyChanged(nameof(IsSqlite));
            OnPropertyChanged(nameof(IsMySql));
            OnPropertyChanged(nameof(IsPostgres));
        }
    }

    public string SqlitePath { get => _sqlitePath; set => SetField(ref _sqlitePath, value); }

    public string Server { get => _server; set => SetField(ref _server, value); }

    public int Port { get => _port; set => SetField(ref _port, value); }

    public string Database { get => _database; set => SetField(ref _database, value); }

    public string Username { get => _username; set => SetField(ref _username, value); }

    public string Password { get => _password; set => SetField(ref _password, value); }

    public bool IsSqlite => DbType == "Sqlite";

    public bool IsMySql => DbType == "MySql";

    public bool IsPostgres => DbType == "Postgres";

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
