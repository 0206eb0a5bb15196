/*
 * A compact header control that exposes a title, right-hand text and three visibility flags as
 * Avalonia styled properties, and re-raises a burger click as a plain .NET event.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelreZo.GuiComponents.Shell;

public partial class CompactTopBar : UserControl
{
    /// <summary>
    /// The empty-string default keeps the getter from returning null when no title has been set.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<CompactTopBar, string>(nameof(Title), string.Empty);

    public static readonly StyledProperty<string> RightTextProperty =
        AvaloniaProperty.Register<CompactTopBar, string>(nameof(RightText), string.Empty);

    /// <summary>
    /// All three visibility flags default to true, so the bar shows burger, title and right text
    /// unless a host turns one off.
    /// </summary>
    public static readonly StyledProperty<bool> ShowBurgerProperty =
        AvaloniaProperty.Register<CompactTopBar, bool>(nameof(ShowBurger), true);

    public static readonly StyledProperty<bool> ShowTitleProperty =
        AvaloniaProperty.Register<CompactTopBar, bool>(nameof(ShowTitle), true);

    public static readonly StyledProperty<bool> ShowRightTextProperty =
        AvaloniaProperty.Register<CompactTopBar, bool>(nameof(ShowRightText), true);

    /// <summary>
    /// The wrappers go through GetValue and SetValue, so bindings and styles set on the styled
    /// properties still apply.
    /// </summary>
    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string RightText
    {
        get => GetValue(RightTextProperty);
        set => SetValue(RightTextProperty, value);
    }

    public bool ShowBurger
    {
        get => GetValue(ShowBurgerProperty);
        set => SetValue(ShowBurgerProperty, value);
    }

    public bool ShowTitle
    {
        get => GetValue(ShowTitleProperty);
        set => SetValue(ShowTitleProperty, value);
    }

    public bool ShowRightText
    {
        get => GetValue(ShowRightTextProperty);
        set => SetValue(ShowRightTextProperty, value);
    }

    /// <summary>
    /// This is an ordinary CLR event, not a routed one, so it does not bubble and handlers must
    /// attach to this control directly.
    /// </summary>
    public event EventHandler<RoutedEventArgs> BurgerClick;

    public CompactTopBar()
    {
        // Passing true asks the generated method to load the control's XAML markup.
        InitializeComponent(true);
    }

    void OnBurgerClick(object sender, RoutedEventArgs e)
    {
        // The original routed args are passed on, but the sender is replaced with this bar; with
        // no subscribers the null-conditional call does nothing.
        BurgerClick?.Invoke(this, e);
    }
}
