using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace IxvoLin;

/// The system's own mDNS service (dnsapi.dll). Registering, browsing and
/// resolving go through it instead of hand-rolled mDNS sockets.
internal static class DnsSd
{
    /// Keeps native callback delegates (and the registrations holding them) alive
    /// while Windows may still call back into them. Entries are dropped only once
    /// the terminal callback has arrived.
    private static readonly ConcurrentDictionary<object, byte> Alive = new();

    private const uint DnsRequestPending = 9506;
    private const uint ErrorCancelled = 1223;
    private const short DnsTypePtr = 12;
    private const int DnsFreeRecordList = 1;

    [DllImport("dnsapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr DnsServiceConstructInstance(
        string serviceName, string hostName, IntPtr ip4, IntPtr ip6, ushort port,
        ushort priority, ushort weight, uint propertiesCount,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] values);

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern void DnsServiceFreeInstance(IntPtr instance);

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern uint DnsServiceRegister(IntPtr request, IntPtr cancel);

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern uint DnsServiceDeRegister(IntPtr request, IntPtr cancel);

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern uint DnsServiceBrowse(IntPtr request, IntPtr cancel);

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern uint DnsServiceBrowseCancel(IntPtr cancel);

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern uint DnsServiceResolve(IntPtr request, IntPtr cancel);

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern uint DnsServiceResolveCancel(IntPtr cancel);

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern void DnsFree(IntPtr data, int freeType);

    public sealed class Registration
    {
        /// <summary>
        /// These pointers stay valid from Register until Free; Windows reads them for as long as
        /// the advertisement or its withdrawal is in flight.
        /// </summary>
        internal IntPtr Request, Cancel, DeregisterCancel, Instance, Ip4;
        /// <summary>
        /// Holding the delegate here, plus the Alive entry, stops the GC from collecting it while
        /// its function pointer is registered natively.
        /// </summary>
        internal InstanceCallback? Callback;
        /// <summary>
        /// Set before DnsServiceDeRegister so the callback that follows is read as the withdrawal
        /// confirmation, not a registration result.
        /// </summary>
        internal volatile bool Deregistering;
        internal readonly TaskCompletionSource Deregistered = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// Advertises _evronix-xfer._tcp with the given TXT record.
    public static Registration? Register(string name, int port, IReadOnlyList<(string Key, string Value)> txt)
    {
        try
        {
            var reg = new Registration();
            // Scope our address to the one we actually use to reach the network,
            // rather than advertising self on every interface.
            var ip4 = PrimaryIPv4();
            if (ip4 != null)
            {
                reg.Ip4 = Marshal.AllocHGlobal(4);
                Marshal.Copy(ip4.GetAddressBytes(), 0, reg.Ip4, 4);
            }
            // Backslashes are escaped before dots; the other order would double the backslashes
            // that escape the dots.
            string instance = name.Replace("\\", "\\\\").Replace(".", "\\.")
                              + "._evronix-xfer._tcp.local";
            reg.Instance = DnsServiceConstructInstance(
                instance, Dns.GetHostName() + ".local", reg.Ip4, IntPtr.Zero, (ushort)port, 0, 0,
                (uint)txt.Count, txt.Select(p => p.Key).ToArray(), txt.Select(p => p.Value).ToArray());
            if (reg.Instance == IntPtr.Zero)
            {
                Free(reg);
                return null;
            }
            reg.Callback = (status, _, _) =>
            {
                // Fires once on registration and again when deregistration completes.
                if (reg.Deregistering)
                {
                    reg.Deregistered.TrySetResult();
                    return;
                }
                if (status != 0) Logger.Log("Transfer", $"advertising failed: {status}");
            };
            // Added before the native call so the callback cannot be collected between
            // registration and its first call.
            Alive.TryAdd(reg, 0);
            reg.Request = Alloc(new RegisterRequest
            {
                Version = 1,
                ServiceInstance = reg.Instance,
                Callback = Marshal.GetFunctionPointerForDelegate(reg.Callback),
            });
            reg.Cancel = AllocCancel();
            var rc = DnsServiceRegister(reg.Request, reg.Cancel);
            // Any code other than pending means no callback will come, so the entry and buffers
            // can be released at once.
            if (rc != DnsRequestPending) { Alive.TryRemove(reg, out _); Free(reg); return null; }
            return reg;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException or SocketException)
        {
            return null;
        }
    }

