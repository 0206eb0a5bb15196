using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PelreZo.GuiComponents.Shell;

/// <summary>
/// Represents a content element which has a toolbar, main content and footer
/// </summary>
public partial class ShellContent : UserControl
{
    /// <summary>
    /// Defines the <see cref="Toolbar"/> property.
    /// </summary>
    public static readonly StyledProperty<object?> ToolbarProperty =
        AvaloniaProperty.Register<ShellContent, object?>(nameof(Toolbar));

    /// <summary>
    /// Defines the <see cref="MainContent"/> property.
    /// </summary>
    public static readonly StyledProperty<object?> MainContentProperty =
        AvaloniaProperty.Register<ShellContent, object?>(nameof(MainContent));

    /// <summary>
    /// Defines the <see cref="Footer"/> property.
    /// </summary>
    public static readonly StyledProperty<object?> FooterProperty =
        AvaloniaProperty.Register<ShellContent, object?>(nameof(Footer));

    /// <summary>
    /// Gets or sets the Toolbar
    /// </summary>
    public object? Toolbar
    {
        get => GetValue(ToolbarProperty);
        set => SetValue(ToolbarProperty, value);
    }

    /// <summary>
    /// Gets or sets the main content
    /// </summary>
    public object? MainContent
    {
        get => GetValue(MainContentProperty);
        set => SetValue(MainContentProperty, value);
    }

    /// <summary>
    /// Gets or sets the footer
    /// </summary>
    public object? Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    /// <summary>
    /// Gets whether the Toolbar has a value
    /// </summary>
    public bool HasToolbar => Toolbar != null;

    /// <summary>
    /// Gets whether the Footer has a valie
    /// </summary>
    public bool HasFooter => Footer != null;

    /// <summary>
    /// Create an instance of ShellContent
    /// </summary>
    public ShellContent()
    {
        InitializeComponent();
    }
}
