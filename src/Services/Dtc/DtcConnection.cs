using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DCSCockpitLauncher.Models.Dtc;

namespace DCSCockpitLauncher.Services.Dtc;

/// <summary>
/// UDP link to the GoNogoDTC.lua script running inside DCS (127.0.0.1, ScriptPort).
/// One plain-text message per datagram, each answered by the script:
///   PING                     → FREE | BUSY
///   BEGIN                    → OK   (clears the pending sequence)
///   ADD\ndevice,command,value,holdMs,postDelayMs\n…  → OK  (appends actions)
///   RUN                      → OK   (starts pressing the pending sequence)
/// </summary>
public class DtcConnection : IDisposable
{
    /// <summary>
    /// Must match the port the GoNogoDTC script listens on.
    /// </summary>
    public const int ScriptPort = 42424;
    private const int ReplyTimeoutMs = 1000;
    private const int ActionsPerDatagram = 100;   // keeps each datagram well under LuaSocket's 8 KB

    /// <summary>
    /// Bound to loopback on port 0, so the OS picks the local port.
    /// </summary>
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));

    /// <summary>Reaches the script; true when it answered.</summary>
    public bool Connect()
    {
        // Connect must run before any other request: Request sends without an endpoint, which
        // needs a connected socket. The timeout applies to every Receive.
        _udp.Client.ReceiveTimeout = ReplyTimeoutMs;
        _udp.Connect(IPAddress.Loopback, ScriptPort);
        // Either FREE or BUSY counts as reachable.
        return Request("PING") != null;
    }

    /// <summary>True when the script is free (not running a sequence).</summary>
    public bool Ping() => Request("PING") == "FREE";

    /// <summary>True when the script answered OK to BEGIN, every ADD and RUN.</summary>
    public bool SendSequence(List<DtcButtonAction> actions)
    {
        if (Request("BEGIN") != "OK") return false;
        // For example, 250 actions go out as ADD datagrams of 100, 100 and 50. The first reply
        // that is not OK stops the send, and the next BEGIN clears what was added.
        foreach (var chunk in actions.Chunk(ActionsPerDatagram))
            if (Request("ADD\n" + string.Join("\n", chunk.Select(a => string.Format(CultureInfo.InvariantCulture,
                "{0},{1},{2},{3},{4}", a.Device, a.Command, a.Value, a.HoldMs, a.PostDelayMs)))) != "OK") return false;
        return Request("RUN") == "OK";
    }

    /// <summary>Returns true once the script is free again, false when the time is up.</summary>
    public async Task<bool> WaitForComplete(int timeoutSeconds)
    {
        // The first check comes after the first 250 ms delay. Ping is false when there is no
        // answer, so an unreachable script is treated as not finished.
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(250);
            if (Ping()) return true;
        }
        LogService.Warn($"[DTC] DCS script did not finish within {timeoutSeconds}s.");
        return false;
    }

    private string? Request(string message)
    {
        try
        {
            var bytes = Encoding.ASCII.GetBytes(message);
            _udp.Send(bytes, bytes.Length);
            IPEndPoint? from = null;
            return Encoding.ASCII.GetString(_udp.Receive(ref from)).Trim();
        }
        catch (SocketException)
        {
            return null; // nothing listening, or no answer in time
        }
    }

    public void Dispose() => _udp.Dispose();
}
