/*
 * Provides an Avalonia control for choosing a database type and editing a bound ConnectionInfo,
 * keeping the selected type and the connection's DbType in step. Styled properties carry the
 * header text, the selection and the connection, and static class handlers react when the
 * selection, the connection or AllowSqlite changes. AvailableDbTypes is rebuilt from the fixed
 * DbTypes list, and the selection is then remapped onto an option in it. For SQLite, a browse
 * handler opens a save picker for a destination and an open picker otherwise, writing the chosen
 * local path into the connection.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using PelreZo.DatabaseTool.Models;
using PelreZo.DatabaseTool.Services;
using PelreZo.GuiComponents.Models;
using System.Collections.Generic;

namespace PelreZo.DatabaseTool.Components;

public partial class ConnectionDetailsView : UserControl
{
    /// <summary>
    /// The Icon getter and setter both fall back to this value when given a blank string, so Icon
    /// never returns whitespace.
    /// </summary>
    private const string DefaultDatabaseIcon = "fa-solid fa-database";

    public static readonly StyledProperty<string> IconProperty =
        AvaloniaProperty.Register<ConnectionDetailsView, string>(nameof(Icon), DefaultDatabaseIcon);

    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<ConnectionDetailsView, string>(nameof(Title), "Pages.Connection.Title");

    public static readonly StyledProperty<string> SubtitleProperty =
        AvaloniaProperty.Register<ConnectionDetailsView, string>(nameof(Subtitle), "Pages.Connection.Subtitle");

    /// <summary>
    /// The default is the raw string "Sqlite", not a ListOption; the constructor swaps it for the
    /// matching option object.
    /// </summary>
    public static readonly StyledProperty<object?> SelectedDbTypeProperty =
        AvaloniaProperty.Register<ConnectionDetailsView, object?>(nameof(SelectedDbType), "Sqlite",
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<bool> IsDestinationProperty =
        AvaloniaProperty.Register<ConnectionDetailsView, bool>(nameof(IsDestination));

    public static readonly StyledProperty<bool> AllowSqliteProperty =
        AvaloniaProperty.Register<ConnectionDetailsView, bool>(nameof(AllowSqlite), true);

    public static readonly StyledProperty<PelreZo.DatabaseTool.Models.ConnectionInfo?> ConnectionInfoProperty =
        AvaloniaProperty.Register<ConnectionDetailsView, PelreZo.DatabaseTool.Models.ConnectionInfo?>(nameof(ConnectionInfo),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    private List<ListOption> DbTypes { get; } =
    [
        new ListOption { Label = "DbTypes.Sqlite", Value = "Sqlite" },
        new ListOption { Label = "DbTypes.MySql", Value = "MySql" },
        new ListOption { Label = "DbTypes.Postgres", Value = "Postgres" }
    ];

    public ConnectionDetailsView()
    {
        AvailableDbTypes = new AvaloniaList<ListOption>();
        // AvailableDbTypes is still empty here, so FindDbTypeOption falls back to DbTypes[0], the
        // Sqlite option. The change handler then returns early because ConnectionInfo is still
        // null.
        SelectedDbType = FindDbTypeOption(NormalizeDbType(SelectedDbType));

        if (ConnectionInfo == null)
            ConnectionInfo = new() { DbType = NormalizeDbType(SelectedDbType) };

        InitializeComponent();
        LocalizationService.LocalizeTree(this);
        // Labels are translated in place on the shared ListOption instances, so AvailableDbTypes,
        // which holds the same objects, shows the translated text.
        foreach (var option in DbTypes)
        {
            option.Label = LocalizationService.Tr(option.Label);
        }
        // Fills AvailableDbTypes, remaps the selection to an option from it and syncs the
        // connection.
        RefreshAvailableDbTypes();
        ApplySelectedDbTypeToConnection();
    }

    static ConnectionDetailsView()
    {
        // Every selection change is pushed into ConnectionInfo.DbType, and the default port is set
        // when the type actually changes.
        SelectedDbTypeProperty.Changed.AddClassHandler<ConnectionDetailsView>((view, _) => view.ApplySelectedDbTypeToConnection());
        // When a new connection is bound, a blank DbType is first filled from the current
        // selection. The selection is then moved to match the connection. For example, DbType
        // "Postgres" selects the Postgres option, and the selection handler then finds DbType
        // unchanged, so the connection's port is kept.
        ConnectionInfoProperty.Changed.AddClassHandler<ConnectionDetailsView>((view, args) =>
        {
            if (args.NewValue is not PelreZo.DatabaseTool.Models.ConnectionInfo info)
                return;

            if (string.IsNullOrWhiteSpace(info.DbType))
                info.DbType = NormalizeDbType(view.SelectedDbType);

            view.SelectedDbType = view.FindDbTypeOption(info.DbType);
        });
        AllowSqliteProperty.Changed.AddClassHandler<ConnectionDetailsView>((view, _) => view.RefreshAvailableDbTypes());
    }

    public string Icon
    {
        get
        {
            var value = GetValue(IconProperty);
            return string.IsNullOrWhiteSpace(value) ? DefaultDatabaseIcon : value;
        }
        set => SetValue(IconProperty, string.IsNullOrWhiteSpace(value) ? DefaultDatabaseIcon : value);
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public AvaloniaList<ListOption> AvailableDbTypes { get; }

    public object? SelectedDbType
    {
        get => GetValue(SelectedDbTypeProperty);
        set => SetValue(SelectedDbTypeProperty, value);
    }

    public bool IsDestination
    {
        get => GetValue(IsDestinationProperty);
        set => SetValue(IsDestinationProperty, value);
    }

    public bool AllowSqlite
    {
        get => GetValue(AllowSqliteProperty);
        set => SetValue(AllowSqliteProperty, value);
    }

    public PelreZo.DatabaseTool.Models.ConnectionInfo? ConnectionInfo
    {
        get => GetValue(ConnectionInfoProperty);
        set => SetValue(ConnectionInfoProperty, value);
    }

    /// <summary>
    /// This reads the measured bounds of the HeaderSection part, so it is only meaningful after
    /// layout has run.
    /// </summary>
    public double HeaderActualHeight => HeaderSection.Bounds.Height;

    public void SetHeaderMinHeight(double height) => HeaderSection.MinHeight = height;

    private void RefreshAvailableDbTypes()
    {
        AvailableDbTypes.Clear();
        foreach (var option in DbTypes)
        {
            var value = option.Value?.ToString();
            // With AllowSqlite false, the list becomes MySql and Postgres. A current Sqlite
            // selection then finds no match and falls back to MySql, which sets DbType to MySql
            // and the port to 3306.
            if (AllowSqlite == false && string.Equals(value, "Sqlite", System.StringComparison.Ordinal))
                continue;

            AvailableDbTypes.Add(option);
        }

        SelectedDbType = FindDbTypeOption(NormalizeDbType(SelectedDbType));
        ApplySelectedDbTypeToConnection();
    }

    /// <summary>
    /// Accepts either a ListOption or a raw value bound from outside, and reduces it to the
    /// option's value string. A null input yields "Sqlite".
    /// </summary>
    private static string NormalizeDbType(object? value)
    {
        var raw = value is ListOption option ? option.Value : value;
        return raw?.ToString() ?? "Sqlite";
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive. Without a match it falls back to the first available
    /// option, or to the full list's first entry when the available list is still empty.
    /// </summary>
    private ListOption? FindDbTypeOption(string? dbType)
    {
        var normalized = string.IsNullOrWhiteSpace(dbType) ? "Sqlite" : dbType;
        foreach (var option in AvailableDbTypes)
        {
            if (string.Equals(option.Value?.ToString(), normalized, System.StringComparison.Ordinal))
                return option;
        }

        return AvailableDbTypes.Count > 0 ? AvailableDbTypes[0] : DbTypes[0];
    }

    private void ApplySelectedDbTypeToConnection()
    {
        if (ConnectionInfo == null)
            return;

        var normalized = NormalizeDbType(SelectedDbType);
        // Returning when the type is unchanged keeps a port the user entered. Switching to Sqlite
        // leaves the port as it was.
        if (ConnectionInfo.DbType == normalized)
            return;

        ConnectionInfo.DbType = normalized;
        if (normalized == "MySql")
            ConnectionInfo.Port = 3306;
        else if (normalized == "Postgres")
            ConnectionInfo.Port = 5432;
    }

    /// <summary>
    /// Exits silently when there is no storage provider or no bound connection.
    /// </summary>
    private async void BrowseSqlitePath_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider || ConnectionInfo == null)
            return;

        var sqliteType = new FilePickerFileType(LocalizationService.Tr("Pickers.SqliteDatabase"))
        {
            Patterns = ["*.sqlite", "*.db", "*.sqlite3"]
        };

        // A destination may name a file that does not exist yet, so a save picker is used instead
        // of an open picker.
        if (IsDestination)
        {
            var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = LocalizationService.Tr("Pickers.SelectDestinationSqliteFile"),
                SuggestedFileName = LocalizationService.Tr("Pickers.SuggestedFileName"),
                DefaultExtension = "sqlite",
                FileTypeChoices = [sqliteType]
            });

            if (file != null)
                ConnectionInfo.SqlitePath = file.TryGetLocalPath() ?? file.Path.LocalPath;

            return;
        }

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = LocalizationService.Tr("Pickers.SelectSqliteFile"),
            AllowMultiple = false,
            FileTypeFilter = [sqliteType]
        });

        // A cancelled picker returns an empty list, which leaves SqlitePath unchanged.
        if (files.Count > 0)
            ConnectionInfo.SqlitePath = files[0].TryGetLocalPath() ?? files[0].Path.LocalPath;
    }
}
