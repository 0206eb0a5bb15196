/*
 * Code-behind for a page that runs a database backup when a button is clicked, using the view
 * model's source connection and backup path. Progress and the outcome are shown through modals on
 * the hosting main window, and the view model's IsBusy flag blocks overlapping runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PelreZo.DatabaseTool.Services;
using PelreZo.DatabaseTool.Views;
using System;
using System.Threading.Tasks;

namespace PelreZo.DatabaseTool.Views;

/// <summary>
/// Backup page view
/// </summary>
public partial class BackupDataPage : UserControl
{
    private readonly DatabaseBackupService _backupService = new();
    /// <summary>
    /// Initializes a new instance of the <see cref="BackupDataPage"/> class.
    /// </summary>
    public BackupDataPage()
    {
        InitializeComponent();
        LocalizationService.LocalizeTree(this);
        DataContext = new BackupDataPageViewModel();
    }

    private async void BackupData_Click(object? sender, RoutedEventArgs e)
    {
        // A click while a backup is running does nothing.
        if (DataContext is not BackupDataPageViewModel vm || vm.IsBusy)
            return;

        // All feedback goes through MainWindow modals, so the click is ignored if the page is
        // hosted elsewhere.
        if (TopLevel.GetTopLevel(this) is not MainWindow mainWindow)
            return;

        // An empty or whitespace path reports failure without calling the service.
        if (string.IsNullOrWhiteSpace(vm.BackupPath))
        {
            mainWindow.BeginProgressModal("Titles.Backup", "Messages.PreparingBackup");
            mainWindow.ShowResultModal("Titles.BackupFailed", "Errors.BackupPathRequired", false);
            return;
        }

        vm.IsBusy = true;
        mainWindow.BeginProgressModal("Titles.BackingUpDatabase", "Messages.PreparingBackup");
        try
        {
            var result = await _backupService.BackupAsync(vm.SourceConnection, vm.BackupPath, async (step, percent) =>
            {
                mainWindow.UpdateProgressModal(step, percent);
                // Yields after each update so other queued work can run before the backup
                // continues.
                await Task.Yield();
            });
            mainWindow.ShowResultModal(result.IsSuccess ? "Titles.BackupComplete" : "Titles.BackupFailed", result.Message, result.IsSuccess);
        }
        catch (Exception ex)
        {
            mainWindow.ShowResultModal("Titles.BackupFailed", ex.Message, false);
        }
        finally
        {
            // Cleared on success, failure or exception, so the button works again.
            vm.IsBusy = false;
        }
    }
}
