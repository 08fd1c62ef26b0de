/*
 * Asks for a licence at a free local port where nothing listens, with a product code that has
 * never been cached, and expects a refusal marked as a connectivity failure.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MidaNex.Tests;

public class AuthServiceTests
{
    [Fact]
    public void Authorize_without_an_answer_or_a_cache_refuses_as_a_connectivity_failure()
    {
        // Port 0 lets the system pick a free port. Stopping the listener frees that port again, so
        // no server answers there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var result = AuthService.Authorize(new PluginConfig
        {
            ProductCode = "NO_CACHE_" + Guid.NewGuid().ToString("N"),
            PluginCode = "DEMO_HELLO",
            AuthBaseUrl = "http://127.0.0.1:" + port
        });

        Assert.False(result.Success);
        Assert.True(result.ConnectivityFailure);
        Assert.Empty(result.GrantedFeatures);
    }
}
