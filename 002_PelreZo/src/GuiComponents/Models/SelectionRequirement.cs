/*
 * Enumerates three selection counts: None, One and Multiple.
 */
namespace PelreZo.GuiComponents.Models;

public enum SelectionRequirement
{
    None,
    One,
    Multiple
}
