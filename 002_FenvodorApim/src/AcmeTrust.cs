using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Fenvodor.Apim;

/// <summary>
/// The certificates a site trusts a certificate authority by: its chains, and the HTTPS certificate of its
/// directory, must build to one of them. Revocation is not checked.
/// </summary>
public static class AcmeTrust
{
    /// <summary>Whether the chain, leaf first, builds to one of the trusted certificates.</summary>
    /// <exception cref="ApimTrustException">The chain or the trusted certificates are not readable PEM.</exception>
    public static bool EndsAt(string chainPem, string[] trust)
    {
        var chain = Read(chainPem, "chain");
        if (chain.Count == 0)
        {
            throw new ApimTrustException("The certificate authority's chain holds no certificate.");
        }

        using var builder = new X509Chain { ChainPolicy = PolicyOf(trust) };
        // The certificates after the leaf are the intermediates the authority sent with it.
        for (var i = 1; i < chain.Count; i++)
        {
            builder.ChainPolicy.ExtraStore.Add(chain[i]);
        }

        return builder.Build(chain[0]);
    }

    /// <summary>A handler whose HTTPS connections accept only a server certificate that builds to the trusted ones.</summary>
    /// <exception cref="ApimTrustException">The trusted certificates are not readable PEM.</exception>
    public static HttpMessageHandler Handler(string[] trust)
        => new SocketsHttpHandler { SslOptions = { CertificateChainPolicy = PolicyOf(trust) } };

    private static X509ChainPolicy PolicyOf(string[] trust)
    {
        var policy = new X509ChainPolicy
        {
            TrustMode = X509ChainTrustMode.CustomRootTrust,
            RevocationMode = X509RevocationMode.NoCheck,
        };

        foreach (var pem in trust)
        {
            policy.CustomTrustStore.AddRange(Read(pem, "trusted certificate"));
        }

        return policy;
    }

    private static X509Certificate2Collection Read(string pem, string what)
    {
        var certificates = new X509Certificate2Collection();

        try
        {
            certificates.ImportFromPem(pem);
        }
        catch (CryptographicException e)
        {
            throw new ApimTrustException($"The certificate authority's {what} is not readable PEM: {e.Message}", e);
        }

        return certificates;
    }
}
