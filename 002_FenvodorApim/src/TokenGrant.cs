using System.Collections.Generic;
using System.Linq;

namespace Fenvodor.Apim;

/// <summary>
/// Everything one mechanism needs in order to obtain tokens from its issuer.
///
/// Endpoint is the address the request is sent to. Basic, when it is present, is
/// the credential used to authenticate to the issuer that is receiving the request.
/// Tls applies to the calls made to that issuer.
/// </summary>
public abstract record TokenGrant(System.Uri Endpoint, string? Basic)
{
    /// <summary>
    /// Tls is an init property outside the positional parameters, and it still takes part in the
    /// record's equality, just as Endpoint and Basic do.
    /// </summary>
    public UpstreamTls Tls { get; init; }

    /// The name the store gives to tokens it fetches by this mechanism.
    public abstract string Name { get; }

    /// What is presented as proof of an identity or use - a user assertion, a
    /// client secret - as opposed to the credentials used to ask for the token.
    public abstract string Credential { get; }

    /// What goes wrong when the issuer refuses, worded for the person fixing the
    /// configuration. Names the credential the gateway holds, never its value.
    public abstract string Advice { get; }

    /// <summary>
    /// Builds the body of one token request as of the given moment. Encode turns fields into that
    /// body; for example, ("grant_type", "client_credentials") and ("scope", "a b") give
    /// "grant_type=client_credentials&amp;scope=a%20b".
    /// </summary>
    public abstract string FormAt(System.DateTimeOffset now);

    /// <summary>
    /// The `application/x-www-form-urlencoded` encoding for a token request.
    /// </summary>
    public static string Encode(IEnumerable<KeyValuePair<string, string>> fields)
        => string.Join('&', fields.Select(field => System.Uri.EscapeDataString(field.Key)
            + '=' + System.Uri.EscapeDataString(field.Value)));
}
