using Avalonia.Controls;
using Avalonia.Interactivity;
using PelreZo.DatabaseTool.Services;
using System.Threading.Tasks;

namespace PelreZo.DatabaseTool.Views;

/// <summary>
/// Create database page - lets the user enter the destination connection details and create the database
/// </summary>
public partial class CreateDatabasePage : UserControl
{
    /// <summary>
    /// Service used to check for and create the database in the background
    /// </summary>
    private readonly DatabaseInitializationService _databaseInitializationService = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="CreateDatabasePage"/> class.
    /// </summary>
    public CreateDatabasePage()
    {
        InitializeComponent();
        LocalizationService.LocalizeTree(this);
        DataContext = new CreateDatabasePageViewModel();
    }

    /// <summary>
    /// Handles the create database button click event
    /// </summary>
    /// <param name="sender">The event sender</param>
    /// <param name="e">The event arguments</param>
    private async void CreateDatabase_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CreateDatabasePageViewModel vm)
            return;
        // The button is disabled through CanCreate, but this check also stops a second run while
        // one is awaiting. Nothing is awaited between here and setting IsBusy, so no other click
        // can slip in.
        if (vm.IsBusy)
            return;

        // The progress, confirm and result modals are all hosted by MainWindow; under any other
        // top level the click does nothing.
        if(TopLevel.GetTopLevel(this) is not MainWindow mainWindow)
            return;

        mainWindow.BeginProgressModal("Titles.CreatingDatabase", "Messages.PreparingDatabaseSetup");
        vm.IsBusy = true;
        try
        {
            var result = await _databaseInitializationService.CreateDatabaseAsync(
                vm.ConnectionInfo,
                async (step, percent) =>
                {
                    mainWindow.UpdateProgressModal(step, percent);
                    // yield so Avalonia actually paints this update before we go off and do more
                    // blocking work on the next update call
                    await Task.Yield();
                },
                message => AskForRecreateModalAsync(mainWindow, message));

            // A failure can come back as an unsuccessful result or as an exception, and both show
            // the same failure title.
            if (result.IsSuccess)
                mainWindow.ShowResultModal("Titles.Success", result.Message, true);
            else
                mainWindow.ShowResultModal("Titles.CreateDatabaseFailed", result.Message, false);
        }
        catch (System.Exception ex)
        {
            mainWindow.ShowResultModal("Titles.CreateDatabaseFailed", ex.Message, false);
        }
        finally
        {
            // Runs after success, failure and exception alike, so the button is always enabled
            // again.
            vm.IsBusy = false;
        }
    }

    /// <summary>
    /// Asks the user whether an existing database should be recreated
    /// </summary>
    /// <param name="mainWindow">The main window hosting the modal</param>
    /// <param name="message">The message to show</param>
    /// <returns>True when the user chooses to recreate the existing database</returns>
    private Task<bool> AskForRecreateModalAsync(MainWindow mainWindow, string message)
        => mainWindow.ShowConfirmModalAsync("Titles.DatabaseExists", message, "Actions.Recreate", "Actions.Cancel");
}
