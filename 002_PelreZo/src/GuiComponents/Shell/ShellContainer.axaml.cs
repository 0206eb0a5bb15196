using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PelreZo.GuiComponents.Shell;

/// <summary>
/// The application frame: a sidebar beside the content in a wide window; in a narrow one a compact
/// top bar whose burger opens the overlay sidebar over the content
/// </summary>
public partial class ShellContainer : UserControl
{
    /// <summary>
    /// Below this width the sidebar is hidden and the compact top bar is shown.
    /// </summary>
    private const double CompactWidth = 800;

    public static readonly StyledProperty<object?> SidebarProperty =
        AvaloniaProperty.Register<ShellContainer, object?>(nameof(Sidebar));

    public static readonly StyledProperty<object?> OverlaySidebarProperty =
        AvaloniaProperty.Register<ShellContainer, object?>(nameof(OverlaySidebar));

    public static readonly StyledProperty<object?> ContentPanelProperty =
        AvaloniaProperty.Register<ShellContainer, object?>(nameof(ContentPanel));

    public static readonly StyledProperty<string> CompactTitleProperty =
        AvaloniaProperty.Register<ShellContainer, string>(nameof(CompactTitle), string.Empty);

    public static readonly StyledProperty<bool> IsCompactProperty =
        AvaloniaProperty.Register<ShellContainer, bool>(nameof(IsCompact));

    public static readonly StyledProperty<bool> IsMenuOpenProperty =
        AvaloniaProperty.Register<ShellContainer, bool>(nameof(IsMenuOpen));

    static ShellContainer()
    {
        OverlaySidebarProperty.Changed.AddClassHandler<ShellContainer>((shell, args) =>
        {
            // A choice in the overlay sidebar closes it.
            if (args.OldValue is MainSidebarContent oldSidebar)
                oldSidebar.ItemInvoked -= shell.OnOverlayItemInvoked;
            if (args.NewValue is MainSidebarContent newSidebar)
                newSidebar.ItemInvoked += shell.OnOverlayItemInvoked;
        });
    }

    public object? Sidebar
    {
        get => GetValue(SidebarProperty);
        set => SetValue(SidebarProperty, value);
    }

    public object? OverlaySidebar
    {
        get => GetValue(OverlaySidebarProperty);
        set => SetValue(OverlaySidebarProperty, value);
    }

    public object? ContentPanel
    {
        get => GetValue(ContentPanelProperty);
        set => SetValue(ContentPanelProperty, value);
    }

    /// <summary>
    /// The title of the compact top bar
    /// </summary>
    public string CompactTitle
    {
        get => GetValue(CompactTitleProperty);
        set => SetValue(CompactTitleProperty, value);
    }

    /// <summary>
    /// Gets whether the window is narrow and the compact top bar stands in for the sidebar
    /// </summary>
    public bool IsCompact
    {
        get => GetValue(IsCompactProperty);
        private set => SetValue(IsCompactProperty, value);
    }

    public bool IsMenuOpen
    {
        get => GetValue(IsMenuOpenProperty);
        private set => SetValue(IsMenuOpenProperty, value);
    }

    public ShellContainer()
    {
        InitializeComponent();
        SizeChanged += (_, e) =>
        {
            IsCompact = e.NewSize.Width < CompactWidth;
            if (!IsCompact)
                SetMenuOpen(false);
        };
    }

    /// <summary>
    /// Sets the page title shown on the right of the compact top bar
    /// </summary>
    public void SetTitle(string title) => TopBar.RightText = title;

    /// <summary>
    /// Opens or closes the overlay sidebar
    /// </summary>
    public void SetMenuOpen(bool open) => IsMenuOpen = open;

    private void OnBurgerClick(object? sender, RoutedEventArgs e) => SetMenuOpen(!IsMenuOpen);

    private void OnBackdropPressed(object? sender, PointerPressedEventArgs e) => SetMenuOpen(false);

    private void OnOverlayItemInvoked(object? sender, EventArgs e) => SetMenuOpen(false);
}
