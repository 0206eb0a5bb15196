namespace PelreZo.GuiComponents.Models;

/// <summary>
/// An option of a list: the text shown and the value it stands for
/// </summary>
public class ListOption
{
    public string Label { get; set; } = string.Empty;
    public object? Value { get; set; }
}
