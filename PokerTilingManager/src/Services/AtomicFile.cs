using System.IO;

namespace PokerTilingManager.Services;

/// <summary>
/// Writes a file so that a reader sees either the old or the new content, never a half-written one.
/// </summary>
internal static class AtomicFile
{
    /// <summary>Writes a temporary file beside the target with writeTemporary, then replaces the target with it.</summary>
    internal static void Write(string path, Action<string> writeTemporary)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            writeTemporary(temporary);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>True when the file is gone afterwards, whether or not it existed.</summary>
    internal static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return !File.Exists(path);
        }
    }
}
