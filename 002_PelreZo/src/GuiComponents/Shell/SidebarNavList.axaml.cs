/*
 * Hosts an Avalonia sidebar navigation list, exposing the items, the current route and a navigate
 * command as styled properties for binding. A button click in the list raises ItemInvoked once the
 * current click handling has returned.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelreZo.GuiComponents.Models;

namespace PelreZo.GuiComponents.Shell;

public partial class SidebarNavList : UserControl
{
    /// <summary>
    /// Null until set or bound; an ObservableCollection lets bound views follow items being added
    /// or removed.
    /// </summary>
    public static readonly StyledProperty<ObservableCollection<NavItem>?> ItemsProperty =
        AvaloniaProperty.Register<SidebarNavList, ObservableCollection<NavItem>?>(nameof(Items));

    public static readonly StyledProperty<string?> CurrentRouteProperty =
        AvaloniaProperty.Register<SidebarNavList, string?>(nameof(CurrentRoute));

    public static readonly StyledProperty<ICommand?> NavigateCommandProperty =
        AvaloniaProperty.Register<SidebarNavList, ICommand?>(nameof(NavigateCommand));

    public ObservableCollection<NavItem>? Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public string? CurrentRoute
    {
        get => GetValue(CurrentRouteProperty);
        set => SetValue(CurrentRouteProperty, value);
    }

    public ICommand? NavigateCommand
    {
        get => GetValue(NavigateCommandProperty);
        set => SetValue(NavigateCommandProperty, value);
    }

    /// <summary>
    /// Carries no data, so subscribers learn only that some item was clicked, not which one.
    /// </summary>
    public event EventHandler? ItemInvoked;

    public SidebarNavList()
    {
        InitializeComponent();
    }

    private void NavButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Post queues the invoke on the UI thread rather than running it now, so handlers run only
        // after the current click processing has finished.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => ItemInvoked?.Invoke(this, EventArgs.Empty));
    }
}
