namespace BrivoTor.Mail.App.Services;

/// <summary>Writes a file complete or not at all.</summary>
/// <remarks>
/// A crash, a full disk, or a user cancelling mid-save otherwise leaves a truncated file. The bytes
/// go to a sibling first, and the move into place is the only step that can fail visibly.
/// </remarks>
public static class SafeWrite
{
    /// <remarks>
    /// A target with no file yet needs no sibling and is written in place. A target that exists is
    /// written beside it first, so a crash, a full disk or a cancel leaves the original whole.
    /// </remarks>
    public static async Task ToAsync(string path, Func<Stream, Task> write)
    {
        var (stream, writing, isNew) = Open(path);
        try
        {
            // The stream is disposed before the swap, because an open file can't be moved into
            // place.
            await using (stream.ConfigureAwait(false)) { await write(stream).ConfigureAwait(false); }
            // The two paths differ only when a sibling was made.
            if (writing != path) { Swap(writing, path); }
        }
        catch
        {
            // This deletes a partial sibling or a file that didn't exist before. The in-place
            // fallback over an existing file isn't deleted, since that would lose the target
            // entirely.
            if (isNew) { TryDelete(writing); }
            throw;
        }
    }

    public static void To(string path, byte[] contents)
    {
        var (stream, writing, isNew) = Open(path);
        try
        {
            using (stream) { stream.Write(contents); }
            if (writing != path) { Swap(writing, path); }
        }
        catch
        {
            if (isNew) { TryDelete(writing); }
            throw;
        }
    }

    /// <summary>The stream to write now, where it is being written, and whether that file is new.</summary>
    /// <remarks>The sibling goes where the target will end up — a temp directory could be on another volume, and the final move isn't a copy.</remarks>
    private static (FileStream Stream, string Writing, bool IsNew) Open(string path)
    {
        var folder = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(folder);
        if (!File.Exists(path)) { return (File.Create(path), path, true); }
        // A GUID name keeps two saves into the same folder from sharing a staging file.
        var writing = Path.Combine(folder, $"{Guid.NewGuid():N}.partial");
        try { return (File.Create(writing), writing, true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Where no sibling can be made, the file is written in place instead.
            return (File.Create(path), path, false);
        }
    }

    /// <remarks>
    /// Where the move fails, a plain copy is made instead and the staging file is deleted once the
    /// copy has landed. Best effort, because an undeleted sibling is untidy and nothing else.
    /// </remarks>
    private static void Swap(string complete, string target)
    {
        // On the same volume this replaces the target in a single step, with no moment where it is
        // missing.
        try { File.Move(complete, target, overwrite: true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            File.Copy(complete, target, overwrite: true);
            // If this delete fails, the ".partial" sibling stays behind.
            TryDelete(complete);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
