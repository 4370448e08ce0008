namespace Fenvodor.Contracts;

/// <summary>
/// Writes a file whole or not at all: the content goes to an owner-only temporary file beside it, which then
/// replaces it. Failures surface only as <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/>.
/// </summary>
public static class AtomicFile
{
    /// <summary>Writes <paramref name="content"/> as UTF-8 to <paramref name="path"/>.</summary>
    public static void WriteOwnerOnly(string path, string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var temporary = TemporaryOf(path);
        try
        {
            using (var stream = new FileStream(temporary, Options()))
            {
                stream.Write(System.Text.Encoding.UTF8.GetBytes(content));
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            Forget(temporary);
            throw;
        }
    }

    /// <summary>Writes <paramref name="content"/> to <paramref name="path"/>.</summary>
    public static async Task WriteOwnerOnlyAsync(string path, byte[] content, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(content);
        var temporary = TemporaryOf(path);
        try
        {
            await using (var stream = new FileStream(temporary, Options()))
            {
                await stream.WriteAsync(content, ct);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            Forget(temporary);
            throw;
        }
    }

    private static string TemporaryOf(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        return $"{path}.{Guid.NewGuid():N}.tmp";
    }

    // Created new and readable by the owner alone; on Windows the file takes the owner-only directory's access.
    private static FileStreamOptions Options()
    {
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        return options;
    }

    private static void Forget(string temporary)
    {
        try
        {
            File.Delete(temporary);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // The leftover is harmless: readers never look at temporary names.
        }
    }
}
