// Stand-in for an outside server: an upstream API behind the gateway. It replaces the backend a route's cluster
// points at by echoing what arrived, and can refuse one bearer token with 401. Not part of the product.
namespace Fenvodor.Stubs;

/// <summary>Echoes each request as JSON: method, path, query, headers and body.</summary>
internal static class UpstreamStub
{
    public static async Task<int> RunAsync(string[] args)
    {
        var rejected = Stub.Of(args, "--reject-token");
        var app = Stub.Http(args);

        app.Run(async context =>
        {
            var request = context.Request;
            using var reader = new StreamReader(request.Body);
            var body = await reader.ReadToEndAsync();
            var credential = request.Headers.Authorization.ToString().Split(' ', 2).ElementAtOrDefault(1);
            Console.WriteLine($"{request.Method} {request.Path}{request.QueryString} ({body.Length} chars)");

            if (rejected is not null && credential == rejected)
            {
                Console.WriteLine("  refused the named token with 401");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            await context.Response.WriteAsJsonAsync(new
            {
                method = request.Method,
                path = request.Path.Value,
                query = request.QueryString.Value,
                headers = request.Headers.ToDictionary(header => header.Key, header => header.Value.ToString()),
                body,
            });
        });

        await app.RunAsync();
        return 0;
    }
}
