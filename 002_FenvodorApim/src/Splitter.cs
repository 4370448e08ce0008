/*
 * Builds the splitter's slim web host with JSON console logging, keeps the hosting and Kestrel log
 * categories at Warning, and registers splitter listeners on the addresses taken from the builder.
 * It then maps a liveness probe that always answers and a readiness probe that answers 503 once
 * the shared SplitterStop reports stopping.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Fenvodor.Nats;

namespace Fenvodor.Apim;

/// <summary>
/// The splitter role's web application.
/// </summary>
public static class Splitter
{
    /// <summary>
    /// The splitter's command name.
    /// </summary>
    public const string Command = "splitter";

    /// <summary>
    /// Builds the splitter's web application, which serves `/healthz` and `/readyz`.
    /// </summary>
    public static WebApplication CreateWebApplication(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var urls = HostingAddresses.Take(builder);

        builder.Logging.ClearProviders().AddJsonConsole();
        LogCategoryFloors.KeepLogCategoryAtWarning(builder.Services, "Microsoft.AspNetCore.Hosting.Diagnostics");
        LogCategoryFloors.KeepLogCategoryAtWarning(builder.Services, "Microsoft.AspNetCore.Server.Kestrel");
        builder.Services.AddSplitterListeners(urls);

        // Runs after the defaults are registered and before Build, so the caller's registrations
        // come after them.
        configure?.Invoke(builder);

        var app = builder.Build();

        app.MapGet("/healthz", HealthPaths.Ok);

        // Resolved once from the built container; the readiness handler reads its Stopping flag on
        // each request.
        var stop = app.Services.GetRequiredService<SplitterStop>();

        app.MapGet("/readyz", () => stop.Stopping
            ? TypedResults.Text("stopping", statusCode: StatusCodes.Status503ServiceUnavailable)
            : TypedResults.Text("ready"));

        return app;
    }
}
