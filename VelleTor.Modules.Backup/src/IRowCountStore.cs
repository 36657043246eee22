using System.Text.Json;
using System.Text.Json.Serialization;
using VelleTor.Core;

namespace VelleTor.Modules.Backup;

/// <summary>Reader of the row counts: given the package's file name, returns the baseline or <c>null</c> (absence is normal, not an error).</summary>
public interface IRowCountStore
{
    /// <summary>
    /// A null result means no baseline exists, and callers must treat that as normal.
    /// </summary>
    Task<RowCountRecord?> ReadAsync(string sdlbFileName, CancellationToken cancellationToken = default);
}
