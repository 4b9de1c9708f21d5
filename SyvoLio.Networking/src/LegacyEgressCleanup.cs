/*
 * Removes a fixed set of leftover WFP block filters, with their sublayer and provider, and reports
 * whether any of those filters still blocks traffic. Filter keys are rebuilt from an index. The
 * provider, sublayer and filter keys all pick one of two key families based on
 * TunRuntime.IsRelease. Each native method opens its own engine session and closes it in a finally
 * block, so no session is kept between calls. InspectLayout checks, without any native call, that
 * the marshaled structures match the x64 layout.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using SyvoLio.Core;
namespace SyvoLio.Networking;
public static class LegacyEgressCleanup
{
    /// <summary>
    /// FilterNotFound marks a candidate filter that is absent, which is not treated as a failure;
    /// any other nonzero status is an error.
    /// </summary>
    const uint AlreadyExists = 0x80320009, FilterNotFound = 0x80320003, ProviderNotFound = 0x80320005, SublayerNotFound = 0x80320007;
    const int RuleCount = 12;
    static readonly Guid Provider = new(TunRuntime.IsRelease ?
        "5e202027-c67c-476c-a5bb-ce027a120001" :
        "5e202027-c67c-476c-a5bb-ce027a110001");
    /// <summary>
    /// Builds a filter key from a two-digit family (12 in release, 11 otherwise) and the index plus
    /// 100 as four digits. For example, index 0 in release ends in ce027a120100, and index 11 ends
    /// in ce027a120111.
    /// </summary>
    static Guid Key(int index) => new($"5e202027-c67c-476c-a5bb-ce027a{(TunRuntime.IsRelease?12:11):00}{index+100:0000}");
    static readonly Guid Sublayer = new(TunRuntime.IsRelease ?
        "5e202027-c67c-476c-a5bb-ce027a120002" :
        "5e202027-c67c-476c-a5bb-ce027a110002");
    static readonly Guid V4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82"),
        V6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4"),
        Interface = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4"),
        AppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971"),
        Flags = new("632ce23b-5167-435c-86d7-e903684aa80c");
    /// <summary>
    /// Returns the same list instance typed as read-only, so readers see later changes made to
    /// CurrentBlockIds.
    /// </summary>
    public static IReadOnlyList<ulong> BlockFilterIds => CurrentBlockIds;
    /// <summary>
    /// Defaults to the running executable's path, and callers can overwrite it.
    /// </summary>
    public static string? DesktopPath { get; set; } = Environment.ProcessPath;
    static readonly List<ulong> CurrentBlockIds = new();
    static string Core => TunRuntime.CorePath;
    /// <summary>
    /// Resolved on every access as System32\OpenSSH\sshd.exe under the Windows folder.
    /// </summary>
    static string Ssh => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "OpenSSH", "sshd.exe");
    /// <summary>
    /// Throws before returning if any measured value differs, so a returned object always carries
    /// the expected numbers.
    /// </summary>
    public static object InspectLayout()
    {
        // The expected offsets follow from x64 alignment. Key 16, Display 16, Flags 4 plus 4
        // padding, ProviderKey 8, Blob 16, Layer and Sublayer 32 and Weight 16 reach 112.
        // ConditionCount with padding and Conditions reach 128. ActionInfo adds 20 to reach 148,
        // and ContextUnion's ulong aligns it to 152. Context, Reserved and Id reach 184, and
        // EffectiveWeight ends at 200. Condition is 16+4+4 padding+16 = 40.
        if (IntPtr.Size != 8 || Marshal.SizeOf<Filter>() != 200 || Marshal.SizeOf<Condition>() != 40 ||
            Marshal.OffsetOf<Filter>(nameof(Filter.Context)).ToInt32() != 152 ||
            Marshal.OffsetOf<Filter>(nameof(Filter.EffectiveWeight)).ToInt32() != 184)
            throw new Exception("Unexpected x64 WFP ABI layout; no filters changed.");
        // NativeCalls is always 0 because only marshaling metadata is measured.
        return new { PointerBytes = IntPtr.Size, FilterBytes = Marshal.SizeOf<Filter>(),
            ConditionBytes = Marshal.SizeOf<Condition>(),
            ContextOffset = Marshal.OffsetOf<Filter>(nameof(Filter.Context)).ToInt32(),
            EffectiveWeightOffset = Marshal.OffsetOf<Filter>(nameof(Filter.EffectiveWeight)).ToInt32(),
            NativeCalls = 0 };
    }
    /// <summary>
    /// Returns true at the first candidate that exists with a block action. Absent candidates are
    /// skipped, and any other lookup error throws.
    /// </summary>
    public static bool IsActive()
    {
        TunRuntime.RequireNetworkingMachine(true);
        Check(FwpmEngineOpen0(null, 10, IntPtr.Zero, IntPtr.Zero, out var engine), "open WFP");
        try
        {
            for (var i = 0; i < RuleCount; i++)
            {
                var key = Key(i); var status = FwpmFilterGetByKey0(engine, ref key, out var ptr);
                if (status == FilterNotFound) continue; Check(status, "read legacy filter");
                // 0x00001001 is WFP's terminating block action. The finally block frees the
                // returned buffer even when the method returns true.
                try { if (Marshal.PtrToStructure<Filter>(ptr).Action.Type == 0x00001001) return true; }
                finally { FwpmFreeMemory0(ref ptr); }
            }
            return false;
        } finally { FwpmEngineClose0(engine); }
    }
    /// <summary>
    /// Deletes every candidate filter, then the sublayer and the provider. It throws afterward only
    /// if a filter delete failed for a reason other than absence.
    /// </summary>
    public static void Remove()
    {
        TunRuntime.RequireNetworkingMachine(true);
        Check(FwpmEngineOpen0(null, 10, IntPtr.Zero, IntPtr.Zero, out var engine), "open WFP");
        try
        {
            uint deleteError = 0;
            // Every candidate is deleted even if an earlier one fails.
            for (var i = 0; i < RuleCount; i++)
            {
                var key = Key(i); var status = FwpmFilterDeleteByKey0(engine, ref key);
                // Keeps only the latest unexpected status, so with several failures the exception
                // reports the last one.
                if (status != 0 && status != FilterNotFound) deleteError = status;
            }
            // Filters go first because WFP will not delete a sublayer or provider that filters
            // still reference. The statuses of these two deletes are ignored and never throw.
            var sub = Sublayer; FwpmSubLayerDeleteByKey0(engine, ref sub);
            var provider = Provider; FwpmProviderDeleteByKey0(engine, ref provider);
            Check(deleteError, "remove legacy filters");
        }
        finally { FwpmEngineClose0(engine); }
    }
    /// <summary>
    /// Wraps a nonzero status in a Win32Exception whose message names the operation and gives the
    /// status as eight hex digits, e.g. status 10 gives "open WFP: WFP 0x0000000a".
    /// </summary>
    static void Check(uint error, string operation) { if (error != 0) throw new Win32Exception((int)error, $"{operation}: WFP 0x{error:x8}"); }
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)] static extern uint FwpmEngineOpen0(string? server, uint auth, IntPtr identity, IntPtr session, out IntPtr engine);
    [DllImport("fwpuclnt.dll")] static extern uint FwpmEngineClose0(IntPtr engine);
    [DllImport("fwpuclnt.dll")] static extern uint FwpmProviderGetByKey0(IntPtr engine, ref Guid key, out IntPtr provider);
    [DllImport("fwpuclnt.dll")] static extern uint FwpmProviderDeleteByKey0(IntPtr engine, ref Guid key);
    [DllImport("fwpuclnt.dll")] static extern uint FwpmSubLayerDeleteByKey0(IntPtr engine, ref Guid key);
    [DllImport("fwpuclnt.dll")] static extern uint FwpmFilterGetByKey0(IntPtr engine, ref Guid key, out IntPtr filter);
    [DllImport("fwpuclnt.dll")] static extern uint FwpmFilterDeleteByKey0(IntPtr engine, ref Guid key);
    [DllImport("fwpuclnt.dll")] static extern void FwpmFreeMemory0(ref IntPtr memory);

    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)] static extern uint ConvertInterfaceAliasToLuid(string alias, out ulong luid);
    /// <summary>
    /// Two wide-string pointers, 16 bytes on x64, which the offsets in InspectLayout count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct Display { [MarshalAs(UnmanagedType.LPWStr)] public string? Name; [MarshalAs(UnmanagedType.LPWStr)] public string? Description; }
    [StructLayout(LayoutKind.Sequential)] struct Blob { public uint Size; public IntPtr Data; }
    [StructLayout(LayoutKind.Sequential)] struct Value { public uint Type; public IntPtr Data; }
    [StructLayout(LayoutKind.Sequential)] struct Condition { public Guid Field; public uint Match; public Value Value; }
    /// <summary>
    /// Overlays a ulong and a Guid at offset 0 within 16 bytes, so the union takes its 8-byte
    /// alignment from the ulong.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)] struct ContextUnion { [FieldOffset(0)] public ulong RawContext; [FieldOffset(0)] public Guid ProviderContext; }
    [StructLayout(LayoutKind.Sequential)] struct ActionInfo { public uint Type; public Guid Key; }
    [StructLayout(LayoutKind.Sequential)] struct ProviderInfo { public Guid Key; public Display Display; public uint Flags; public Blob Data; public IntPtr Service; }
    [StructLayout(LayoutKind.Sequential)] struct SublayerInfo { public Guid Key; public Display Display; public uint Flags; public IntPtr ProviderKey; public Blob Data; public ushort Weight; }
    /// <summary>
    /// Field order and types fix the offsets checked by InspectLayout and used by IsActive to read
    /// Action, so reordering or retyping any member breaks both.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Filter
    {
        public Guid Key; public Display Display; public uint Flags; public IntPtr ProviderKey;
        public Blob Data; public Guid Layer; public Guid Sublayer; public Value Weight;
        public uint ConditionCount; public IntPtr Conditions; public ActionInfo Action;
        public ContextUnion Context; public IntPtr Reserved; public ulong Id; public Value EffectiveWeight;
    }
}
