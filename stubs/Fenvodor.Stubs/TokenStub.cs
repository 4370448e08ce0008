// Stand-in for an outside server: an OAuth 2.0 token endpoint. It replaces the authorisation server an upstream's
// client_credentials or jwt-bearer settings name, so the gateway can fetch upstream tokens. Not part of the product.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Fenvodor.Stubs;

/// <summary>POST /token grants client_credentials (Basic, secret in the body, or client_assertion) and jwt-bearer.</summary>
internal static class TokenStub
{
    private const string JwtBearer = "urn:ietf:params:oauth:grant-type:jwt-bearer";
    private const string ClientAssertionType = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";

    public static async Task<int> RunAsync(string[] args)
    {
        var clientId = Stub.Required(args, "--client-id");
        var clientSecret = Stub.Required(args, "--client-secret");
        var publicKey = Stub.Of(args, "--public-key") is { } file ? KeyOf(File.ReadAllText(file)) : null;
        var handler = new JsonWebTokenHandler();
        var app = Stub.Http(args);

        // Null when the assertion is signed by the given key, is current and names this endpoint as its audience.
        async Task<string?> AssertionProblem(string assertion, string? issuer, string audience)
        {
            if (publicKey is null)
                return "no --public-key to check assertions with";

            var result = await handler.ValidateTokenAsync(assertion, new TokenValidationParameters
            {
                IssuerSigningKey = publicKey,
                ValidateIssuer = issuer is not null,
                ValidIssuer = issuer,
                ValidAudience = audience,
            });
            return result.IsValid ? null : $"{result.Exception.Message} (audience expected: {audience}, issuer: {issuer ?? "any"})";
        }

        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var authorization = request.Headers.Authorization.ToString();
            Console.WriteLine($"POST /token Authorization '{authorization}' form {string.Join('&', form.Select(field => $"{field.Key}={field.Value}"))}");

            var audience = $"{request.Scheme}://{request.Host}{request.Path}";
            var problem = form["grant_type"].ToString() switch
            {
                "client_credentials" when form.ContainsKey("client_assertion") =>
                    form["client_assertion_type"] != ClientAssertionType ? "client_assertion_type is not jwt-bearer"
                    : form["client_id"] != clientId ? "client_id differs"
                    : await AssertionProblem(form["client_assertion"].ToString(), clientId, audience),
                "client_credentials" when authorization.StartsWith("Basic ", StringComparison.Ordinal) =>
                    BasicProblem(authorization["Basic ".Length..], clientId, clientSecret),
                "client_credentials" =>
                    form["client_id"] == clientId && form["client_secret"] == clientSecret ? null : "client id or secret in the body differ",
                JwtBearer => await AssertionProblem(form["assertion"].ToString(), null, audience),
                var other => $"grant_type '{other}' is not granted here",
            };

            if (problem is not null)
            {
                Console.WriteLine($"  refused: {problem}");
                // Every refusal here is 401 with invalid_client, even an unknown grant_type or a
                // failed jwt-bearer assertion, and no WWW-Authenticate header is sent. OAuth 2.0
                // instead answers an unsupported grant type with 400 unsupported_grant_type and a
                // bad assertion grant with 400 invalid_grant, and a 401 after Basic credentials
                // must carry WWW-Authenticate.
                return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            Console.WriteLine($"  granted {token}");
            return Results.Json(new { access_token = token, expires_in = 3600, token_type = "Bearer" });
        });

        await app.RunAsync();
        return 0;
    }

    // The gateway escapes the id and secret before joining them with a colon.
    private static string? BasicProblem(string encoded, string clientId, string clientSecret)
    {
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)).Split(':', 2);
        return pair.Length == 2 && Uri.UnescapeDataString(pair[0]) == clientId && Uri.UnescapeDataString(pair[1]) == clientSecret
            ? null
            : "client id or secret in the Basic header differ";
    }

    // A PEM public (or private) key, RSA or EC.
    private static SecurityKey KeyOf(string pem)
    {
        try
        {
            var rsa = RSA.Create();
            rsa.ImportFromPem(pem);
            return new RsaSecurityKey(rsa);
        }
        catch (Exception error) when (error is ArgumentException or CryptographicException)
        {
            var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            return new ECDsaSecurityKey(ecdsa);
        }
    }
}
