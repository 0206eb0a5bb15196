/*
 * Holds the two connections the copy page migrates between, both preset to MySql database PelreZo
 * on port 3306, plus a flag marking a copy in progress.
 */
using PelreZo.DatabaseTool.Models;

namespace PelreZo.DatabaseTool.Views
{
    public class CopyDataPageViewModel
    {
        public ConnectionInfo SourceConnection { get; } = new()
        {
            DbType = "MySql",
            Database = "PelreZo",
            Port = 3306
        };

        public ConnectionInfo DestinationConnection { get; } = new()
        {
            DbType = "MySql",
            Database = "PelreZo",
            Port = 3306
        };

        public bool IsBusy { get; set; }
    }
}
