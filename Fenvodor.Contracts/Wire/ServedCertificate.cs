namespace Fenvodor.Contracts.Wire;

/// <summary>
/// A hostname's serving certificate: its PEM chain, leaf first, and its PEM key. Kept at
/// <c>servercert.&lt;encoded hostname&gt;</c> and in a site's <c>servercert-*.json</c> files.
/// </summary>
public sealed record ServedCertificate(string Hostname, string Chain, string Key);
