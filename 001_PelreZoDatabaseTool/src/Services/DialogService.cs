using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Simple modal dialog helpers used to keep dialog styling consistent across the app.
/// </summary>
internal static class DialogService
{
    /// <summary>
    /// Shows an information modal with a single OK button.
    /// </summary>
    /// <param name="owner">Owner window.</param>
    /// <param name="title">Dialog title.</param>
    /// <param name="message">Dialog body text.</param>
    /// <returns>A task that resolves after the dialog is closed.</returns>
    public static async Task ShowMessage(Window owner, string title, string message)
    {
        // Title and message are passed as keys and translated here, so callers pass keys rather
        // than finished text.
        Window dialog = BuildDialogWindow(
            LocalizationService.Tr(title),
            LocalizationService.Tr(message),
            confirm: null);

        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Shows a confirmation modal with Yes/No buttons.
    /// </summary>
    /// <param name="owner">Owner window.</param>
    /// <param name="title">Dialog title.</param>
    /// <param name="message">Dialog body text.</param>
    /// <param name="confirmText">Primary confirmation button text.</param>
    /// <param name="cancelText">Secondary cancellation button text.</param>
    /// <returns>True if user confirms; otherwise false.</returns>
    public static async Task<bool> Confirm(Window owner, string title, string message, string confirmText = "Actions.Yes", string cancelText = "Actions.No")
    {
        var tcs = new TaskCompletionSource<bool>();
        Window dialog = BuildDialogWindow(
            LocalizationService.Tr(title),
            LocalizationService.Tr(message),
            confirm: (tcs, LocalizationService.Tr(confirmText), LocalizationService.Tr(cancelText)));

        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        await dialog.ShowDialog(owner);
        // ShowDialog completes on close; by then one of the click or Closed handlers has set the
        // result.
        return await tcs.Task;
    }

    /// <summary>
    /// Builds a reusable modal dialog window.
    /// </summary>
    /// <param name="title">Window title.</param>
    /// <param name="message">Body message.</param>
    /// <param name="confirm">Optional confirmation controls tuple.</param>
    /// <returns>Window instance.</returns>
    private static Window BuildDialogWindow(string title, string message,
        (TaskCompletionSource<bool> Tcs, string ConfirmText, string CancelText)? confirm)
    {
        var textBlock = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 14)
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };

        Window dialog = new()
        {
            Title = title,
            Width = 520,
            MinHeight = 180,
            CanResize = false,
            ShowInTaskbar = false,
            Background = new SolidColorBrush(Color.Parse("#221820"))
        };

        if (confirm.HasValue)
        {
            Button noButton = new()
            {
                Content = confirm.Value.CancelText,
                Width = 90
            };

            Button yesButton = new()
            {
                Content = confirm.Value.ConfirmText,
                Width = 110
            };
            // Only the confirm button gets the action style, so the affirmative choice stands out.
            yesButton.Classes.Add("app-action-button");

            noButton.Click += (_, _) =>
            {
                confirm.Value.Tcs.TrySetResult(false);
                dialog.Close();
            };

            yesButton.Click += (_, _) =>
            {
                confirm.Value.Tcs.TrySetResult(true);
                dialog.Close();
            };

            // Closing the window any other way counts as "No". After a button click this is a
            // no-op because TrySetResult keeps the first result.
            dialog.Closed += (_, _) => confirm.Value.Tcs.TrySetResult(false);

            buttons.Children.Add(noButton);
            buttons.Children.Add(yesButton);
        }
        else
        {
            Button okButton = new()
            {
                Content = LocalizationService.Tr("Actions.Ok"),
                Width = 90
            };
            okButton.Classes.Add("app-action-button");

            okButton.Click += (_, _) => dialog.Close();
            buttons.Children.Add(okButton);
        }

        dialog.Content = new Border
        {
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Children =
                {
                    textBlock,
                    buttons
                }
            }
        };

        return dialog;
    }
}
