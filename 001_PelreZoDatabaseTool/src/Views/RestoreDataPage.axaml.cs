using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelreZo.DatabaseTool.Components;
using System.Threading.Tasks;
using PelreZo.DatabaseTool.Services;
using System;
using PelreZo.DatabaseTool.Models;

namespace PelreZo.DatabaseTool.Views;

/// <summary>
/// Restore data page where users choose a backup file and destination database, then run restore with a progress modal.
/// </summary>
public partial class RestoreDataPage : UserControl
{
    private readonly DatabaseRestoreService _restoreService = new();

    /// <summary>
    /// Initializes the restore data page and page-specific view model.
    /// </summary>
    public RestoreDataPage()
    {
        InitializeComponent();
        LocalizationService.LocalizeTree(this);
        DataContext = new RestoreDataPageViewModel();
    }

    /// <summary>
    /// Validates the selected backup file and destination connection details before enabling restore.
    /// </summary>
    /// <param name="vm">Restore page view model containing user inputs.</param>
    /// <returns>Null when valid, otherwise a localization key describing the validation error.</returns>
    private static string? ValidateRestoreInputs(RestoreDataPageViewModel vm)
    {
        // Checks run in order and only the first failure is reported.
        if (string.IsNullOrWhiteSpace(vm.RestorePath))
            return "Errors.RestoreFileRequired";

        if (File.Exists(vm.RestorePath) == false)
            return "Errors.RestoreFileNotFound";

        var destination = vm.DestinationConnection;

        if (string.IsNullOrWhiteSpace(destination.DbType))
            return "Errors.DestinationDbTypeRequired";

        // A Sqlite destination (matched case-insensitively) needs only a file path, so the server
        // checks below are skipped.
        if (string.Equals(destination.DbType, "Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(destination.SqlitePath))
                return "Errors.DestinationSqlitePathRequired";
            return null;
        }

        if (string.IsNullOrWhiteSpace(destination.Server))
            return "Errors.DestinationServerRequired";

        if (destination.Port <= 0)
            return "Errors.DestinationPortRequired";

        if (string.IsNullOrWhiteSpace(destination.Database))
            return "Errors.DestinationDatabaseNameRequired";

        if (string.IsNullOrWhiteSpace(destination.Username))
            return "Errors.DestinationUsernameRequired";

        if (string.IsNullOrWhiteSpace(destination.Password))
            return "Errors.DestinationPasswordRequired";

        return null;
    }

    /// <summary>
    /// Validates input then executes restore while updating modal progress and handling destination confirm/cancel.
    /// </summary>
    private async void RestoreData_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RestoreDataPageViewModel vm) return;
        // Blocks a second restore while one is still running, because the click handler is async
        // void and the button stays clickable.
        if (vm.IsBusy) return;
        // Modals are hosted by MainWindow, so in any other window the click does nothing.
        if (TopLevel.GetTopLevel(this) is not MainWindow mainWindow) return;

        var validationError = ValidateRestoreInputs(vm);
        if (validationError != null)
        {
            mainWindow.ShowMessageModal("Titles.RestoreValidation", validationError);
            return;
        }

        vm.IsBusy = true;
        mainWindow.BeginProgressModal("Titles.RestoringDatabase", "Messages.PreparingRestore");

        try
        {
            // The confirm callback passes on the user's Overwrite or Abort choice when the
            // destination already holds data.
            var result = await _restoreService.RestoreAsync(
                vm.RestorePath,
                vm.DestinationConnection,
                async (step, percent) =>
                {
                    mainWindow.UpdateProgressModal(step, percent);
                    // Yields so the UI thread can draw the progress update before the restore
                    // continues.
                    await Task.Yield();
                },
                message => mainWindow.ShowConfirmModalAsync(
                    "Titles.DestinationContainsData",
                    message,
                    "Actions.Overwrite",
                    "Actions.Abort")
            );

            mainWindow.ShowResultModal(
                result.IsSuccess ? "Titles.RestoreComplete" : "Titles.RestoreFailed",
                result.Message,
                result.IsSuccess
            );
        }
        catch (Exception ex)
        {
            // Reports the exception in the modal because an exception escaping an async void
            // handler cannot be caught by the caller.
            mainWindow.ShowResultModal("Titles.RestoreFailed", ex.Message, false);
        }
        finally
        {
            // Runs on success, failure and exception alike; without it the page would stay busy
            // and ignore later clicks.
            vm.IsBusy = false;
        }
    }
}
