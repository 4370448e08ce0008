// Stand-in for an outside server: an OpenID Connect issuer. It replaces the identity provider whose tokens the
// gateway checks for "oidc" subscriptions: HTTPS discovery, a JWKS and a way to mint tokens. Not part of the product.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Fenvodor.Stubs;

/// <summary>An issuer at https://127.0.0.1:port with a self-made certificate, written to <c>--cert-dir</c>/oidc.pem
/// for the gateway to trust through SSL_CERT_FILE.</summary>
internal static class OidcStub
{
    public static async Task<int> RunAsync(string[] args)
    {
        var port = int.Parse(Stub.Required(args, "--port"));
        var directory = Stub.Required(args, "--cert-dir");
        var issuer = $"https://127.0.0.1:{port}";

        using var certificate = SelfMade();
        Directory.CreateDirectory(directory);
        var pem = Path.Combine(directory, "oidc.pem");
        await File.WriteAllTextAsync(pem, certificate.ExportCertificatePem() + "\n");
        Console.WriteLine($"issuer {issuer}; its certificate is in {pem}");

        using var signing = RSA.Create(2048);
        var key = new RsaSecurityKey(signing) { KeyId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() };
        var handler = new JsonWebTokenHandler { SetDefaultTimesOnTokenCreation = false };

        var builder = Stub.Builder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();

        app.MapGet("/.well-known/openid-configuration", () => new
        {
            issuer,
            jwks_uri = issuer + "/jwks",
            token_endpoint = issuer + "/token",
            id_token_signing_alg_values_supported = new[] { SecurityAlgorithms.RsaSha256 },
        });

        app.MapGet("/jwks", () =>
        {
            var parameters = signing.ExportParameters(false);
            return new
            {
                keys = new[]
                {
                    new { kty = "RSA", use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = key.KeyId,
                          n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent) },
                },
            };
        });

        // POST /token?aud=A[&sub=S][&ttl=seconds]; a ttl below -300 mints a token expired beyond the usual 5-minute skew.
        app.MapPost("/token", (string aud, string? sub, int? ttl) =>
        {
            var now = DateTime.UtcNow;
            var claims = new Dictionary<string, object>();
            if (sub is not null)
                claims["sub"] = sub;

            var token = handler.CreateToken(new SecurityTokenDescriptor
            {
                Issuer = issuer,
                Audience = aud,
                IssuedAt = now,
                Expires = now.AddSeconds(ttl ?? 600),
                Claims = claims,
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
            });
            Console.WriteLine($"minted a token for aud '{aud}', sub '{sub}', kid {key.KeyId}, {ttl ?? 600} s");
            return Results.Text(token);
        });

        await app.RunAsync();
        return 0;
    }

    /// <summary>A certificate for 127.0.0.1 and localhost, signed by its own key.</summary>
    private static X509Certificate2 SelfMade()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
    }
}
