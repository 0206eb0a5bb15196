/*
 * Copies one database to another from an Avalonia page and keeps the source and destination
 * connection cards' headers at equal height. While the page is in the visual tree, size changes of
 * either card or the page each post an alignment pass; detaching removes those handlers. The copy
 * button reads both connections from the view model and runs the migration service behind the main
 * window's progress modal. Progress updates and an overwrite confirmation flow back through
 * callbacks, and the outcome is shown in a result modal.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Threading.Tasks;
using PelreZo.DatabaseTool.Services;

namespace PelreZo.DatabaseTool.Views
{
    public partial class CopyDataPage : UserControl
    {
        private readonly DatabaseMigrationService _databaseMigrationService = new DatabaseMigrationService();
        /// <summary>
        /// True only while an alignment pass runs, so a nested call returns at once instead of
        /// resizing headers again mid-pass.
        /// </summary>
        private bool _aligningHeaders;

        public CopyDataPage()
        {
            InitializeComponent();
            LocalizationService.LocalizeTree(this);
            DataContext = new CopyDataPageViewModel();
            AttachedToVisualTree += OnAttachedToVisualTree;
            DetachedFromVisualTree += OnDetachedFromVisualTree;
        }

        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            SourceCard.SizeChanged += OnConnectionCardSizeChanged;
            DestinationCard.SizeChanged += OnConnectionCardSizeChanged;
            SizeChanged += OnPageSizeChanged;
            QueueHeaderAlignment();
        }

        private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            SourceCard.SizeChanged -= OnConnectionCardSizeChanged;
            DestinationCard.SizeChanged -= OnConnectionCardSizeChanged;
            SizeChanged -= OnPageSizeChanged;
        }

        private void OnConnectionCardSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            QueueHeaderAlignment();
        }

        private void OnPageSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            QueueHeaderAlignment();
        }

        private void QueueHeaderAlignment()
        {
            // Loaded priority defers the pass until after layout, so header heights reflect the
            // new size; each size change queues its own pass.
            Dispatcher.UIThread.Post(AlignConnectionCardHeaders, DispatcherPriority.Loaded);
        }

        private void AlignConnectionCardHeaders()
        {
            if (_aligningHeaders)
                return;

            _aligningHeaders = true;
            try
            {
                // Clearing both minimums first lets each header report its natural height;
                // otherwise a previous larger minimum would stop headers from ever shrinking.
                // Example: natural heights 40 and 60 give both a minimum of 60.
                SourceCard.SetHeaderMinHeight(0);
                DestinationCard.SetHeaderMinHeight(0);

                var maxHeaderHeight = System.Math.Max(SourceCard.HeaderActualHeight, DestinationCard.HeaderActualHeight);
                // A zero maximum means neither header has been measured yet, so both stay
                // unconstrained.
                if (maxHeaderHeight <= 0)
                    return;

                SourceCard.SetHeaderMinHeight(maxHeaderHeight);
                DestinationCard.SetHeaderMinHeight(maxHeaderHeight);
            }
            finally
            {
                _aligningHeaders = false;
            }
        }

        private async void CopyData_Click(object? sender, RoutedEventArgs e)
        {
            // The busy check stops a second click from starting an overlapping copy.
            if (DataContext is not CopyDataPageViewModel vm || vm.IsBusy)
                return;

            if (TopLevel.GetTopLevel(this) is not MainWindow mainWindow)
                return;

            vm.IsBusy = true;
            mainWindow.BeginProgressModal("Titles.CopyingDatabase", "Messages.PreparingCopy");

            try
            {
                // Each progress report updates the modal and then yields, so the UI thread can
                // draw it before migration continues. The confirm callback hands the service the
                // modal's task, so migration waits for the user to choose Overwrite or Abort.
                var result = await _databaseMigrationService.MigrateAsync(vm.SourceConnection, vm.DestinationConnection,
                    async (step, percent) =>
                    {
                        mainWindow.UpdateProgressModal(step, percent);
                        await Task.Yield();
                    },
                    message => mainWindow.ShowConfirmModalAsync(
                        "Titles.DestinationContainsData",
                        message,
                        "Actions.Overwrite",
                        "Actions.Abort"));

                mainWindow.ShowResultModal(result.IsSuccess ? "Titles.CopyComplete" : "Titles.CopyFailed", result.Message, result.IsSuccess);
            }
            catch (System.Exception ex)
            {
                // Exceptions from migration still end in a failure modal carrying the exception
                // message.
                mainWindow.ShowResultModal("Titles.CopyFailed", ex.Message, false);
            }
            finally
            {
                // Clearing the flag in finally keeps a failed or thrown copy from leaving the page
                // permanently busy.
                vm.IsBusy = false;
            }
        }
    }
}
