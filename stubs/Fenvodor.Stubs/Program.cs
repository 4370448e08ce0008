// Stand-ins for outside servers (the platform hub, an OIDC issuer, an OAuth token endpoint, an upstream, an OTLP
// collector), for trying the gateway here. Not part of the product.
using Fenvodor.Stubs;

return args.FirstOrDefault() switch
{
    "hub" => await HubStub.RunAsync(args[1..]),
    "upstream" => await UpstreamStub.RunAsync(args[1..]),
    "oidc" => await OidcStub.RunAsync(args[1..]),
    "token" => await TokenStub.RunAsync(args[1..]),
    "ingest" => await IngestStub.RunAsync(args[1..]),
    "platform" => await PlatformStub.RunAsync(args[1..]),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("""
        fenvodor-stubs hub [--nats URL] init | put-table <file.json> | delete-table <gatewayUid>
                                      | put-cert <hostname> <chain.pem> <key.pem> | delete-cert <hostname>
                                      | stream <name> <subject> | status
        fenvodor-stubs upstream --port N [--reject-token T]
        fenvodor-stubs oidc --port N --cert-dir D
        fenvodor-stubs token --port N --client-id X --client-secret Y [--public-key file.pem]
        fenvodor-stubs ingest --port N --token T [--out file]
        fenvodor-stubs platform --enrolment E --tables DIR [--nats URL] [--directory URL] [--authority-trust pem]... [--client-authority FILE] [--refuse [part]] [--silent [part]]
        """);
    return 2;
}

namespace Fenvodor.Stubs
{
    /// <summary>The command line's options and the plain HTTP listener the stand-ins share.</summary>
    internal static class Stub
    {
        /// <summary>The value after <paramref name="name"/>, or null when it is absent.</summary>
        public static string? Of(string[] args, string name)
        {
            var at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        /// <summary>The value after <paramref name="name"/>; it must be given.</summary>
        public static string Required(string[] args, string name) =>
            Of(args, name) ?? throw new ArgumentException($"{name} is required.");

        /// <summary>The arguments that are neither an option nor an option's value.</summary>
        public static string[] Positional(string[] args) =>
            args.Where((arg, i) => !arg.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).ToArray();

        /// <summary>An application listening on http://127.0.0.1 at the <c>--port</c> given.</summary>
        public static WebApplication Http(string[] args)
        {
            var builder = Builder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{int.Parse(Required(args, "--port"))}");
            return builder.Build();
        }

        /// <summary>A web application builder that leaves the stand-in's own lines readable: ASP.NET Core logs only warnings.</summary>
        public static WebApplicationBuilder Builder()
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            return builder;
        }
    }
}
