/*
 * A labelled file path field. Value holds the path and binds two-way by default. The browse
 * handler finds the window's storage provider, opens the save picker or the open picker depending
 * on SaveFile, and writes the chosen local path back into Value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace PelreZo.GuiComponents.Inputs;

/// <summary>
/// A file path input: a text box for the path and a browse button that opens the open or save
/// picker
/// </summary>
public partial class InputFile : UserControl
{
    public static readonly StyledProperty<string> LabelProperty = AvaloniaProperty.Register<InputFile, string>(nameof(Label));
    public static readonly StyledProperty<string> HelpTextProperty = AvaloniaProperty.Register<InputFile, string>(nameof(HelpText));
    /// <summary>
    /// The file path; two-way by default, like InputSlider's Value.
    /// </summary>
    public static readonly StyledProperty<string> ValueProperty = AvaloniaProperty.Register<InputFile, string>(nameof(Value), defaultBindingMode: BindingMode.TwoWay);
    public static readonly StyledProperty<string> DialogTitleProperty = AvaloniaProperty.Register<InputFile, string>(nameof(DialogTitle));
    /// <summary>
    /// When true the browse button opens the save picker, otherwise the open picker.
    /// </summary>
    public static readonly StyledProperty<bool> SaveFileProperty = AvaloniaProperty.Register<InputFile, bool>(nameof(SaveFile));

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
    public string Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
    public string DialogTitle
    {
        get => GetValue(DialogTitleProperty);
        set => SetValue(DialogTitleProperty, value);
    }
    public bool SaveFile
    {
        get => GetValue(SaveFileProperty);
        set => SetValue(SaveFileProperty, value);
    }

    public InputFile()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is async void because it is an event handler, and Value is set only after the picker
    /// closes.
    /// </summary>
    private async void Browse_Click(object? sender, RoutedEventArgs e)
    {
        // When the control has no top level, for example before it is attached to a window, the
        // button does nothing.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider)
            return;

        IStorageFile? file;
        if (SaveFile)
        {
            // The save picker suggests the file name from the current path, for example
            // "db.sqlite" for "/data/db.sqlite"; a blank Value suggests nothing.
            file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = DialogTitle,
                SuggestedFileName = string.IsNullOrWhiteSpace(Value) ? null : Path.GetFileName(Value)
            });
        }
        else
        {
            // Only one file can be chosen, and cancelling returns an empty list, which becomes
            // null below.
            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = DialogTitle,
                AllowMultiple = false
            });
            file = files.Count > 0 ? files[0] : null;
        }

        // A cancelled picker leaves Value unchanged; the provider's local path is used first,
        // falling back to the path of the file's URI.
        if (file != null)
            Value = file.TryGetLocalPath() ?? file.Path.LocalPath;
    }
}
