/*
 * Shows SQL Server databases as tickable grid rows and turns those ticks back into a
 * DatabaseSelection. Load stores the saved selection and a connection factory. On first activation
 * RefreshAsync reads the list, and Fill rebuilds the rows, ticking them from the saved include and
 * exclude lists. Any row property change, and any AllUserDatabases change that fires the generated
 * hook, recomputes the summary and raises SelectionChanged. BuildSelection rebuilds the selection
 * from the ticks, or echoes the loaded lists while the grid is still empty.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;
using VelleTor.Desktop.Services;

namespace VelleTor.Desktop.ViewModels;

/// <summary>One row of the database grid.</summary>
public sealed partial class DatabaseItem : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public string Name { get; init; } = string.Empty;

    public bool IsSystem { get; init; }

    public string RecoveryModel { get; init; } = string.Empty;

    public string State { get; init; } = string.Empty;

    public string Size { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    /// <summary>Why the database is skipped — plain text.</summary>
    public string Note { get; init; } = string.Empty;

    /// <summary>
    /// True only for a ticked row with no skip note whose recovery model is not SIMPLE
    /// (case-insensitive). For example, a ticked FULL database with no note gives true, and a
    /// ticked SIMPLE one gives false.
    /// </summary>
    public bool LogBackupApplies => IsSelected && Note.Length == 0 && !string.Equals(RecoveryModel, "SIMPLE", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The database selection page.</summary>
public sealed partial class DatabasesEditorViewModel : EditorViewModel
{
    private readonly SqlSetupService _sql;
    /// <summary>
    /// Invoked on every refresh to get current connection options and a secret lookup. While it is
    /// null, RefreshAsync returns without reading anything.
    /// </summary>
    private Func<(SqlConnectionOptions Options, Func<string, Secret> SecretFor)>? _connection;
    /// <summary>
    /// The selection passed to Load. Fill uses it to decide the initial ticks, and BuildSelection
    /// falls back to it until rows exist.
    /// </summary>
    private DatabaseSelection _selection = new();

    [ObservableProperty]
    private bool allUserDatabases = true;

    [ObservableProperty]
    private string summary = string.Empty;

    public DatabasesEditorViewModel(SqlSetupService sql)
    {
        _sql = sql;
        JobName = string.Empty;
    }

    public ObservableCollection<DatabaseItem> Databases { get; } = new();

    /// <summary>Fires whenever the summary is updated, so the other tabs can follow.</summary>
    public event EventHandler? SelectionChanged;
    
    /// <summary>The full list from the last read — the other tabs reuse it.</summary>
    public IReadOnlyList<DatabaseInfo> KnownDatabases { get; private set; } = Array.Empty<DatabaseInfo>();

    /// <summary>Used only for messages.</summary>
    public string JobName { get; set; }

    /// <summary>
    /// Does not read databases. Assigning AllUserDatabases here fires OnAllUserDatabasesChanged
    /// when the value differs, which refreshes the summary.
    /// </summary>
    public void Load(DatabaseSelection selection, Func<(SqlConnectionOptions, Func<string, Secret>)>? connection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        _connection = connection;
        _selection = selection;
        AllUserDatabases = selection.AllUserDatabases;
    }

    public DatabaseSelection BuildSelection()
    {
        DatabaseSelection result = new() { AllUserDatabases = AllUserDatabases };

        // In all-user mode only the exceptions are recorded: unticked user databases become
        // exclusions and ticked system databases become inclusions.
        if (AllUserDatabases)
        {
            foreach (DatabaseItem item in Databases.Where(d => !d.IsSystem && !d.IsSelected))
            {
                result.Exclude.Add(item.Name);
            }

            foreach (DatabaseItem item in Databases.Where(d => d.IsSystem && d.IsSelected))
            {
                result.Include.Add(item.Name);
            }
        }
        else
        {
            foreach (DatabaseItem item in Databases.Where(d => d.IsSelected))
            {
                result.Include.Add(item.Name);
            }
        }

        // Until the page has been read, fall back to whatever was loaded.
        if (Databases.Count == 0)
        {
            // The result is replaced wholesale. Include and Exclude come from the loaded
            // selection, but the all-user flag comes from the current property.
            result = new() { AllUserDatabases = AllUserDatabases };
            foreach (string name in _selection.Include)
            {
                result.Include.Add(name);
            }

            foreach (string name in _selection.Exclude)
            {
                result.Exclude.Add(name);
            }
        }

        return result;
    }

    public override async Task ActivateAsync()
    {
        // Only an empty grid triggers a read, so returning to the page keeps the user's ticks.
        if (Databases.Count == 0)
        {
            await RefreshAsync();
        }
    }

    public IReadOnlyList<string> SelectedNames() => Databases.Where(d => d.IsSelected).Select(d => d.Name).ToList();

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await RunAsync(async () =>
        {
            if (_connection is null)
            {
                return;
            }

            (SqlConnectionOptions options, Func<string, Secret> secretFor) = _connection();
            Fill(await _sql.ListDatabasesAsync(options, secretFor, CancellationToken.None));
            ClearStatus();
        }, Ui.Get("Databases_Loading"));
    }

    public void Fill(IEnumerable<DatabaseInfo> list)
    {
        // Test databases are dropped before KnownDatabases is set, so other tabs never see them.
        // tempdb stays in KnownDatabases and is only kept out of the grid.
        List<DatabaseInfo> databases = DatabaseSelector.WithoutTestDatabases(list).ToList();
        KnownDatabases = databases; 
        // Detaching old rows stops discarded items from still recomputing the summary.
        foreach (DatabaseItem existing in Databases)
        {
            existing.PropertyChanged -= OnItemChanged;
        }

        Databases.Clear();

        // User databases come first (false sorts before true), then rows are ordered by name,
        // ignoring case.
        foreach (DatabaseInfo database in databases
            .Where(d => !string.Equals(d.Name, "tempdb", StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => d.IsSystem)
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            LocalizedMessage? skip = DatabaseSelector.SkipReason(database);
            // An exclusion always wins. Otherwise a row is ticked if explicitly included, or if it
            // is a user database in all-user mode. For example, with Exclude {"Sales"} in all-user
            // mode, Sales starts unticked, and master stays unticked unless it is in Include.
            bool selected = !_selection.Exclude.Contains(database.Name, StringComparer.OrdinalIgnoreCase)
                && (_selection.Include.Contains(database.Name, StringComparer.OrdinalIgnoreCase)
                    || (AllUserDatabases && !database.IsSystem));

            DatabaseItem item = new()
            {
                Name = database.Name,
                IsSystem = database.IsSystem,
                RecoveryModel = database.RecoveryModel.ToString(),
                State = database.StateDesc,
                Size = Formats.Size(database.TotalSizeBytes),
                SizeBytes = database.TotalSizeBytes ?? 0,
                Note = skip is null ? string.Empty : Ui.Message(skip),
                IsSelected = selected,
            };
            // The handler is attached after IsSelected is set in the initializer, so building rows
            // fires nothing; the single UpdateSummary after the loop covers them all.
            item.PropertyChanged += OnItemChanged;
            Databases.Add(item);
        }

        UpdateSummary();
    }

    [RelayCommand]
    private void SelectAll(bool selected)
    {
        // System rows keep their ticks. Each changed row fires OnItemChanged, so the summary is
        // recomputed once per changed row.
        foreach (DatabaseItem item in Databases.Where(d => !d.IsSystem))
        {
            item.IsSelected = selected;
        }
    }

    public override Task<bool> ValidateAsync()
    {
        // Fails only in list mode with nothing ticked; all-user mode passes even when every row is
        // unticked.
        if (!AllUserDatabases && !Databases.Any(d => d.IsSelected))
        {
            SetStatus(StatusKind.Error, Ui.Message(new LocalizedMessage("BKP-1001", new[] { JobName })));
            return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    private void OnItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => UpdateSummary();

    private void UpdateSummary()
    {
        // Rows that carry a skip note are counted apart from the backed-up ones. The second figure
        // counts selected, unnoted rows for which LogBackupApplies is true.
        int count = Databases.Count(d => d.IsSelected && d.Note.Length == 0);
        // Because LogBackupApplies already requires a ticked, unnoted row, this equals the rows
        // among count that are not SIMPLE.
        int withLog = Databases.Count(d => d.IsSelected && d.Note.Length == 0 && d.LogBackupApplies);
        int skipped = Databases.Count(d => d.IsSelected && d.Note.Length > 0);
        
        // Handlers run before Summary is reassigned below.
        SelectionChanged?.Invoke(this, EventArgs.Empty); 
        Summary = AllUserDatabases
            ? Ui.Format("Databases_SummaryAll", count, withLog)
            : Ui.Format("Databases_SummaryList", count, withLog);

        if (skipped > 0)
        {
            Summary += " " + Ui.Format("Databases_SummarySkipped", skipped);
        }
    }

    partial void OnAllUserDatabasesChanged(bool value)
    {
        UpdateSummary();
    }
}
