using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace IxvoLin;

/// <summary>
/// Sending files, folders and text to the user's other computers on the same network. While on,
/// this computer listens on a TCP port and advertises it as _evronix-xfer._tcp over DNS-SD;
/// sending browses for the others, lets the user choose one, and streams the item to it. What
/// arrives is saved in the Downloads folder.
/// </summary>
internal sealed class ProjectTransfer
{
    /// <summary>The DNS-SD name the computers browse for.</summary>
    public const string ServiceQuery = "_evronix-xfer._tcp.local";

    private const int MaxHeaderBytes = 4096;
    private static readonly TimeSpan StatusShown = TimeSpan.FromSeconds(5);

    private readonly string _downloads;
    private readonly SynchronizationContext? _ui;
    private TcpListener? _listener;
    private DnsSd.Registration? _registration;
    private int _statusTicket;

    /// <param name="downloads">Where received items are saved.</param>
    public ProjectTransfer(string downloads)
    {
        _downloads = downloads;
        // The picker opens on the thread that made this, the UI thread in the program.
        _ui = SynchronizationContext.Current;
        ChoosePeerAsync = DiscoverAndChooseAsync;
    }

    /// <summary>A computer that can be sent to: its name and where it listens.</summary>
    public sealed record Peer(string Name, IReadOnlyList<IPAddress> Addresses, int Port);

    public event Action<bool>? EnabledChanged;

    public bool Enabled => DravezoSettings.LoadTransferEnabled();

    /// <summary>What is being sent or received, or what just happened; null when idle.</summary>
    public string? StatusLabel { get; private set; }

    /// <summary>The port this computer receives on while sending is on; 0 when off.</summary>
    public int Port => _listener is { } listener ? ((IPEndPoint)listener.LocalEndpoint).Port : 0;

    /// <summary>How the receiving computer is chosen for an item described by the text given: by default, the nearby ones in the picker.</summary>
    public Func<string, Task<Peer?>> ChoosePeerAsync { get; set; }

    /// <summary>Turns receiving and advertising on or off, and remembers the choice.</summary>
    public void SetEnabled(bool enabled)
    {
        DravezoSettings.SaveTransferEnabled(enabled);
        if (enabled) Start();
        else _ = StopAsync();
        EnabledChanged?.Invoke(enabled);
    }

    /// <summary>Starts receiving (and advertising) when the user has it on.</summary>
    public void Start()
    {
        if (_listener is not null || !Enabled) return;
        _listener = new TcpListener(IPAddress.Any, 0);
        _listener.Start();
        _ = AcceptLoopAsync(_listener);
        // DNS-SD here is Windows' own (dnsapi); elsewhere this computer only listens.
        _registration = OperatingSystem.IsWindows() ? DnsSd.Register(Environment.MachineName, Port, [("v", "1")]) : null;
        Logger.Log("Transfer", $"receiving on port {Port}");
    }

    private async Task StopAsync()
    {
        _listener?.Stop();
        _listener = null;
        if (_registration is { } registration)
        {
            _registration = null;
            await DnsSd.DeregisterAsync(registration);
        }
    }

