using VelleTor.Core.Config;
using VelleTor.Core.Security;

namespace VelleTor.Core.Hosting;

/// <summary>Ein zu behandelnder Bestandteil: Posten + Pfad auf dem Datentraeger.</summary>
public sealed record ResetEntry(ResetItem Item, string Path);

/// <summary>
/// Der REINE Plan des Service-Resets (`sdl service reset`): was geloescht wird, was
/// BEWUSST NICHT, und der Name des Geheimnisses, das beim Loeschen aufgeloest werden muss.
///
/// "Pure first, IO last": wieviel Platz ein Entladen-Moment frei macht,
/// bekommt der gewaehlte Preset ohne auch nur eine Datei anzufassen — die Tasten
/// `x` und `R` im Cockpit brauchen diese Frage VOR jeder Entscheidung, der Apply-Pfad danach
/// fragt NUR diesen Plan. Eine Haelfte buendelt nie.
/// </summary>
public sealed record ResetPlan(
    IReadOnlyList<ResetEntry> Delete,
    IReadOnlyList<ResetEntry> Keep,
    string EncryptionKeySecret,
    bool SecretsUnreadable = false)
{
    /// <summary>
    /// Matches on the item only; the path of the entry does not matter.
    /// </summary>
    public bool Deletes(ResetItem item) => Delete.Any(e => e.Item == item);
}
