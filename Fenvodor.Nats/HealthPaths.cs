using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Fenvodor.Nats;

/// <summary>The answers of the health endpoints.</summary>
public static class HealthPaths
{
    /// <summary>200 with the text <c>ok</c>.</summary>
    public static ContentHttpResult Ok() => TypedResults.Text("ok");
}
