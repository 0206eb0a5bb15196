/*
 * Drives the real main window on the headless platform and checks start-up state, navigation and
 * localization rules. Open shows the window and drains the dispatcher. Click presses the left
 * button at a control's center and drains again, so the page switch and layout finish before the
 * asserts. Sidebar entries are buttons with the nav-item class, read through their NavItem data
 * context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelreZo.DatabaseTool;
using PelreZo.DatabaseTool.Services;
using PelreZo.DatabaseTool.Views;
using PelreZo.GuiComponents.Shell;

namespace PelreZo.Tests;

public class StartAndNavigationTests
{
    [AvaloniaFact]
    public void MainWindowOpensWithSidebarAndCreatePage()
    {
        LocalizationService.Initialize("en");
        var window = Open();

        Assert.Equal(["Create Database", "Copy Data", "Backup", "Restore"],
            NavButtons(window.FindControl<MainSidebarContent>("Sidebar")!).Select(b => ((NavItemOf(b)).Label)));
        Assert.IsType<CreateDatabasePage>(window.FindControl<ContentControl>("MainContent")!.Content);
        Assert.Equal("PelreZo Database Tool", window.Title);
        var topBar = window.GetVisualDescendants().OfType<CompactTopBar>().Single();
        Assert.Equal("PelreZo Database Tool", topBar.Title);
        // The compact top bar repeats the window title and shows the current page's label on the
        // right.
        Assert.Equal("Create Database", topBar.RightText);
        // The create page's texts are translated, no raw keys are left.
        Assert.Contains(window.GetVisualDescendants().OfType<Button>(), b => Equals(b.Content, "Create Database"));
        // A text starting with Fields. would be a resource key that was not translated.
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Fields.") == true);
    }

    [Fact]
    public void LanguageRules()
    {
        try
        {
            LocalizationService.Initialize("de-AT");
            // A regional tag such as de-AT resolves to its base language, de.
            Assert.Equal("de", LocalizationService.CurrentLanguage);
            Assert.Equal("Daten kopieren", LocalizationService.Tr("Nav.Copy"));

            LocalizationService.Initialize("fr");
            // An unsupported language falls back to en.
            Assert.Equal("en", LocalizationService.CurrentLanguage);
            Assert.Equal("Copy Data", LocalizationService.Tr("Nav.Copy"));
            // An unknown key is returned unchanged, and extra arguments are filled into the
            // translated format.
            Assert.Equal("No.Such.Key", LocalizationService.Tr("No.Such.Key"));
            Assert.Equal("Backup failed: disk full", LocalizationService.Tr("Errors.BackupFailedWithMessage", "disk full"));
        }
        finally
        {
            // The localization state is static, so English is restored for the other tests even
            // when an assert fails.
            LocalizationService.Initialize("en");
        }
    }

    [AvaloniaFact]
    public void SidebarAndOverlaySidebarNavigate()
    {
        LocalizationService.Initialize("en");
        var window = Open();
        var content = window.FindControl<ContentControl>("MainContent")!;
        var sidebar = window.FindControl<MainSidebarContent>("Sidebar")!;

        Click(window, NavButtons(sidebar)[1]);
        Assert.IsType<CopyDataPage>(content.Content);
        Assert.True(IsHighlighted(NavButtons(sidebar)[1]));
        Assert.False(IsHighlighted(NavButtons(sidebar)[0]));

        // At 700 pixels wide the shell is expected to switch to compact mode, which shows the top
        // bar's menu button.
        window.Width = 700;
        Dispatcher.UIThread.RunJobs();
        var shell = window.FindControl<ShellContainer>("Shell")!;
        Assert.True(shell.IsCompact);
        var topBar = window.GetVisualDescendants().OfType<CompactTopBar>().Single();
        // The top bar has one button, and clicking it opens the overlay menu.
        Click(window, topBar.GetVisualDescendants().OfType<Button>().Single());
        Assert.True(shell.IsMenuOpen);

        var overlay = window.FindControl<MainSidebarContent>("OverlaySidebar")!;
        // Index 2 is Backup. Choosing it in the overlay sidebar both navigates and closes the
        // menu.
        Click(window, NavButtons(overlay)[2]);
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<BackupDataPage>(content.Content);
        Assert.False(shell.IsMenuOpen);
        Assert.Equal("Backup", topBar.RightText);
    }

    private static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static List<Button> NavButtons(Control sidebar) =>
        sidebar.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("nav-item")).ToList();

    private static GuiComponents.Models.NavItem NavItemOf(Button button) => (GuiComponents.Models.NavItem)button.DataContext!;

    /// <summary>
    /// An alpha above zero means a visible background. A transparent or non-solid brush counts as
    /// not highlighted.
    /// </summary>
    private static bool IsHighlighted(Button button) => button.Background is ISolidColorBrush { Color.A: > 0 };

    private static void Click(Window window, Control control)
    {
        // TranslatePoint gives null when the control is not in the window's tree, so the ! makes
        // that case throw here instead of clicking elsewhere.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
