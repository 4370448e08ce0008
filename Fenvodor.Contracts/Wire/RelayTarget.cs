namespace Fenvodor.Contracts.Wire;

/// <summary>The site gateway an API version's calls are relayed to, and its enrolments in the order they are asked.</summary>
public sealed record RelayTarget
{
    /// <summary>The gateway's uid.</summary>
    public string GatewayUid { get; init; } = "";

    /// <summary>The gateway's name.</summary>
    public string Gateway { get; init; } = "";

    /// <summary>The site enrolments that may answer.</summary>
    public string[] Candidates { get; init; } = [];
}
