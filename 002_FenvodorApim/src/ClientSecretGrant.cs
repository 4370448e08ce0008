using Fenvodor.Contracts;

using static Fenvodor.Contracts.UpstreamSettings;

namespace Fenvodor.Apim;

/// <summary>
/// The backend exchange an API version describes with its own client id and secret, by either credential
/// presentation: the secret as a Basic header (nothing sensitive in the form) or in the form body.
/// </summary>
public sealed record ClientSecretGrant(Uri Endpoint, string Basic, string Form) : TokenGrant(Endpoint, Basic)
{
    /// <see cref="TokenGrant.FormAt"/>.
    public override string FormAt(DateTimeOffset now)
    {
        // The same form is sent on every exchange; nothing here depends on the clock.
        return Form;
    }

    public override string Name
    {
        get
        {
            return "client credentials";
        }
    }

    public override string Credential
    {
        get
        {
            return "client credentials";
        }
    }

    public override string Advice
    {
        get
        {
            return "Check the API version's client id and secret.";
        }
    }
}
