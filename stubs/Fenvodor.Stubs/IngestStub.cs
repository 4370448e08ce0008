// Stand-in for an outside server: an OTLP/HTTP collector. It replaces the telemetry backend the gateway exports
// traces, metrics and logs to, checking its bearer token and recording what arrived. Not part of the product.
namespace Fenvodor.Stubs;

/// <summary>Takes POST /v1/traces, /v1/metrics and /v1/logs with <c>Authorization: Bearer --token</c>, prints each
/// arrival's path, size and content type, and appends its raw body to <c>--out</c> when given.</summary>
internal static class IngestStub
{
    public static async Task<int> RunAsync(string[] args)
    {
        var expected = "Bearer " + Stub.Required(args, "--token");
        var output = Stub.Of(args, "--out");
        var gate = new Lock();
        var app = Stub.Http(args);

        foreach (var signal in new[] { "traces", "metrics", "logs" })
        {
            app.MapPost("/v1/" + signal, async (HttpRequest request) =>
            {
                if (request.Headers.Authorization != expected)
                {
                    Console.WriteLine($"{request.Path} refused: Authorization '{request.Headers.Authorization}'");
                    return Results.StatusCode(StatusCodes.Status401Unauthorized);
                }

                using var buffer = new MemoryStream();
                await request.Body.CopyToAsync(buffer);
                Console.WriteLine($"{request.Path} {buffer.Length} bytes {request.ContentType}");

                if (output is not null)
                {
                    lock (gate)
                        File.AppendAllBytes(output, buffer.ToArray());
                }

                // An empty export response, in the request's encoding.
                return request.ContentType?.StartsWith("application/json") == true
                    ? Results.Text("{}", "application/json")
                    : Results.Bytes([], "application/x-protobuf");
            });
        }

        await app.RunAsync();
        return 0;
    }
}
