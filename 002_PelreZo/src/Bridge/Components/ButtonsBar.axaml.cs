/*
 * Provides bindable Buttons, SelectedItems, ClickCommand and ShowLabels properties for a bar of
 * buttons, and runs a button's action on the current selection. Once attached under a window, the
 * control sets ShowLabels from the window's width, keeps it updated on SizeChanged, and drops that
 * subscription when detached. ExecuteCommand expects a ListButton parameter.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.VisualTree;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Input;
using PelreZo.GuiComponents.Models;
using PelreZo.GuiComponents.Converters;
using System;

namespace PelreZo.Bridge.Components;


public partial class ButtonsBar : UserControl
{
    public static readonly StyledProperty<IEnumerable> ButtonsProperty =
        AvaloniaProperty.Register<ButtonsBar, IEnumerable>(nameof(Buttons));

    public IEnumerable Buttons
    {
        get => GetValue(ButtonsProperty);
        set => SetValue(ButtonsProperty, value);
    }

    public static readonly StyledProperty<List<object>> SelectedItemsProperty =
        AvaloniaProperty.Register<ButtonsBar, List<object>>(nameof(SelectedItems), new List<object>());

    public List<object> SelectedItems
    {
        get => GetValue(SelectedItemsProperty);
        set => SetValue(SelectedItemsProperty, value);
    }

    public static readonly StyledProperty<ICommand> ClickCommandProperty =
        AvaloniaProperty.Register<ButtonsBar, ICommand>(nameof(ClickCommand));

    public ICommand ClickCommand
    {
        get => GetValue(ClickCommandProperty);
        set => SetValue(ClickCommandProperty, value);
    }

    public static readonly StyledProperty<bool> ShowLabelsProperty =
        AvaloniaProperty.Register<ButtonsBar, bool>(nameof(ShowLabels), defaultValue: true);

    public bool ShowLabels
    {
        get => GetValue(ShowLabelsProperty);
        set => SetValue(ShowLabelsProperty, value);
    }

    public ButtonsBar()
    {
        InitializeComponent();
        
        this.AttachedToVisualTree += (_, _) =>
        {
            if (this.GetVisualRoot() is Window window)
            {
                window.SizeChanged += Window_SizeChanged;
                // Sets the state from the current width at once instead of waiting for a resize; a
                // 900-wide window starts with labels hidden.
                ShowLabels = window.Width >= 1024;
            }
        };
        // A detached bar lets go of its window; attaching it again subscribes anew.
        this.DetachedFromVisualTree += (_, e) =>
        {
            if (e.Root is Window window)
                window.SizeChanged -= Window_SizeChanged;
        };
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Uses the same threshold as on attach: width 1023 hides labels, 1024 shows them.
        ShowLabels = e.NewSize.Width >= 1024;
    }


    public void ExecuteCommand(object? parameter)
    {
        // Any other parameter type, or a ListButton without an Action, does nothing.
        if (parameter is ListButton b)
        {
            if (b.Action == null)
                return;
            // ToList gives the action its own list, so adding or removing in it leaves
            // SelectedItems unchanged; a null SelectedItems yields an empty list.
            b.Action(SelectedItems?.ToList() ?? []);
        }
    }
}
