namespace Fenvodor.Apim;

/// <summary>
/// What keeps the gateway's own outbound traffic off the platform it runs on: a
/// connection to an address only the platform is reachable at is refused at the
/// socket.
///
/// The same check runs on every guarded path, so token endpoints, hooks and
/// introspection are held to the same rule as a backend.
/// </summary>
public sealed class UpstreamGuardOptions
{
    /// <summary>
    /// The options are bound from this section. For example, setting
    /// Fenvodor:Apim:UpstreamGuard:RefuseLoopback to true refuses loopback for every guarded
    /// client.
    /// </summary>
    public const string Section = "Fenvodor:Apim:UpstreamGuard";

    /// <summary>
    /// The platform's own services, named by address and, optionally, the port they
    /// listen on - `nats:4222` rather than `nats`. Without a port, every port of the
    /// address is refused.
    /// </summary>
    public string[] ProtectedEndpoints { get; set; }

    /// <summary>
    /// Refuses the loopback addresses on every path; off by default, for deployments
    /// that call a backend on the same machine.
    /// </summary>
    public bool RefuseLoopback { get; set; }
}
