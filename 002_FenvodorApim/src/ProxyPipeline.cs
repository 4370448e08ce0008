using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenvodor.Apim;

public static class ProxyPipeline
{
    public static void Configure(IReverseProxyApplicationBuilder proxy)
    {
        ArgumentNullException.ThrowIfNull(proxy);

        // The access decision is made before the limits, so a caller never is told about a
        // limit it would not have been let past anyway, and before anything reads the body.
        proxy.Use(proxy.ApplicationServices.GetRequiredService<SubscriptionFilter>().InvokeAsync);
        proxy.Use(proxy.ApplicationServices.GetRequiredService<SubscriptionLimitStep>().InvokeAsync);
        proxy.Use(BodyLimitStep.InvokeAsync);

        // Sessions are pinned before load balancing picks a destination: pinning is the
        // thing that makes the balancing of a session predictable, so it has to come first.
        proxy.UseSessionAffinity();
        proxy.UseLoadBalancing();
        // Health is judged on the destination that balancing picked, so this comes after it.
        proxy.UsePassiveHealthChecks();

        // Last, once a destination has been picked.
        proxy.Use(CallerCookiesStep.InvokeAsync);
    }
}
