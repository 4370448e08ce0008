namespace Fenvodor.Contracts.Wire;

/// <summary>A gateway whose relayed calls to one API version this gateway takes.</summary>
public sealed record RelayAdmission
{
    /// <summary>The sending gateway's uid.</summary>
    public string SenderUid { get; init; } = "";

    /// <summary>The sending gateway's name.</summary>
    public string Sender { get; init; } = "";

    /// <summary>The project's uid.</summary>
    public string ProjectUid { get; init; } = "";

    /// <summary>The API's uid.</summary>
    public string ApiUid { get; init; } = "";

    /// <summary>The version's name.</summary>
    public string Version { get; init; } = "";
}
