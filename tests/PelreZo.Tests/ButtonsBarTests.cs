/*
 * Checks in a headless window that the buttons bar puts buttons into groups, enables each button
 * by its selection requirement, passes the selection to a clicked button's action and hides labels
 * when the window is narrow. The bar is shown, and the dispatcher is drained after each change so
 * bindings and layout settle before asserting. Buttons are then found through the visual tree by
 * the ListButton in their data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelreZo.Bridge.Components;
using PelreZo.GuiComponents.Models;

namespace PelreZo.Tests;

public class ButtonsBarTests
{
    [AvaloniaFact]
    public void ButtonsFollowGroupsSelectionAndWidth()
    {
        List<object>? received = null;
        var bar = new ButtonsBar
        {
            Buttons = new List<ListButton>
            {
                new() { Label = "Run", Icon = "fa-solid fa-play", Group = "actions", SelectionRequirement = SelectionRequirement.Multiple, Action = items => received = items },
                new() { Label = "Add", Icon = "fa-solid fa-plus", Group = "folder" },
                new() { Label = "Edit", Icon = "fa-solid fa-pen", Group = "edit", SelectionRequirement = SelectionRequirement.One },
            }
        };
        var window = new Window { Width = 900, Height = 200, Content = bar };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var groups = bar.GetVisualDescendants().OfType<ItemsControl>()
            .Select(g => g.GetVisualDescendants().OfType<Button>().Select(b => ((ListButton)b.DataContext!).Label).ToList()).ToList();
        // Each ItemsControl is one group. The groups come out as Add, Edit, Run, not in the order
        // the buttons were declared (Run first).
        Assert.Equal([["Add"], ["Edit"], ["Run"]], groups);
        // Finds the one button whose data context has this label. Single throws if the label is
        // missing or appears twice.
        Button Button(string label) => bar.GetVisualDescendants().OfType<Button>().Single(b => ((ListButton)b.DataContext!).Label == label);
        bool[] Enabled() => [Button("Add").IsEnabled, Button("Edit").IsEnabled, Button("Run").IsEnabled];

        // With no selection only Add, which has no requirement, is enabled. The next steps show
        // that One needs exactly one item, while Multiple is enabled for one item and for two.
        Assert.Equal([true, false, false], Enabled());
        bar.SelectedItems = ["a"];
        Dispatcher.UIThread.RunJobs();
        Assert.Equal([true, true, true], Enabled());
        bar.SelectedItems = ["a", "b"];
        Dispatcher.UIThread.RunJobs();
        Assert.Equal([true, false, true], Enabled());

        var run = Button("Run");
        // The click goes through the window's pointer input at the button's center, so hit testing
        // and the enabled state apply as they would for a user.
        var point = run.TranslatePoint(new Point(run.Bounds.Width / 2, run.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Assert.Equal(["a", "b"], received!);
        // The action gets a list with equal items, but not the bar's own SelectedItems instance.
        Assert.NotSame(bar.SelectedItems, received);

        // Narrower than 1024 pixels: icons only.
        Assert.False(bar.ShowLabels);
        // The Run TextBlocks stay in the visual tree but are not visible.
        Assert.All(bar.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Text == "Run"), t => Assert.False(t.IsVisible));
    }
}
