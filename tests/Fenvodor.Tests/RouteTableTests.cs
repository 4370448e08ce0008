using System.Net;
using Xunit;

namespace Fenvodor.Tests;

/// <summary>Route tables the hub puts into wk-apim are served, and calls reach the upstream.</summary>
public sealed class RouteTableTests
{
    [Fact]
    public async Task TablePutIntoNatsIsServedAndReachesTheUpstream()
    {
        await using var upstream = await EchoUpstream.StartAsync();
        await using var gateway = await GatewayHost.StartAsync();
        var table = Hub.Table("rt-" + Guid.NewGuid().ToString("N")[..8], "shop.rt.test", upstream.Address);

        await Hub.PutTableAsync(table);

        var response = await gateway.WaitForAsync("shop.rt.test", "/orders/v1/ping?x=1", HttpStatusCode.OK);
        var echo = await EchoUpstream.ReadAsync(response);
        Assert.Equal("/ping", echo.GetProperty("path").GetString());
        Assert.Equal("?x=1", echo.GetProperty("query").GetString());
        Assert.Equal(HttpStatusCode.OK, (await gateway.Client.GetAsync("/readyz")).StatusCode);

        await Hub.DeleteAsync($"routetable.{table["gatewayUid"]}");
        await gateway.WaitForAsync("shop.rt.test", "/orders/v1/ping", HttpStatusCode.NotFound);
    }
}
