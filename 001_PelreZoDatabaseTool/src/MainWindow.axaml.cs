namespace PelreZo.DatabaseTool;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using PelreZo.GuiComponents.Models;
using PelreZo.DatabaseTool.Services;
using PelreZo.DatabaseTool.Views;

/// <summary>
/// The main window
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The route last navigated to through either sidebar.
    /// </summary>
    private string _currentRoute = null!;

    /// <summary>
    /// The log entries of the currently running modal operation
    /// </summary>
    private readonly ObservableCollection<string> _modalLogLines = new();

    /// <summary>
    /// The title of the currently running (or completed) modal operation
    /// </summary>
    private string _activeProgressTitle = "Modal.WorkingTitle";

    /// <summary>
    /// The current message of the currently running modal operation
    /// </summary>
    private string _activeProgressMessage = "Modal.PleaseWait";

    /// <summary>
    /// Completion source used to await user confirm/cancel from the confirm modal
    /// </summary>
    private TaskCompletionSource<bool>? _modalConfirmTcs;

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // The list is bound to the collection, so every Add and RemoveAt shows up immediately.
        ModalLogList.ItemsSource = _modalLogLines;

        using (var iconStream = AssetLoader.Open(new Uri("avares://PelreZo.DatabaseTool/Resources/icon-256.png")))
        {
            Icon = new WindowIcon(iconStream);
        }

        // Both sidebars share this one collection of items.
        var navItems = new ObservableCollection<NavItem>
        {
            new("create", LocalizationService.Tr("Nav.Create"), "fa-solid fa-database", "#ffffff", "", false),
            new("copy", LocalizationService.Tr("Nav.Copy"), "fa-solid fa-arrow-right-arrow-left", "#ffffff", "", false),
            new("backup", LocalizationService.Tr("Nav.Backup"), "fa-solid fa-floppy-disk", "#ffffff", "", false),
            new("restore", LocalizationService.Tr("Nav.Restore"), "fa-solid fa-folder-open", "#ffffff", "", false),
        };

        if (Sidebar is not null)
        {
            Sidebar.MenuItems = navItems;
            // This matches the page that is loaded below, so the highlighted item agrees with the
            // content shown.
            _currentRoute = "create";
            Sidebar.CurrentRoute = _currentRoute;
            Sidebar.NavigateCommand = new RelayCommand<string>(route =>
            {
                _currentRoute = route;
                MainContent.Content = CreatePage(route);
                Sidebar.CurrentRoute = route;
                if (OverlaySidebar is not null) OverlaySidebar.CurrentRoute = route;
                // The title key is "Nav." plus the route with its first letter upper-cased, so
                // "copy" becomes "Nav.Copy"; the route must be non-empty.
                Shell?.SetTitle(LocalizationService.Tr("Nav." + char.ToUpper(route[0]) + route[1..]));
            });
        }

        if (OverlaySidebar is not null)
        {
            OverlaySidebar.IsOverlay = true;
            OverlaySidebar.ShowStatus = false;
            OverlaySidebar.MenuItems = navItems;
            OverlaySidebar.NavigateCommand = new RelayCommand<string>(route =>
            {
                _currentRoute = route;
                MainContent.Content = CreatePage(route);
                if (Sidebar is not null) Sidebar.CurrentRoute = route;
                OverlaySidebar.CurrentRoute = route;
                // The title key is built the same way as in the main sidebar handler.
                Shell?.SetTitle(LocalizationService.Tr("Nav." + char.ToUpper(route[0]) + route[1..]));
                // The overlay menu is closed once a page is chosen.
                Shell?.SetMenuOpen(false);
            });
        }

        // The create page is shown at start even when no sidebar is present.
        MainContent.Content = CreatePage("create");
        Shell?.SetTitle(LocalizationService.Tr("Nav.Create"));

        // Localize any remaining static UI strings in the view tree.
        LocalizationService.LocalizeTree(this);
    }

    /// <summary>
    /// Opens the global modal showing a working state with a progress bar and a live log area
    /// </summary>
    public void BeginProgressModal(string title, string message)
    {
        // Lines from the previous operation are cleared so the log shows only the current run.
        _modalLogLines.Clear();
        _activeProgressTitle = LocalizationService.Tr(title);
        _activeProgressMessage = LocalizationService.Tr(message);
        ModalTitleText.Text = _activeProgressTitle;
        ModalMessageText.Text = _activeProgressMessage;
        ModalProgressStepText.Text = LocalizationService.Tr("Modal.Starting");
        ModalProgressBar.Value = 0;
        ModalProgressPercentText.Text = "0%";
        ModalCard.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#705A69"));
        ModalProgressSection.IsVisible = true;
        ModalConfirmActions.IsVisible = false;
        ModalResultActions.IsVisible = false;
        SetModalVisible(true);
    }

    /// <summary>
    /// Updates the currently running modal with a new status and percentage
    /// </summary>
    public void UpdateProgressModal(string step, int percent)
    {
        // Title and message are rewritten on every update because the confirm view replaces both
        // texts while it is shown.
        ModalTitleText.Text = _activeProgressTitle;
        ModalMessageText.Text = _activeProgressMessage;
        ModalProgressStepText.Text = LocalizationService.Tr(step);
        ModalProgressBar.Value = percent;
        ModalProgressPercentText.Text = $"{percent}%";
        _modalLogLines.Add($"[{DateTime.Now:HH:mm:ss}] {LocalizationService.Tr(step)}");
        // The log keeps at most 220 entries; each add past that drops the oldest line, so the
        // count never grows beyond 220.
        if (_modalLogLines.Count > 220)
            _modalLogLines.RemoveAt(0);
        ScrollModalLogToBottom();
    }

    /// <summary>
    /// Asks the user for confirmation inside the global modal; returns true if they confirm
    /// </summary>
    public Task<bool> ShowConfirmModalAsync(string title, string message, string primaryText = "Recreate", string cancelText = "Cancel")
    {
        // Each call creates a fresh completion source, and the buttons resolve only the most
        // recent one.
        _modalConfirmTcs = new TaskCompletionSource<bool>();
        ModalTitleText.Text = LocalizationService.Tr(title);
        ModalMessageText.Text = LocalizationService.Tr(message);
        ModalConfirmPrimaryButton.Content = LocalizationService.Tr(primaryText);
        ModalConfirmCancelButton.Content = LocalizationService.Tr(cancelText);
        ModalCard.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#705A69"));
        ModalProgressSection.IsVisible = false;
        ModalConfirmActions.IsVisible = true;
        ModalResultActions.IsVisible = false;
        SetModalVisible(true);
        return _modalConfirmTcs.Task;
    }

    /// <summary>
    /// Switches the global modal back from the confirm view into its progress view
    /// </summary>
    public void ResumeProgressModal()
    {
        ModalTitleText.Text = _activeProgressTitle;
        ModalMessageText.Text = _activeProgressMessage;
        ModalCard.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#705A69"));
        ModalProgressSection.IsVisible = true;
        ModalConfirmActions.IsVisible = false;
        ModalResultActions.IsVisible = false;
        SetModalVisible(true);
    }

    /// <summary>
    /// Switches the modal to its final result state with an OK button
    /// </summary>
    public void ShowResultModal(string title, string message, bool success)
    {
        ModalTitleText.Text = LocalizationService.Tr(title);
        ModalMessageText.Text = LocalizationService.Tr(message);
        ModalCard.BorderBrush = success
            ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#8A6E80"))
            : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#C07A7A"));
        // The progress section stays visible so the log can still be read after completion;
        // ShowMessageModal hides it instead.
        ModalProgressSection.IsVisible = true;
        if (success)
        {
            ModalProgressStepText.Text = LocalizationService.Tr("Modal.Completed");
            // The outcome is appended to the log with the same 220-entry limit as progress steps.
            _modalLogLines.Add($"[{DateTime.Now:HH:mm:ss}] {LocalizationService.Tr("Modal.SuccessTag")}: {LocalizationService.Tr(message)}");
            if (_modalLogLines.Count > 220) _modalLogLines.RemoveAt(0);
        }
        else
        {
            ModalProgressStepText.Text = LocalizationService.Tr("Modal.Failed");
            _modalLogLines.Add($"[{DateTime.Now:HH:mm:ss}] {LocalizationService.Tr("Modal.ErrorTag")}: {LocalizationService.Tr(message)}");
            if (_modalLogLines.Count > 220) _modalLogLines.RemoveAt(0);
        }
        ScrollModalLogToBottom();
        ModalConfirmActions.IsVisible = false;
        ModalResultActions.IsVisible = true;
        SetModalVisible(true);
    }

    /// <summary>
    /// Shows an informational/error message modal with only an OK button
    /// </summary>
    public void ShowMessageModal(string title, string message)
    {
        ModalTitleText.Text = LocalizationService.Tr(title);
        ModalMessageText.Text = LocalizationService.Tr(message);
        ModalCard.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#705A69"));
        // Plain messages show no progress bar or log, only the OK button.
        ModalProgressSection.IsVisible = false;
        ModalConfirmActions.IsVisible = false;
        ModalResultActions.IsVisible = true;
        SetModalVisible(true);
    }

    /// <summary>
    /// Hides the modal
    /// </summary>
    public void HideModal() => SetModalVisible(false);

    /// <summary>
    /// Shows or hides the overlay together with the background blur.
    /// </summary>
    private void SetModalVisible(bool visible)
    {
        AppModalOverlay.IsVisible = visible;
        // The shell behind the overlay is blurred while the modal is open, and the effect is
        // removed again on hide.
        Shell.Effect = visible ? new Avalonia.Media.BlurEffect { Radius = 8 } : null;
    }

    /// <summary>
    /// Handles the confirm button click of the modal's confirm view
    /// </summary>
    private void ModalConfirmRecreate_Click(object? sender, RoutedEventArgs e)
    {
        // The progress view is restored before the task completes, because an awaiting
        // continuation may run inline inside TrySetResult and should already see the progress
        // view.
        ResumeProgressModal();
        // TrySetResult ignores a second click once the task has completed.
        _modalConfirmTcs?.TrySetResult(true);
    }

    /// <summary>
    /// Handles the cancel button click of the modal's confirm view
    /// </summary>
    private void ModalConfirmCancel_Click(object? sender, RoutedEventArgs e)
    {
        ResumeProgressModal();
        _modalConfirmTcs?.TrySetResult(false);
    }

    /// <summary>
    /// Handles the OK button click and closes the global modal
    /// </summary>
    private void ModalOk_Click(object? sender, RoutedEventArgs e) => HideModal();

    /// <summary>
    /// Scrolls the modal log list to the last item
    /// </summary>
    private void ScrollModalLogToBottom()
    {
        if (_modalLogLines.Count == 0)
            return;

        // The item is captured now, so the deferred scroll targets the line that was last when
        // this call ran.
        var lastItem = _modalLogLines[^1];

        // Posted so the scroll happens after the ListBox has picked up the newly added item.
        Dispatcher.UIThread.Post(() =>
        {
            ModalLogList.ScrollIntoView(lastItem);
        });
    }

    /// <summary>
    /// Creates the page for a given route
    /// </summary>
    /// <param name="route">The route to create the page for</param>
    /// <returns>The page for the given route</returns>
    private UserControl CreatePage(string route)
    {
        // Any unknown route falls back to the create page.
        return route switch
        {
            "create" => new CreateDatabasePage(),
            "copy" => new CopyDataPage(),
            "backup" => new BackupDataPage(),
            "restore" => new RestoreDataPage(),
            _ => new CreateDatabasePage()
        };
    }

    /// <summary>
    /// A simple command that invokes an action with a typed parameter
    /// </summary>
    private class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public event EventHandler? CanExecuteChanged;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            // A parameter already of type T is passed through unchanged.
            if (parameter is T value)
            {
                _execute(value);
                return;
            }

            // A missing or mistyped parameter runs the action with default(T) only when T is a
            // value type; for reference types such as string it is ignored.
            if (default(T) is not null)
                _execute(default!);
        }
    }
}
