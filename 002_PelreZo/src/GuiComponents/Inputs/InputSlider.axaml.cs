/*
 * Avalonia user control that exposes a label, help text, a suffix and an integer value with lower
 * and upper bounds as styled properties, so markup can bind or style them. Each CLR property only
 * reads and writes its registered property through GetValue and SetValue.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace PelreZo.GuiComponents.Inputs;

public partial class InputSlider : UserControl
{
    public static readonly StyledProperty<string> LabelProperty = AvaloniaProperty.Register<InputSlider, string>(nameof(Label));
    public static readonly StyledProperty<string> HelpTextProperty = AvaloniaProperty.Register<InputSlider, string>(nameof(HelpText));
    /// <summary>
    /// Suffix defaults to an empty string, while Label and HelpText register no default and so
    /// start as null.
    /// </summary>
    public static readonly StyledProperty<string> SuffixProperty = AvaloniaProperty.Register<InputSlider, string>(nameof(Suffix), defaultValue: string.Empty);
    /// <summary>
    /// Value binds two-way by default, so a plain binding writes slider changes back to its source;
    /// it starts at 80.
    /// </summary>
    public static readonly StyledProperty<int> ValueProperty = AvaloniaProperty.Register<InputSlider, int>(nameof(Value), defaultValue: 80, defaultBindingMode: BindingMode.TwoWay);
    /// <summary>
    /// Minimum 0 and Maximum 100 form the default range, which contains the default Value of 80.
    /// </summary>
    public static readonly StyledProperty<int> MinimumProperty = AvaloniaProperty.Register<InputSlider, int>(nameof(Minimum), defaultValue: 0);
    public static readonly StyledProperty<int> MaximumProperty = AvaloniaProperty.Register<InputSlider, int>(nameof(Maximum), defaultValue: 100);
    
    public string Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
    public string HelpText
    {
        get => GetValue(HelpTextProperty);
        set => SetValue(HelpTextProperty, value);
    }
    public string Suffix
    {
        get => GetValue(SuffixProperty);
        set => SetValue(SuffixProperty, value);
    }
    public int Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
    
    public int Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }
    public int Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }
    
    public InputSlider()
    {
        // Loads the paired XAML markup so the control's visual children exist once construction
        // finishes.
        InitializeComponent();
    }
}