    /// Withdraws the advertisement and WAITS for Windows to confirm it, then
    /// releases everything. Freeing these buffers while the deregistration
    /// request is still in flight is unsafe.
    public static async Task DeregisterAsync(Registration registration)
    {
        try
        {
            registration.Deregistering = true;
            registration.DeregisterCancel = AllocCancel();
            if (DnsServiceDeRegister(registration.Request, registration.DeregisterCancel) == DnsRequestPending)
                await Task.WhenAny(registration.Deregistered.Task, Task.Delay(TimeSpan.FromSeconds(3)));
            // No confirmation → deliberately leak rather than free memory Windows
            // may still be touching from another thread.
            if (registration.Deregistered.Task.IsCompleted)
            {
                Alive.TryRemove(registration, out _);
                Free(registration);
            }
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
        }
    }

    private static void Free(Registration reg)
    {
        // The native registration holds references into this memory — freeing it
        // while it's live unregisters the service mid-flight.
        if (reg.Instance != IntPtr.Zero) DnsServiceFreeInstance(reg.Instance);
        FreeAll(reg.Request, reg.Cancel, reg.DeregisterCancel, reg.Ip4);
        // Zeroing makes a second Free harmless, since both Free and FreeAll skip null pointers.
        reg.Instance = reg.Request = reg.Cancel = reg.DeregisterCancel = reg.Ip4 = IntPtr.Zero;
    }

