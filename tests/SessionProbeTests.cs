/*
 * Checks that an open loopback connection from a process named rustdesk appears in the TCP table
 * under that process's id. It also checks that SessionProbe counts the process without reporting a
 * likely session.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ELTEVEX.RemoteSupport.Tests;

public class SessionProbeTests
{
    [Fact]
    public void ClientLoopbackConnectionIsSeenButIsNoSession()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string script = Path.Combine(Directory.CreateTempSubdirectory("eltevex-probe-").FullName, "rustdesk");
        // bash opens a socket to the given port on descriptor 3. The read keeps the process and
        // connection alive for up to 30 seconds, until Kill.
        File.WriteAllText(script, "#!/bin/bash\nexec 3<>/dev/tcp/127.0.0.1/$1\nread -r -t 30 line <&3\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var client = Process.Start(script, port.ToString());
        try
        {
            // Accepting first makes sure the connection is established before the table is read.
            using var accepted = listener.AcceptTcpClient();

            var rows = Native.GetEstablishedTcpConnections();
            Assert.Contains(rows, r => r.RemotePort == port && r.OwningPid == client.Id && IPAddress.IsLoopback(r.RemoteAddress));

            var probe = SessionProbe.Probe();
            Assert.False(probe.ProbeFailed, probe.Detail);
            Assert.False(probe.LikelyActive, probe.Detail);
            Assert.Contains("(1 rustdesk process(es), ", probe.Detail);
        }
        finally
        {
            // This runs even when an assertion fails, so the script process and its folder never
            // outlive the test.
            client.Kill();
            Directory.Delete(Path.GetDirectoryName(script)!, recursive: true);
        }
    }
}
