/*
 * Judges, without changing anything, whether a support session is probably in progress. It matches
 * the client's running processes and the resolved relay addresses against a snapshot of
 * established IPv4 TCP connections. Probe returns on the first connection matching either rule. It
 * reports unknown rather than no session when the table reads as empty while client processes run,
 * or when an exception occurs.
 */
using System.Diagnostics;
using System.Net;

namespace ELTEVEX.RemoteSupport;

/// <summary>
/// Best-effort read-only detection of an active remote session.
///
/// A rustdesk.exe process with an established connection to anything other than loopback
/// or the ID server's registration ports, or any established connection to the support
/// relay, counts as a likely session. A connection whose remote is loopback (127.0.0.1)
/// is RustDesk's local IPC to its service, not a session.
/// </summary>
internal static class SessionProbe
{
    public sealed record ProbeResult(
        bool LikelyActive,
        string Detail,
        bool ProbeFailed);

    /// <summary>
    /// Probes. On any error returns LikelyActive=false + ProbeFailed=true so callers can
    /// distinguish "no session" (proceed after delay) from "unknown".
    /// </summary>
    public static ProbeResult Probe()
    {
        try
        {
            // 1. Collect every rustdesk.exe process.
            var pidsToWatch = new HashSet<int>();

            // The name is given without the .exe extension, and each Process is disposed right
            // after its id is read.
            foreach (var p in Process.GetProcessesByName("rustdesk"))
            {
                using (p)
                {
                    // During a support session multiple rustdesk processes may exist
                    // (service + GUI), so every one is watched.
                    pidsToWatch.Add(p.Id);
                }
            }

            // If the relay host cannot be resolved, the set is empty and only the
            // process-ownership rule can match.
            var relays = ResolveSafe(ProductInfo.RelayServer);

            // 2. Snapshot IPv4 TCP connections.
            var conns = Native.GetEstablishedTcpConnections();
            // An empty table while client processes run is taken as a failed read, not as proof of
            // no session. With no client process, an empty table simply yields no session.
            if (conns.Count == 0 && pidsToWatch.Count > 0)
            {
                return new ProbeResult(false,
                    "TCP table unavailable; session state unknown",
                    ProbeFailed: true);
            }

            // 3. Evaluate.
            foreach (var c in conns)
            {
                var loopback = IPAddress.IsLoopback(c.RemoteAddress);

                var remotePort = c.RemotePort;
                // Ports from HbbsTcpPort-2 to HbbsTcpPort, that is 21114 to 21116, count as
                // ID-server registration traffic. A client connection to port 21115 is ignored,
                // while one to 21117 counts as a session.
                var registrationPort = remotePort >= ProductInfo.HbbsTcpPort - 2 && remotePort <= ProductInfo.HbbsTcpPort;

                if (pidsToWatch.Contains(c.OwningPid) && !loopback && !registrationPort)
                {
                    return new ProbeResult(true,
                        $"rustdesk.exe (pid {c.OwningPid}) has an established connection " +
                        $"to {c.RemoteAddress}:{c.RemotePort}",
                        ProbeFailed: false);
                }

                // This rule ignores the owning process, so any program connected to a relay
                // address on the relay port counts.
                if (!loopback && remotePort == ProductInfo.RelayTcpPort && relays.Contains(c.RemoteAddress.ToString()))
                {
                    return new ProbeResult(true,
                        $"established connection to the ELTEVEX relay {c.RemoteAddress}:{c.RemotePort} (pid {c.OwningPid})",
                        ProbeFailed: false);
                }
            }

            return new ProbeResult(false,
                $"no session-like connections ({pidsToWatch.Count} rustdesk process(es), " +
                $"{conns.Count} established TCP connections inspected)",
                ProbeFailed: false);
        }
        catch (Exception ex)
        {
            return new ProbeResult(false,
                "probe failed: " + ex.GetType().Name + ": " + ex.Message,
                ProbeFailed: true);
        }
    }

    private static HashSet<string> ResolveSafe(string host)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var a in Dns.GetHostAddresses(host))
            {
                set.Add(a.ToString());
            }
        }
        catch
        {
            // Unresolvable now (no network at run time); we fall back on connection heuristics.
        }

        return set;
    }
}
