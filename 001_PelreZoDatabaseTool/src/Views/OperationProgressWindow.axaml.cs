using System;
using Avalonia.Controls;

namespace PelreZo.DatabaseTool.Views;


/// <summary>
/// Operation progress window that shows text logs and a progress bar for long running actions
/// </summary>
public partial class OperationProgressWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="OperationProgressWindow"/> class.
    /// </summary>
    public OperationProgressWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Updates the current step and progress bar value
    /// </summary>
    /// <param name="step">The step text to show</param>
    /// <param name="percent">The progress percent complete (0 - 100)</param>
    public void UpdateProgress(string step, int percent)
    {
        StepText.Text = step;
        Progress.Value = percent;
        PercentText.Text = $"{percent}%";

        // Every call adds a timestamped line, even when the step text repeats.
        LogListBox.Items.Add($"[{DateTime.Now:HH:mm:ss}] {step}");
        // The log holds at most 300 lines; the 301st add drops the oldest.
        if (LogListBox.Items.Count > 300)
            LogListBox.Items.RemoveAt(0);
    }
}