    /// <summary>
    /// Sends a file, a folder or (when <paramref name="path"/> is null) a text to a computer the
    /// user chooses. Reports whether it arrived.
    /// </summary>
    public async Task<bool> SendAsync(string? path, string? text)
    {
        string what = path is not null ? Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)) : "a note";
        var peer = await ChoosePeerAsync($"Evronix wants to send {what}.");
        if (peer is null)
        {
            Show("Not sent: no device chosen");
            return false;
        }
        return await SendToAsync(peer, path, text);
    }

    /// <summary>Streams the item to the peer and waits for its receipt.</summary>
    public async Task<bool> SendToAsync(Peer peer, string? path, string? text)
    {
        string? zipped = null;
        try
        {
            (string kind, string name, Stream body) = path switch
            {
                null => ("text", $"Note from {Environment.MachineName}.txt", (Stream)new MemoryStream(Encoding.UTF8.GetBytes(text ?? ""))),
                _ when Directory.Exists(path) => ("folder", Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)), File.OpenRead(zipped = Zip(path))),
                _ => ("file", Path.GetFileName(path), File.OpenRead(path)),
            };
            await using (body)
            {
                StatusLabel = $"Sending {name} to {peer.Name}";
                using var client = new TcpClient();
                await client.ConnectAsync(peer.Addresses.ToArray(), peer.Port);
                await using var stream = client.GetStream();
                string header = JsonSerializer.Serialize(new { kind, name, length = body.Length, from = Environment.MachineName }) + "\n";
                await stream.WriteAsync(Encoding.UTF8.GetBytes(header));
                await body.CopyToAsync(stream);
                await stream.FlushAsync();
                client.Client.Shutdown(SocketShutdown.Send);
                string receipt = await new StreamReader(stream, Encoding.UTF8).ReadLineAsync() ?? "";
                if (receipt != "ok") throw new IOException("the other computer refused it: " + receipt);
                Show($"Sent {name} to {peer.Name}");
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or UnauthorizedAccessException)
        {
            Logger.Log("Transfer", "send failed: " + ex.Message);
            Show($"Couldn't send to {peer.Name}");
            return false;
        }
        finally
        {
            if (zipped is not null) File.Delete(zipped);
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            _ = ReceiveAsync(client);
        }
    }

    /// <summary>Takes one item off a connection, saves it in Downloads and answers "ok".</summary>
    internal async Task ReceiveAsync(TcpClient client)
    {
        using (client)
        {
            await using var stream = client.GetStream();
            string? saved = null;
            try
            {
                var header = JsonDocument.Parse(await ReadHeaderAsync(stream)).RootElement;
                string kind = header.GetProperty("kind").GetString() ?? "";
                string name = SafeName(header.GetProperty("name").GetString());
                long length = header.GetProperty("length").GetInt64();
                string from = header.TryGetProperty("from", out var f) ? f.GetString() ?? "another computer" : "another computer";
                StatusLabel = $"Receiving {name} from {from}";
                Directory.CreateDirectory(_downloads);
                string target = kind == "folder" ? Path.GetTempFileName() : Unused(Path.Combine(_downloads, name));
                await using (var file = File.Create(target))
                {
                    await CopyExactlyAsync(stream, file, length);
                }
                if (kind == "folder")
                {
                    saved = Unused(Path.Combine(_downloads, name));
                    ZipFile.ExtractToDirectory(target, saved);
                    File.Delete(target);
                }
                else saved = target;
                await stream.WriteAsync("ok\n"u8.ToArray());
                Logger.Log("Transfer", $"received {name}");
                Show($"Received {Path.GetFileName(saved)} from {from} — it's in Downloads");
            }
            catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException)
            {
                Logger.Log("Transfer", "receive failed: " + ex.GetType().Name);
                Show("Couldn't receive an item");
                try { await stream.WriteAsync(Encoding.UTF8.GetBytes("error\n")); }
                catch (IOException) { }
            }
        }
    }

    /// <summary>The nearby computers over DNS-SD, then the user's choice among them in the picker.</summary>
    private async Task<Peer?> DiscoverAndChooseAsync(string what)
    {
        StatusLabel = "Looking for your other computers";
        var peers = new List<Peer>();
        foreach (string instance in await DnsSd.BrowseAsync(ServiceQuery, TimeSpan.FromSeconds(2)))
        {
            if (await DnsSd.ResolveAsync(instance, TimeSpan.FromSeconds(3)) is not { } service) continue;
            if (service.Port == Port && string.Equals(service.DisplayName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) continue;
            peers.Add(new Peer(service.DisplayName, service.Addresses, service.Port));
        }
        StatusLabel = null;
        if (peers.Count == 0 || _ui is null)
        {
            Show("No other computer with Evronix found nearby");
            return null;
        }
        var choice = new TaskCompletionSource<Peer?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ui.Post(_ => DevicePickerWindow.Show(what, peers, TimeSpan.FromMinutes(1), choice), null);
        return await choice.Task;
    }

    /// <summary>Shows a status for a few seconds, unless another replaces it first.</summary>
    private void Show(string status)
    {
        StatusLabel = status;
        int ticket = Interlocked.Increment(ref _statusTicket);
        _ = Task.Delay(StatusShown).ContinueWith(_ =>
        {
            if (_statusTicket == ticket) StatusLabel = null;
        }, TaskScheduler.Default);
    }

    private static string Zip(string folder)
    {
        string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        ZipFile.CreateFromDirectory(folder, zip);
        return zip;
    }

    private static async Task<string> ReadHeaderAsync(Stream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (await stream.ReadAsync(one) == 1 && one[0] != (byte)'\n')
        {
            if (bytes.Count == MaxHeaderBytes) throw new InvalidDataException("header too long");
            bytes.Add(one[0]);
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    private static async Task CopyExactlyAsync(Stream from, Stream to, long length)
    {
        var buffer = new byte[81920];
        while (length > 0)
        {
            int read = await from.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length)));
            if (read == 0) throw new IOException("the connection ended early");
            await to.WriteAsync(buffer.AsMemory(0, read));
            length -= read;
        }
    }

    /// <summary>A bare file name: no folders, no characters the file system refuses.</summary>
    private static string SafeName(string? name)
    {
        string bare = Path.GetFileName((name ?? "").Replace('\\', '/'));
        foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { ':', '*', '?', '"', '<', '>', '|' })) bare = bare.Replace(c, '_');
        return bare.Trim('.', ' ').Length == 0 ? "Received item" : bare;
    }

    /// <summary>The path, or "name (2).ext" and on, so nothing in Downloads is overwritten.</summary>
    private static string Unused(string path)
    {
        string folder = Path.GetDirectoryName(path)!, stem = Path.GetFileNameWithoutExtension(path), extension = Path.GetExtension(path);
        for (int n = 2; File.Exists(path) || Directory.Exists(path); n++) path = Path.Combine(folder, $"{stem} ({n}){extension}");
        return path;
    }
}
