using System.Runtime.InteropServices;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// Copies a repair script to the clipboard. Empty text does nothing.
/// </summary>
internal static class ScriptClipboard
{
    public static void Copy(string text)
    {
        // Guard matches ScriptClipboard's contract: empty text is not copied.
        if (text.Length == 0)
        {
            return;
        }

        try
        {
            // SetText can throw COMException while another process holds the clipboard; it is
            // swallowed so a copy click never crashes.
            System.Windows.Clipboard.SetText(text);
        }
        catch (COMException)
        {
            // Another process owns the clipboard right now; nothing to copy.
        }
    }
}
