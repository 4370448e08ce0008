namespace Fenvodor.Apim;

/// <summary>Reads a request body into memory, up to a limit.</summary>
public static class RequestBody
{
    /// <summary>
    /// Reads at most one byte more than <paramref name="limit"/>, so a body larger than the limit is
    /// seen as such without being read whole. A limit of zero or less reads nothing.
    /// </summary>
    public static async Task<byte[]> ReadUpToAsync(Stream body, long limit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(body);

        if (limit <= 0)
        {
            return [];
        }

        using var kept = new MemoryStream();
        var buffer = new byte[16 * 1024];
        var most = limit + 1;

        // A BadHttpRequestException of the server, such as a body beyond its own limit, passes through.
        while (kept.Length < most)
        {
            var read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, most - kept.Length)), cancellationToken);
            if (read == 0)
            {
                break;
            }

            kept.Write(buffer, 0, read);
        }

        return kept.ToArray();
    }
}
