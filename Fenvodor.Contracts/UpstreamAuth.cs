namespace Fenvodor.Contracts;

/// <summary>
/// How a gateway authenticates to an API version's upstream: <paramref name="Type"/> (<c>header</c>, <c>basic</c>,
/// <c>oidc</c> or <c>jwt-bearer</c>), its settings, and the extra fields of a token request.
/// </summary>
public sealed record UpstreamAuth(
    string Type,
    IReadOnlyDictionary<string, string>? Parameters,
    IReadOnlyDictionary<string, string>? AdditionalParameters);
