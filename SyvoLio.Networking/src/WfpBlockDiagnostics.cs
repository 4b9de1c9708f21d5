/*
 * Checks whether the Windows Filtering Platform dropped traffic from the core service or the given
 * desktop app in the last 60 seconds, and returns the selected diagnosis or Unavailable. Read
 * opens a filter engine session, checks one engine option, and builds the WFP application IDs for
 * both executables. It then pages through recent net events under fixed count and time limits and
 * keeps only qualifying drops from those apps. Each drop is tied to its filter through ReadFilter,
 * whose results are cached per filter ID, and classified as inbound or outbound by the filter's
 * layer. The interop structs are hand-laid for x64 only, and VerifyLayout must pass before any
 * native memory is read.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.ComponentModel;
using SyvoLio.Core;

namespace SyvoLio.Networking;

public static class WfpBlockDiagnostics
{
    private static readonly Guid InboundV4 = new("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
    private static readonly Guid InboundV6 = new("a3b42c97-9f04-4672-b87e-cee9c483257f");
    private static readonly Guid OutboundV4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    private static readonly Guid OutboundV6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    /// <summary>
    /// Cached per filter ID in Read, so each distinct blocking filter is looked up at most once per
    /// call.
    /// </summary>
    private sealed record FilterInfo(Guid Layer, Guid Sublayer, Guid? Provider, string? Name, string? ProviderName);

    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    static extern uint FwpmEngineOpen0(string? server, uint auth, nint identity, nint session, out nint engine);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmEngineClose0(nint engine);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmEngineGetOption0(nint engine, uint option, out nint value);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmNetEventCreateEnumHandle0(nint engine, ref EnumTemplate template, out nint enumerator);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmNetEventEnum0(nint engine, nint enumerator, uint requested, out nint entries, out uint count);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmNetEventDestroyEnumHandle0(nint engine, nint enumerator);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmFilterGetById0(nint engine, ulong id, out nint filter);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmProviderGetByKey0(nint engine, ref Guid key, out nint provider);

    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    static extern uint FwpmGetAppIdFromFileName0(string file, out nint appId);

    [DllImport("fwpuclnt.dll")]
    static extern void FwpmFreeMemory0(ref nint memory);

    /// <summary>
    /// Any exception, including a failed precondition, a layout mismatch or a nonzero WFP return
    /// code turned into Win32Exception by Check, ends in Unavailable. The nested finally blocks
    /// release the returned buffers, the enumerator and the engine in reverse order of acquisition.
    /// </summary>
    public static BlockDiagnosis Read(string desktop)
    {
        try
        {
            TunRuntime.RequireNetworkingMachine(requireElevation: true);
            // Runs before any PtrToStructure call, so a layout mismatch throws and yields
            // Unavailable instead of misreading native memory.
            VerifyLayout();
            var stopwatch = Stopwatch.StartNew();
            Check(FwpmEngineOpen0(null, 10, IntPtr.Zero, IntPtr.Zero, out var engine));
            try
            {
                Check(FwpmEngineGetOption0(engine, 0, out var value));
                try
                {
                    var decoded = Marshal.PtrToStructure<Value>(value);
                    // The option buffer is freed in the finally even on this early return, and the
                    // engine is still closed by the outer finally.
                    if (decoded.Type != 3 || (uint)decoded.Data.ToInt64() == 0) return BlockDiagnosis.Unavailable;
                }
                finally { FwpmFreeMemory0(ref value); }

                // Both IDs are computed before enumeration, so an executable path that WFP cannot
                // resolve fails the whole diagnosis.
                var expectedApps = new[] { AppId(TunRuntime.CorePath), AppId(desktop) };
                var now = DateTimeOffset.UtcNow;
                // The window runs from 60 seconds before now up to now, in FILETIME units as the
                // enum template expects.
                var template = new EnumTemplate { Start = now.AddSeconds(-60).ToFileTime(), End = now.ToFileTime() };
                Check(FwpmNetEventCreateEnumHandle0(engine, ref template, out var enumerator));
                try
                {
                    var evidence = new List<WfpBlockEvidence>();
                    var filters = new Dictionary<ulong, FilterInfo>();
                    var processed = 0;
                    // The scan stops after 500 events or 2 seconds from the stopwatch start,
                    // whichever comes first. The pointer size of 8 relies on VerifyLayout having
                    // confirmed a 64-bit process.
                    const int maxEvents = 500, batchSize = 50, pointerSize = 8;
                    while (processed < maxEvents && stopwatch.Elapsed < TimeSpan.FromSeconds(2))
                    {
                        // Each request asks for at most what is left of the cap, e.g. after 475
                        // processed events it asks for 25, not 50.
                        Check(FwpmNetEventEnum0(engine, enumerator, (uint)Math.Min(batchSize, maxEvents - processed),
                            out var entries, out var count));
                        try
                        {
                            // A count above the batch size is treated as unreadable rather than
                            // indexed, and entries is still freed by the finally.
                            if (count > batchSize) return BlockDiagnosis.Unavailable;
                            if (count == 0) break;
                            processed += checked((int)count);
                            for (var index = 0L; index < count && stopwatch.Elapsed < TimeSpan.FromSeconds(2); index++)
                            {
                                // entries is an array of pointers, so event i sits at byte offset
                                // i × 8.
                                var eventPointer = Marshal.ReadIntPtr(entries, checked((int)index) * pointerSize);
                                var netEvent = Marshal.PtrToStructure<NetEvent>(eventPointer);
                                // Only events of type 3 that carry event data and have flag bit
                                // 0x20 set in the header go on to the app ID check.
                                if (netEvent.Type != 3 ||
                                    netEvent.EventData == IntPtr.Zero || (netEvent.Header.Flags & 0x00000020) == 0) continue;
                                var appBytes = Bytes(netEvent.Header.AppId);
                                if (!expectedApps.Any(expected => BlockDiagnosisNames.MatchesAppId(appBytes, expected)))
                                {
                                    continue;
                                }
                                var drop = Marshal.PtrToStructure<ClassifyDrop>(netEvent.EventData);
                                // Failed lookups are cached as null too, so a missing filter is
                                // not queried again for later drops.
                                if (!filters.TryGetValue(drop.FilterId, out var filter))
                                {
                                    filters[drop.FilterId] = filter = ReadFilter(engine, drop.FilterId);
                                }
                                if (filter is null) continue;
                                // Drops on a layer other than these four GUIDs produce no
                                // evidence.
                                var direction = filter.Layer == InboundV4 || filter.Layer == InboundV6 ? "inbound" :
                                                filter.Layer == OutboundV4 || filter.Layer == OutboundV6 ? "outbound" : null;
                                if (direction is null) continue;
                                evidence.Add(new(drop.FilterId, filter.Provider, filter.Sublayer, filter.Name,
                                    filter.ProviderName, direction, DateTimeOffset.FromFileTime(netEvent.Header.TimeStamp)));
                            }
                        }
                        finally { FwpmFreeMemory0(ref entries); }
                    }
                    // Evidence may be empty. now is passed along as the reference time for
                    // choosing among the records.
                    return BlockDiagnosisNames.Select(evidence, now);
                }
                finally { FwpmNetEventDestroyEnumHandle0(engine, enumerator); }
            }
            finally { FwpmEngineClose0(engine); }
        }
        catch
        {
            return BlockDiagnosis.Unavailable;
        }
    }

    /// <summary>
    /// Returns null only when the filter lookup fails. A missing provider key, or a provider lookup
    /// that fails, still yields a record with a null provider or provider name.
    /// </summary>
    static FilterInfo? ReadFilter(nint engine, ulong id)
    {
        if (FwpmFilterGetById0(engine, id, out var value) != 0) return null;
        try
        {
            var filter = Marshal.PtrToStructure<FilterPrefix>(value);
            var provider = filter.ProviderKey != IntPtr.Zero ? Marshal.PtrToStructure<Guid>(filter.ProviderKey) : (Guid?)null;
            string? providerName = null;
            if (provider is { } key && FwpmProviderGetByKey0(engine, ref key, out var providerValue) == 0)
            {
                try
                {
                    var decoded = Marshal.PtrToStructure<ProviderPrefix>(providerValue);
                    providerName = Name(decoded.Display.Name);
                }
                finally { FwpmFreeMemory0(ref providerValue); }
            }
            return new(filter.Layer, filter.Sublayer, provider, Name(filter.Display.Name), providerName);
        }
        finally { FwpmFreeMemory0(ref value); }
    }

    /// <summary>
    /// Reads UTF-16 code units up to the first zero, but never more than 80, so longer names are
    /// cut at 80 characters before sanitizing.
    /// </summary>
    static string? Name(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero) return null;
        var chars = new List<char>(80);
        for (var index = 0; index < 80; index++)
        {
            var value = (char)Marshal.ReadInt16(pointer, index * 2);
            if (value == 0) break;
            chars.Add(value);
        }
        return BlockDiagnosisNames.Sanitize(new string(chars.ToArray()));
    }

    /// <summary>
    /// Throws through Check if WFP cannot build an ID for the path.
    /// </summary>
    static byte[] AppId(string path)
    {
        Check(FwpmGetAppIdFromFileName0(path, out var value));
        try { return Bytes(Marshal.PtrToStructure<Blob>(value)); }
        finally { FwpmFreeMemory0(ref value); }
    }

    static byte[] Bytes(Blob blob)
    {
        // Sizes of zero, odd sizes, sizes above 65536 and a null data pointer all give an empty
        // array, e.g. Size 7 returns [].
        if (blob.Size > 65536 || blob.Size == 0 || blob.Size % 2 != 0 || blob.Data == IntPtr.Zero) return [];
        var data = new byte[blob.Size];
        Marshal.Copy(blob.Data, data, 0, data.Length);
        return data;
    }

    static void Check(uint error)
    {
        if (error != 0) throw new Win32Exception(unchecked((int)error));
    }

    /// <summary>
    /// The expected numbers follow from x64 alignment of the structs declared below.
    /// </summary>
    public static void VerifyLayout()
    {
        if (IntPtr.Size != 8 || Marshal.SizeOf<Header>() != 88 || Marshal.SizeOf<NetEvent>() != 104 ||
            Marshal.OffsetOf<Header>(nameof(Header.AppId)).ToInt32() != 64 ||
            Marshal.OffsetOf<NetEvent>(nameof(NetEvent.EventData)).ToInt32() != 96 ||
            Marshal.SizeOf<FilterPrefix>() != 96 || Marshal.SizeOf<EnumTemplate>() != 32)
            throw new InvalidOperationException("Unexpected x64 WFP diagnostic ABI.");
    }

    [StructLayout(LayoutKind.Sequential)] struct Value { public uint Type; public nint Data; }
    [StructLayout(LayoutKind.Sequential)] struct Blob { public uint Size; public nint Data; }
    [StructLayout(LayoutKind.Sequential)] struct Address { public uint A, B, C, D; }
    /// <summary>
    /// Offsets on x64: TimeStamp 0, Flags 8, IpVersion 12, Protocol 16, then padding to 20 for
    /// Local. Remote follows at 36, the ports at 52, Scope at 56, AppId at 64 (a 16-byte Blob) and
    /// UserId at 80, for a total size of 88.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Header
    {
        public long TimeStamp;
        public uint Flags;
        public uint IpVersion;
        public byte Protocol;
        public Address Local;
        public Address Remote;
        public ushort LocalPort;
        public ushort RemotePort;
        public uint Scope;
        public Blob AppId;
        public nint UserId;
    }
    /// <summary>
    /// Type lands at 88, then 4 bytes of padding put EventData at 96, for a total size of 104.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct NetEvent { public Header Header; public uint Type; public nint EventData; }
    /// <summary>
    /// 8 + 8 + 4 + 4 bytes of padding + 8 gives the 32 bytes that VerifyLayout checks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct EnumTemplate
    { public long Start, End; public uint Count; public nint Conditions; }
    [StructLayout(LayoutKind.Sequential)] struct Display { public nint Name, Description; }
    /// <summary>
    /// Only the leading fields are declared, ending at Sublayer: Key 0, Display 16, Flags 32,
    /// ProviderKey 40 after padding, Data 48, Layer 64, Sublayer 80, for 96 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct FilterPrefix
    { public Guid Key; public Display Display; public uint Flags; public nint ProviderKey;
      public Blob Data; public Guid Layer; public Guid Sublayer; }
    [StructLayout(LayoutKind.Sequential)] struct ProviderPrefix { public Guid Key; public Display Display; }
    /// <summary>
    /// Only the leading FilterId and LayerId fields are read from the drop data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct ClassifyDrop { public ulong FilterId; public ushort LayerId; }
}