    /// Finds every service instance advertising a type. PTR
    /// queries arrive as a *list* of records (unlike SRV, which resolve
    /// completes once), terminated by a CANCELLED callback when the browse
    /// is cancelled.
    public static async Task<List<string>> BrowseAsync(string queryName, TimeSpan duration)
    {
        var found = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        var cancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        RecordsCallback callback = (status, _, records) =>
        {
            try
            {
                if (status == ErrorCancelled) cancelled.TrySetResult();
                for (var p = records; p != IntPtr.Zero; p = Marshal.ReadIntPtr(p))
                {
                    // Offset 2*IntPtr.Size skips the pNext and pName pointers to reach wType; with
                    // 8-byte pointers that is byte 16 of the record.
                    if (Marshal.ReadInt16(p, 2 * IntPtr.Size) != DnsTypePtr) continue;
                    // The PTR target pointer sits after wType, wDataLength, Flags and
                    // dwTtl/dwReserved (16 bytes), e.g. byte 32 of the record on a 64-bit process.
                    string target = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p, 2 * IntPtr.Size + 16))!;
                    if (!string.IsNullOrEmpty(target)) found.TryAdd(target, 0);
                }
            }
            catch { }
            finally { if (records != IntPtr.Zero) DnsFree(records, DnsFreeRecordList); }
        };
        var name = IntPtr.Zero;
        var request = IntPtr.Zero;
        var cancel = IntPtr.Zero;
        try
        {
            name = Marshal.StringToHGlobalUni(queryName);
            request = Alloc(new QueryRequest
            {
                Version = 1,
                QueryName = name,
                Callback = Marshal.GetFunctionPointerForDelegate(callback),
            });
            cancel = AllocCancel();
            Alive.TryAdd(callback, 0);
            // Anything but pending means the browse never started and no callback will reference
            // these buffers.
            if (DnsServiceBrowse(request, cancel) != DnsRequestPending)
            {
                Alive.TryRemove(callback, out _);
                FreeAll(name, request, cancel);
                // Returns an empty list, the same shape as a browse that found nothing.
                return new();
            }
            await Task.Delay(duration);
            DnsServiceBrowseCancel(cancel);
            // Wait briefly for the CANCELLED callback. If it doesn't arrive, free
            // nothing — a late native callback into freed memory hard-crashes.
            await Task.WhenAny(cancelled.Task, Task.Delay(TimeSpan.FromSeconds(1)));
            if (cancelled.Task.IsCompleted)
            {
                Alive.TryRemove(callback, out _);
                FreeAll(name, request, cancel);
            }
            // Returns whatever arrived during the window even when the cancel confirmation timed
            // out and memory was left alive.
            return new(found.Keys);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return new();
        }
    }

    /// Resolves an instance name to its host, port, TXT record and every address
    /// Windows knows for it (IPv4 and IPv6 link-local), without us speaking mDNS.
    public static async Task<Service?> ResolveAsync(string instanceName, TimeSpan timeout)
    {
        var done = new TaskCompletionSource<Service?>(TaskCreationOptions.RunContinuationsAsynchronously);
        InstanceCallback callback = (status, _, instance) =>
        {
            Service? result = null;
            // Ownership of the returned instance passes to this callback; it is freed even when
            // reading it throws.
            try { if (status == 0 && instance != IntPtr.Zero) result = Read(instance); }
            catch { }
            finally { if (instance != IntPtr.Zero) DnsServiceFreeInstance(instance); }
            // Completing after the free means waiters only see a result once native memory for
            // this callback is done with.
            done.TrySetResult(result);
        };
        var name = IntPtr.Zero;
        var request = IntPtr.Zero;
        var cancel = IntPtr.Zero;
        try
        {
            name = Marshal.StringToHGlobalUni(instanceName);
            request = Alloc(new QueryRequest
            {
                Version = 1,
                QueryName = name,
                Callback = Marshal.GetFunctionPointerForDelegate(callback),
            });
            cancel = AllocCancel();
            Alive.TryAdd(callback, 0);
            if (DnsServiceResolve(request, cancel) != DnsRequestPending)
            {
                Alive.TryRemove(callback, out _);
                FreeAll(name, request, cancel);
                return null;
            }
            // The cancel is issued only when the timeout wins; a completed resolve needs no
            // cancel.
            if (await Task.WhenAny(done.Task, Task.Delay(timeout)) != done.Task)
            {
                DnsServiceResolveCancel(cancel);
                await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(1)));
            }
            // Without the terminal callback, freeing native memory while a late
            // callback may still be running would trade a leak for a process crash.
            if (!done.Task.IsCompleted) return null;
            Alive.TryRemove(callback, out _);
            FreeAll(name, request, cancel);
            return done.Task.Result;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return null;
        }
    }

    private static Service Read(IntPtr pointer)
    {
        var instance = Marshal.PtrToStructure<ServiceInstance>(pointer);
        var txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Values may be a null array; keys then map to empty strings, and empty keys are dropped.
        for (int i = 0; i < instance.PropertyCount; i++)
        {
            string key = Marshal.PtrToStringUni(Marshal.ReadIntPtr(instance.Keys, i * IntPtr.Size))!;
            string? value = instance.Values == IntPtr.Zero ? null
                : Marshal.PtrToStringUni(Marshal.ReadIntPtr(instance.Values, i * IntPtr.Size));
            if (!string.IsNullOrEmpty(key)) txt[key] = value ?? "";
        }
        var addresses = new List<IPAddress>();
        if (instance.Ip4 != IntPtr.Zero)
        {
            var bytes = new byte[4];
            Marshal.Copy(instance.Ip4, bytes, 0, 4);
            addresses.Add(new IPAddress(bytes));
        }
        if (instance.Ip6 != IntPtr.Zero)
        {
            var bytes = new byte[16];
            Marshal.Copy(instance.Ip6, bytes, 0, 16);
            var address = new IPAddress(bytes);
            // An unscoped link-local address can't be connected to.
            if (address.IsIPv6LinkLocal) address.ScopeId = instance.InterfaceIndex;
            addresses.Add(address);
        }
        string display = Marshal.PtrToStringUni(instance.InstanceName) ?? "";
        int suffix = display.IndexOf("._evronix-xfer._tcp", StringComparison.OrdinalIgnoreCase);
        // Only a suffix found after position 0 is stripped; a name that starts with the suffix is
        // kept whole.
        string friendly = Unescape(suffix > 0 ? display[..suffix] : display);
        // An empty name after unescaping falls back to a fixed label, so DisplayName is never
        // empty.
        return new(friendly.Length > 0 ? friendly : "your other computer",
                   Marshal.PtrToStringUni(instance.HostName)!, instance.Port, addresses, txt);
    }

    /// DNS-SD escapes dots (and backslashes) inside labels. Runs of \DDD are
    /// decimal bytes forming one UTF-8 char, so they accumulate into a byte
    /// buffer — otherwise emoji and accents would come out as mojibake.
    private static string Unescape(string name)
    {
        var bytes = new List<byte>();
        for (int i = 0; i < name.Length; i++)
        {
            // Needs three digits after the backslash and a value of at most 255; e.g. \195\169
            // yields bytes C3 A9, which decode as one "é".
            if (name[i] == '\\' && i + 3 < name.Length
                && char.IsAsciiDigit(name[i + 1]) && char.IsAsciiDigit(name[i + 2]) && char.IsAsciiDigit(name[i + 3])
                && int.Parse(name.AsSpan(i + 1, 3), System.Globalization.CultureInfo.InvariantCulture) is <= 255 and var b)
            {
                bytes.Add((byte)b);
                i += 3;
            }
            else if (name[i] == '\\' && i + 1 < name.Length)
            {
                i++;
                AddChar(bytes, name, ref i); // what followed is an ordinary (escaped) character
            }
            else
            {
                AddChar(bytes, name, ref i);
            }
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    private static void AddChar(List<byte> bytes, string text, ref int i)
    {
        // A surrogate pair is encoded together so it becomes one UTF-8 sequence instead of two
        // replacement characters.
        int len = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? 2 : 1;
        bytes.AddRange(Encoding.UTF8.GetBytes(text.Substring(i, len)));
        // Leaves i on the last char used; the caller's loop increment steps past it.
        i += len - 1;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate void InstanceCallback(uint status, IntPtr context, IntPtr instance);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void RecordsCallback(uint status, IntPtr context, IntPtr records);

    /// <summary>
    /// Field order and types mirror the native request layout; reordering breaks marshalling.
    /// </summary>
    private struct RegisterRequest
    {
        public uint Version, InterfaceIndex;
        public IntPtr ServiceInstance, Callback, Context, Credentials;
        public int UnicastEnabled;
    }

    private struct QueryRequest
    {
        public uint Version, InterfaceIndex;
        public IntPtr QueryName, Callback, Context;
    }

    /// <summary>
    /// Read through PtrToStructure, so the layout must match the native instance struct field for
    /// field.
    /// </summary>
    private struct ServiceInstance
    {
        public IntPtr InstanceName, HostName, Ip4, Ip6;
        public ushort Port, Priority, Weight;
        public uint PropertyCount;
        public IntPtr Keys, Values;
        public uint InterfaceIndex;
    }

    public sealed record Service(string DisplayName, string HostName, int Port,
                                 List<IPAddress> Addresses, Dictionary<string, string> Txt);

    /// The address used to reach the wider network — what we advertise ourselves
    /// under.
    private static IPAddress? PrimaryIPv4()
    {
        try
        {
            // connect() on UDP sends nothing; it just selects the route source.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(IPAddress.Parse("192.0.2.1"), 9);
            return (socket.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch (SocketException)
        {
            return null;
        }
    }

    private static IntPtr Alloc<T>(T value) where T : struct
    {
        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        Marshal.StructureToPtr(value, pointer, false);
        return pointer;
    }

    private static IntPtr AllocCancel()
    {
        var cancel = Marshal.AllocHGlobal(IntPtr.Size);
        // The cancel handle starts zeroed so Windows sees an unused handle to fill in.
        Marshal.WriteIntPtr(cancel, 0);
        return cancel;
    }

    private static void FreeAll(params IntPtr[] pointers)
    {
        foreach (var p in pointers)
            if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
    }
}
