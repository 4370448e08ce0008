using System.Net;

namespace Fenvodor.Apim;

/// <summary>The address the caller reached this instance by: the nearest
/// network address the instance saw, the nearest proxy's where one stands in
/// front of the caller.</summary>
/// <param name="Address">The address.</param>
public sealed record CallerFrontFeature(IPAddress Address)
{
}
