/*
 * Fills a list with three file names and gives the ButtonsBar four buttons; each button writes its
 * name and the items it received into a text block, and changes to the list's selection are passed
 * on to the bar.
 */
using Avalonia.Controls;
using PelreZo.GuiComponents.Models;

namespace PelreZo.Example;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Files.ItemsSource = new[] { "Movie.mkv", "Show.mkv", "Song.flac" };
        // Through ButtonEnableConverter, None is always enabled, One needs exactly one selected
        // item, and Multiple needs one or more.
        Bar.Buttons = new List<ListButton>
        {
            new() { Label = "Add", Icon = "fa-solid fa-plus", Group = "folder", SelectionRequirement = SelectionRequirement.None, Action = Show("Add") },
            new() { Label = "Edit", Icon = "fa-solid fa-pen", Group = "edit", SelectionRequirement = SelectionRequirement.One, Action = Show("Edit") },
            new() { Label = "Delete", Icon = "fa-solid fa-trash", Group = "edit", SelectionRequirement = SelectionRequirement.Multiple, Action = Show("Delete") },
            new() { Label = "Process", Icon = "fa-solid fa-play", Group = "actions", SelectionRequirement = SelectionRequirement.Multiple, Action = Show("Process") },
        };
    }

    /// <summary>
    /// For example, Edit with Movie.mkv selected shows "Edit received: [Movie.mkv]".
    /// </summary>
    private Action<List<object>> Show(string button) =>
        items => Received.Text = $"{button} received: [{string.Join(", ", items)}]";

    // ButtonsBar reads a new list on each change, so the selection is handed over as a copy.
    private void Files_SelectionChanged(object? sender, SelectionChangedEventArgs e) =>
        Bar.SelectedItems = Files.SelectedItems?.Cast<object>().ToList() ?? [];
}
