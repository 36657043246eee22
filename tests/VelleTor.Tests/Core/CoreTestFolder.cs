/*
 * Gives each test a fresh temporary directory; Dispose deletes it recursively and ignores
 * IOException, so a file still held open does not fail the test.
 */
namespace VelleTor.Tests.Core;

/// <summary>A temporary data root, removed after the test.</summary>
internal sealed class CoreTestFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("velletor-core-").FullName;

    public string File(string name) => Path.Combine(Root, name);

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
    }
}
