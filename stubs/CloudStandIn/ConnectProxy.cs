/*
 * Part of the cloud stand-in: the HTTPS proxy that the clients are pointed at (HTTPS_PROXY). It
 * answers each CONNECT with 200 and pipes the tunnel to the stand-in's own HTTPS port, whatever
 * host was asked for, so the TLS handshake (and its SNI) reaches Kestrel.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CloudStandIn;

public static class ConnectProxy
{
    public static async Task RunAsync(int proxyPort, int httpsPort, ILogger logger, CancellationToken stopping)
    {
        var listener = new TcpListener(IPAddress.Loopback, proxyPort);
        listener.Start();
        using var registration = stopping.Register(listener.Stop);
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stopping);
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                return;
            }

            _ = Task.Run(() => TunnelAsync(client, httpsPort, logger));
        }
    }

    private static async Task TunnelAsync(TcpClient client, int httpsPort, ILogger logger)
    {
        using (client)
        {
            var downstream = client.GetStream();
            var head = await ReadHeadAsync(downstream);
            // Anything but CONNECT gets 405 here, while an HTTP proxy would forward a plain
            // request to its target.
            if (!head.StartsWith("CONNECT ", StringComparison.Ordinal))
            {
                logger.LogWarning("Proxy refused a request that is not CONNECT: {Line}", head.Split('\r')[0]);
                await downstream.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                return;
            }

            using var upstreamClient = new TcpClient();
            await upstreamClient.ConnectAsync(IPAddress.Loopback, httpsPort);
            var upstream = upstreamClient.GetStream();
            await downstream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            await Task.WhenAny(downstream.CopyToAsync(upstream), upstream.CopyToAsync(downstream));
        }
    }

    private static async Task<string> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var buffer = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await stream.ReadAsync(buffer) == 1)
        {
            head.Append((char)buffer[0]);
        }

        return head.ToString();
    }
}
