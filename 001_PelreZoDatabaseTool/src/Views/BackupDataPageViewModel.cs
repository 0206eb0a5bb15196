namespace PelreZo.DatabaseTool.Views;

using System;
using System.Data.Common;
using System.IO;
using PelreZo.DatabaseTool.Models;
using PelreZo.DatabaseTool.Services;

/// <summary>
/// Defaults here target a MySQL source on its standard port 3306 and a dated SQLite file under
/// Documents.
/// </summary>
public class BackupDataPageViewModel
{
    /// <summary>
    /// Gets or sets a value indicating whether the component is busy.
    /// </summary>
    public bool IsBusy { get; set; }

    /// <summary>
    /// Gets the source connection info.
    /// </summary>
    public ConnectionInfo SourceConnection { get; } = new()
    {
        DbType = "MySql", Database = "PelreZo", Port = 3306
    };

    /// <summary>
    /// Gets or sets the path to the backup file.
    /// Default is a file export to the user's documents folder with the filename of "PelreZo-Backup-{yyMMdd}.sqlite"
    /// </summary>
    public string BackupPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        $"PelreZo-Backup-{DateTime.Now:yyMMdd}.sqlite"
    );
}
