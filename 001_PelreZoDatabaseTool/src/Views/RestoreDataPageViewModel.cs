using PelreZo.DatabaseTool.Models;

namespace PelreZo.DatabaseTool.Views;

public class RestoreDataPageViewModel
{
    public bool IsBusy { get; set; }
    /// <summary>
    /// The destination defaults to MySql on port 3306 with database "PelreZo" until the user
    /// changes these values.
    /// </summary>
    public ConnectionInfo DestinationConnection { get; } = new() { DbType = "MySql", Database = "PelreZo", Port = 3306 };
    public string RestorePath { get; set; } = string.Empty;
}
