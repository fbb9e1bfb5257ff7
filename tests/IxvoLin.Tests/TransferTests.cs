/*
 * Sends files, a folder and a note between two ProjectTransfer instances over loopback and checks
 * what arrives in the receiver's downloads. It also checks that a refused connection reports
 * failure. A receiver starts listening once it is enabled, and its Port is what the sender's Peer
 * points at.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace IxvoLin.Tests;

[Collection("Transfer")]
public class TransferTests
{
    private static string NewFolder() => Directory.CreateTempSubdirectory("ixvolin-transfer-").FullName;

    /// <summary>
    /// Enables the receiver before it is returned, so its Port can be read at once for the peer.
    /// </summary>
    private static ProjectTransfer Receiver(out string downloads)
    {
        var receiver = new ProjectTransfer(downloads = NewFolder());
        receiver.SetEnabled(true);
        return receiver;
    }

    [Fact]
    public async Task AFileAFolderAndANoteArriveInTheReceiversDownloads()
    {
        var receiver = Receiver(out string downloads);
        var peer = new ProjectTransfer.Peer("Desk", [IPAddress.Loopback], receiver.Port);
        var sender = new ProjectTransfer(NewFolder());
        string source = NewFolder();
        string file = Path.Combine(source, "report.pdf");
        // 300,000 bytes of a repeating 0–255 pattern, compared byte for byte on arrival.
        byte[] bytes = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(file, bytes);
        Directory.CreateDirectory(Path.Combine(source, "site", "css"));
        File.WriteAllText(Path.Combine(source, "site", "css", "a.css"), "body{}");

        Assert.True(await sender.SendToAsync(peer, file, null));
        // Sending the same file twice does not overwrite the first copy: the second arrives as
        // report (2).pdf.
        Assert.True(await sender.SendToAsync(peer, file, null));
        Assert.True(await sender.SendToAsync(peer, Path.Combine(source, "site"), null));
        // A null path with text sends a note, which is saved under the sender's machine name.
        Assert.True(await sender.SendToAsync(peer, null, "call me back"));

        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(downloads, "report.pdf")));
        Assert.True(File.Exists(Path.Combine(downloads, "report (2).pdf")));
        Assert.Equal("body{}", File.ReadAllText(Path.Combine(downloads, "site", "css", "a.css")));
        Assert.Equal("call me back", File.ReadAllText(Path.Combine(downloads, $"Note from {Environment.MachineName}.txt")));
        Assert.StartsWith("Sent", sender.StatusLabel);
    }

    [Fact]
    public async Task ARefusedConnectionReportsFailure()
    {
        // Binding port 0 gets a free port from the system. Stopping the listener leaves nothing on
        // that port, so connecting to it is refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int closed = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string file = Path.Combine(NewFolder(), "a.txt");
        File.WriteAllText(file, "a");

        var sender = new ProjectTransfer(NewFolder());
        Assert.False(await sender.SendToAsync(new ProjectTransfer.Peer("Gone", [IPAddress.Loopback], closed), file, null));
        // Failure returns false and names the peer in the status.
        Assert.Equal("Couldn't send to Gone", sender.StatusLabel);
    }
}
