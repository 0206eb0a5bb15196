/*
 * Avalonia sidebar control that exposes its menu items, current route, navigate command,
 * connection flag and overlay and status switches as styled properties, so a parent view can set
 * or bind them. It reports two things outward: ItemInvoked after a nav item is invoked, but only
 * when CloseOnItemInvoked is set, and LogoClicked whenever the logo receives a pointer press. The
 * connection labels are set in the constructor and again in OnLanguageChanged, both through T,
 * which returns its fallback text.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using PelreZo.GuiComponents.Models;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace PelreZo.GuiComponents.Shell;

public partial class MainSidebarContent : UserControl
{
    /// <summary>
    /// The registered default "Connected" matches the fallback the constructor passes to T, so the
    /// label reads the same before and after construction.
    /// </summary>
    public static readonly StyledProperty<string> lblConnectedProperty =
        AvaloniaProperty.Register<MainSidebarContent, string>(nameof(lblConnected), "Connected");
    public static readonly StyledProperty<string> lblDisconnectedProperty =
        AvaloniaProperty.Register<MainSidebarContent, string>(nameof(lblDisconnected), "Disconnected");

    /// <summary>
    /// No default value is registered, so MenuItems is null until a parent sets or binds it.
    /// </summary>
    public static readonly StyledProperty<ObservableCollection<NavItem>> MenuItemsProperty =
        AvaloniaProperty.Register<MainSidebarContent, ObservableCollection<NavItem>>(nameof(MenuItems));

    public static readonly StyledProperty<ObservableCollection<NavItem>> BottomMenuItemsProperty =
        AvaloniaProperty.Register<MainSidebarContent, ObservableCollection<NavItem>>(nameof(BottomMenuItems));

    public static readonly StyledProperty<string> CurrentRouteProperty =
        AvaloniaProperty.Register<MainSidebarContent, string>(nameof(CurrentRoute));

    public static readonly StyledProperty<ICommand?> NavigateCommandProperty =
        AvaloniaProperty.Register<MainSidebarContent, ICommand?>(nameof(NavigateCommand));

    public static readonly StyledProperty<bool> IsConnectedProperty =
        AvaloniaProperty.Register<MainSidebarContent, bool>(nameof(IsConnected));

    public static readonly StyledProperty<bool> IsOverlayProperty =
        AvaloniaProperty.Register<MainSidebarContent, bool>(nameof(IsOverlay));

    /// <summary>
    /// Defaults to true, unlike the other flags, which default to false.
    /// </summary>
    public static readonly StyledProperty<bool> ShowStatusProperty =
        AvaloniaProperty.Register<MainSidebarContent, bool>(nameof(ShowStatus), defaultValue: true);

    /// <summary>
    /// Gates ItemInvoked, so a host that closes the sidebar on that event only does so while this
    /// flag is true.
    /// </summary>
    public static readonly StyledProperty<bool> CloseOnItemInvokedProperty =
        AvaloniaProperty.Register<MainSidebarContent, bool>(nameof(CloseOnItemInvoked));

    public ObservableCollection<NavItem> MenuItems
    {
        get => GetValue(MenuItemsProperty);
        set => SetValue(MenuItemsProperty, value);
    }

    public ObservableCollection<NavItem> BottomMenuItems
    {
        get => GetValue(BottomMenuItemsProperty);
        set => SetValue(BottomMenuItemsProperty, value);
    }

    public string CurrentRoute
    {
        get => GetValue(CurrentRouteProperty);
        set => SetValue(CurrentRouteProperty, value);
    }

    public ICommand? NavigateCommand
    {
        get => GetValue(NavigateCommandProperty);
        set => SetValue(NavigateCommandProperty, value);
    }

    public bool IsConnected
    {
        get => GetValue(IsConnectedProperty);
        set => SetValue(IsConnectedProperty, value);
    }

    public bool IsOverlay
    {
        get => GetValue(IsOverlayProperty);
        set => SetValue(IsOverlayProperty, value);
    }

    public bool ShowStatus
    {
        get => GetValue(ShowStatusProperty);
        set => SetValue(ShowStatusProperty, value);
    }

    public bool CloseOnItemInvoked
    {
        get => GetValue(CloseOnItemInvokedProperty);
        set => SetValue(CloseOnItemInvokedProperty, value);
    }

    public event EventHandler? ItemInvoked;
    public event EventHandler? LogoClicked;

    public MainSidebarContent()
    {
        InitializeComponent();
        // Runs after InitializeComponent, so these assignments replace the registered defaults
        // with the text from T.
        lblConnected = T("Main.Connected", "Connected");
        lblDisconnected = T("Main.Disconnected", "Disconnected");
    }

    public string lblConnected
    {
        get => GetValue(lblConnectedProperty);
        set => SetValue(lblConnectedProperty, value);
    }

    public string lblDisconnected
    {
        get => GetValue(lblDisconnectedProperty);
        set => SetValue(lblDisconnectedProperty, value);
    }
    private void OnNavItemInvoked(object? sender, EventArgs e)
    {
        // When the flag is false the invocation is swallowed and no ItemInvoked event is raised.
        if (CloseOnItemInvoked == false)
            return;
        // Raised with this control as sender and empty args, so handlers cannot tell from the
        // event which item was invoked.
        ItemInvoked?.Invoke(this, EventArgs.Empty);
    }

    private void OnLogoPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        LogoClicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The languageCode argument is not read; both labels are simply reassigned from T with the
    /// same keys the constructor uses.
    /// </summary>
    private void OnLanguageChanged(string languageCode)
    {
        lblConnected = T("Main.Connected", "Connected");
        lblDisconnected = T("Main.Disconnected", "Disconnected");
    }

    /// <summary>
    /// The key is ignored and the fallback is returned, so T("Main.Connected", "Connected") yields
    /// "Connected".
    /// </summary>
    private static string T(string key, string fallback)
        => fallback;
}
