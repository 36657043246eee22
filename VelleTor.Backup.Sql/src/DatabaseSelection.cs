using VelleTor.Core.Localization;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Criterio di selezione dei database da processare.
/// </summary>
public sealed class DatabaseSelection
{
    /// <summary>
    /// Se <c>true</c> e <see cref="Include"/> è vuota, vengono presi tutti i database
    /// utente (esclusi quelli di sistema e gli snapshot). È il default dello Use Case.
    /// </summary>
    public bool AllUserDatabases { get; set; } = true;

    /// <summary>
    /// Database esplicitamente richiesti. Se non vuoto e <see cref="AllUserDatabases"/>
    /// è <c>false</c>, vengono presi <i>solo</i> questi (la selezione esplicita non
    /// disabilita le verifiche di <see cref="DatabaseSelector.SkipReason"/>).
    /// Se <see cref="AllUserDatabases"/> è <c>true</c>, sono ulteriori
    /// da includere oltre a quelli trovati automaticamente.
    /// </summary>
    public IList<string> Include { get; init; } = new List<string>();

    /// <summary>Database da escludere anche se altrimenti selezionati.</summary>
    public IList<string> Exclude { get; init; } = new List<string>();
}

/// <summary>Motivo di scarto di un database, con messaggio localizzabile.</summary>
public sealed record SkippedDatabase(string Name, LocalizedMessage Reason);

/// <summary>Esito di <see cref="DatabaseSelector.Select"/>.</summary>
public sealed record DatabaseSelectionResult(
    IReadOnlyList<DatabaseInfo> Selected,
    IReadOnlyList<SkippedDatabase> Skipped);

/// <summary>
/// Applica le regole del diagramma Use Case sulla lista dei database restituita da SQL Server:
/// esclude quelli non operativi, tempdb e snapshot, registrando il motivo di ogni scarto.
/// Puro — la lettura effettiva delle DMV è in <see cref="DatabaseDiscovery"/>.
/// </summary>
public static class DatabaseSelector
{
    public static DatabaseSelectionResult Select(
        IEnumerable<DatabaseInfo> databases,
        DatabaseSelection selection)
    {
        ArgumentNullException.ThrowIfNull(databases);
        ArgumentNullException.ThrowIfNull(selection);

        var include = ToSet(selection.Include);
        include.RemoveWhere(RestoreTestName.IsTestName);  // mai includibile (vedi WithoutTestDatabases)
        var exclude = ToSet(selection.Exclude);

        var all = WithoutTestDatabases(databases).ToList();

        var selected = new List<DatabaseInfo>();
        var skipped = new List<SkippedDatabase>();

        foreach (var db in all.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (exclude.Contains(db.Name))
            {
                continue;  // nessuno scarto registrato: esclusione esplicita utente
            }

            bool wanted = include.Contains(db.Name)
                || (selection.AllUserDatabases && !db.IsSystem && !db.IsSnapshot);

            if (!wanted)
            {
                continue;  // non richiesto: nessuno scarto registrato (non era candidato)
            }

            LocalizedMessage? reason = SkipReason(db);

            if (reason is null)
            {
                selected.Add(db);
            }
            else
            {
                skipped.Add(new SkippedDatabase(db.Name, reason));
            }
        }

        // Database richiesti esplicitamente ma non esistenti: segnali di configurazione errata.
        foreach (var missing in include
            .Where(n => !exclude.Contains(n)
                && !all.Any(d => string.Equals(d.Name, n, StringComparison.OrdinalIgnoreCase)))
            .Order(StringComparer.OrdinalIgnoreCase))
        {
            skipped.Add(new SkippedDatabase(missing,
                new LocalizedMessage("SQL-2010", missing)));
        }

        return new DatabaseSelectionResult(selected, skipped);
    }

    /// <summary>
    /// I database temporanei di test del restore (creati da
    /// <see cref="RestoreOperation"/>) vengono trattati come assenti in
    /// discovery/selezione: restano nel DB per tutto il tempo del test (non più
    /// drop-late) e vanno nascosti ovunque, altrimenti Repair/AG/backup li
    /// "selezionerebbero" come database reali. Unico punto di hide: i call-site
    /// di <see cref="DatabaseDiscovery"/> usano questo helper.
    /// </summary>
    public static IEnumerable<DatabaseInfo> WithoutTestDatabases(IEnumerable<DatabaseInfo> databases)
    {
        ArgumentNullException.ThrowIfNull(databases);
        return databases.Where(d => !RestoreTestName.IsTestName(d.Name));
    }

    /// <summary>
    /// Motivo di scarto di un database, o <c>null</c> se è selezionabile per il backup.
    /// Le condizioni corrispondono ai guard del diagramma (<i>skip tempdb</i>,
    /// <i>skip snapshot</i>, <i>offline/suspect</i>, <i>standby</i>, <i>SINGLE_USER / in uso</i>,
    /// <i>replica AG non preferita per il backup</i>).
    /// </summary>
    /// <remarks>
    /// Modello (DatabaseId 3) è permesso: pur essendo di sistema, non ha
    /// recovery SIMPLE garantito e può contenere oggetti user creati dal DBA.
    /// L'utente può filtrarlo via <see cref="DatabaseSelection.Exclude"/>.
    /// </remarks>
    public static LocalizedMessage? SkipReason(DatabaseInfo db)
    {
        ArgumentNullException.ThrowIfNull(db);

        if (db.IsTempDb)
        {
            return new LocalizedMessage("SQL-2014", db.Name);
        }

        if (db.IsSnapshot)
        {
            return new LocalizedMessage("SQL-2013", db.Name);
        }

        if (!db.IsOnline)
        {
            return new LocalizedMessage("SQL-2007", db.Name, db.StateDesc);
        }

        if (db.IsInStandby)
        {
            return new LocalizedMessage("SQL-2008", db.Name);
        }

        if (string.Equals(db.UserAccessDesc, "SINGLE_USER", StringComparison.Ordinal))
        {
            return new LocalizedMessage("SQL-2012", db.Name);
        }

        // Availability Group: il BACKUP va fatto dalla replica preferita,
        // quindi le altre repliche vengono scartate dal batch.
        if (db.IsAvailabilityGroupMember && !db.IsPreferredBackupReplica)
        {
            return new LocalizedMessage("SQL-2009", db.Name);
        }

        return null;
    }

    private static HashSet<string> ToSet(IEnumerable<string> names)
        => (names ?? Array.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
