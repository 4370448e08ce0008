using Fenvodor.Contracts;

namespace Fenvodor.Nats;

/// <summary>The <c>--version</c> argument.</summary>
public static class VersionFlag
{
    /// <summary>On <c>--version</c>, writes <c>{serviceName} {product version}</c> and returns true.</summary>
    public static bool TryWrite(string[] args, string serviceName, TextWriter output)
    {
        if (!args.Contains("--version"))
        {
            return false;
        }

        output.WriteLine($"{serviceName} {FenvodorVersion.Product}");
        return true;
    }
}
