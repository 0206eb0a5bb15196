using PelreZo.DatabaseTool.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelreZo.DatabaseTool.Views;

/// <summary>
/// Create database page view model - holds the database target details and operation state
/// </summary>
public class CreateDatabasePageViewModel : INotifyPropertyChanged
{
    private ConnectionInfo _connectionInfo;
    private bool _isBusy;

    /// <summary>
    /// Initializes a new instance of the <see cref="CreateDatabasePageViewModel"/> class.
    /// </summary>
    public CreateDatabasePageViewModel()
    {
        // These defaults prefill the form; 3306 is the standard MySQL port.
        _connectionInfo = new ConnectionInfo { DbType = "MySql", Database = "PelreZo", Port = 3306 };
    }

    /// <summary>
    /// Gets or sets the database target connection info
    /// </summary>
    public ConnectionInfo ConnectionInfo
    {
        get => _connectionInfo;
        set
        {
            // There is no equality check, so every assignment notifies. Edits to members of the
            // current object do not pass through here.
            _connectionInfo = value;
            OnPropertyChanged(nameof(ConnectionInfo));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether a database operation is currently running
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (_isBusy == value)
                return;
            _isBusy = value;
            OnPropertyChanged(nameof(IsBusy));
            // CanCreate has no setter of its own, so its change must be raised here or the
            // button's IsEnabled binding would keep the old value.
            OnPropertyChanged(nameof(CanCreate));
        }
    }

    /// <summary>
    /// Gets a value indicating whether the create action can be run
    /// </summary>
    public bool CanCreate => !IsBusy;

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the property changed event
    /// </summary>
    /// <param name="propertyName">The changed property name</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
