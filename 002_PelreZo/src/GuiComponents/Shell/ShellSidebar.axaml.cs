/*
 * A sidebar control with four optional content slots and an overlay flag, all stored as Avalonia
 * styled properties. The overlay flag is copied onto a Border named "Panel" as its "overlay" style
 * class. This happens when the property setter runs and again once the template is applied. The
 * Has* properties tell whether optional slots are filled.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

namespace PelreZo.GuiComponents.Shell;

public partial class ShellSidebar : UserControl
{
    public static readonly StyledProperty<object?> LogoProperty =
        AvaloniaProperty.Register<ShellSidebar, object?>(nameof(Logo));

    public static readonly StyledProperty<object?> TopContentProperty =
        AvaloniaProperty.Register<ShellSidebar, object?>(nameof(TopContent));

    public static readonly StyledProperty<object?> BottomContentProperty =
        AvaloniaProperty.Register<ShellSidebar, object?>(nameof(BottomContent));

    public static readonly StyledProperty<object?> StatusContentProperty =
        AvaloniaProperty.Register<ShellSidebar, object?>(nameof(StatusContent));

    /// <summary>
    /// Defaults to false, so the "overlay" class is absent until set.
    /// </summary>
    public static readonly StyledProperty<bool> IsOverlayProperty =
        AvaloniaProperty.Register<ShellSidebar, bool>(nameof(IsOverlay));
    
    public object? Logo
    {
        get => GetValue(LogoProperty);
        set => SetValue(LogoProperty, value);
    }

    public object? TopContent
    {
        get => GetValue(TopContentProperty);
        set => SetValue(TopContentProperty, value);
    }

    public object? BottomContent
    {
        get => GetValue(BottomContentProperty);
        set => SetValue(BottomContentProperty, value);
    }

    public object? StatusContent
    {
        get => GetValue(StatusContentProperty);
        set => SetValue(StatusContentProperty, value);
    }

    public bool IsOverlay
    {
        get => GetValue(IsOverlayProperty);
        set
        {
            SetValue(IsOverlayProperty, value);
            // Runs after SetValue so that IsOverlay already returns the new value.
            ApplyOverlayClass();
        }
    }

    /// <summary>
    /// True when the slot holds any non-null object; computed on every read.
    /// </summary>
    public bool HasLogo => Logo != null;
    public bool HasBottomContent => BottomContent != null;
    public bool HasStatusContent => StatusContent != null;

    public ShellSidebar()
    {
        InitializeComponent();
    }

    protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Reapplies the class here, so a value set before the Panel existed still reaches it.
        ApplyOverlayClass();
    }

    private void ApplyOverlayClass()
    {
        // Does nothing when no "Panel" is found; Classes.Set adds the class for true and removes
        // it for false.
        if (this.FindControl<Border>("Panel") is { } b)
            b.Classes.Set("overlay", IsOverlay);
    }
}
