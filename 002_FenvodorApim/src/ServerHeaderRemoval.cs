using Microsoft.Net.Http.Headers;
using Yarp.ReverseProxy.Transforms;

namespace Fenvodor.Apim;

/// <summary>Removes the <c>Server</c> header the backend wrote on a proxied response.</summary>
public static class ServerHeaderRemoval
{
    /// <summary>
    /// Removes the <c>Server</c> header the backend wrote on a proxied response, whatever the
    /// response's status.
    /// </summary>
    public static Microsoft.Extensions.DependencyInjection.IReverseProxyBuilder WithoutServerHeader(this Microsoft.Extensions.DependencyInjection.IReverseProxyBuilder proxy)
    {
        return proxy.AddTransforms(transforms =>
        {
            // ResponseCondition.Always removes the header from error responses as well as
            // successful ones, so no status the backend returns exposes it.
            transforms.AddResponseHeaderRemove(HeaderNames.Server, Yarp.ReverseProxy.Transforms.ResponseCondition.Always);
        });
    }
}
