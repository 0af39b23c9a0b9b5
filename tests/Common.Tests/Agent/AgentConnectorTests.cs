/*
 * Plays the agent on a loopback TCP port. It accepts one connection, reads the request and replies
 * with a failure in JSON, then checks that ReloadApiSettings turns Success and ResultMessage into
 * the response's Success and Message.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mindscape.SyroRia.Common.Agent;
using Xunit;

namespace Common.Tests.Agent;

public class AgentConnectorTests
{
    [Fact]
    public async Task ReloadApiSettingsShowsTheMessageTheAgentSends()
    {
        // Port 0 lets the system pick a free port, which LocalEndpoint then reports for the
        // connector.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var agent = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // The request is read before the reply is sent, but its content is not checked.
            await stream.ReadAsync(new byte[64]);
            var reply = Encoding.UTF8.GetBytes("{\"Success\": false, \"ResultMessage\": \"Invalid API Key\"}");
            await stream.WriteAsync(reply);
        });

        // The call is synchronous, so the reply comes from the task started above while it waits.
        var response = new AgentConnector(((IPEndPoint)listener.LocalEndpoint).Port).ReloadApiSettings();
        await agent;
        listener.Stop();

        Assert.False(response.Success);
        Assert.Equal("Invalid API Key", response.Message);
    }
}
