/*
 * Finds and removes a fixed set of twelve Windows Filtering Platform filters, along with their
 * sublayer and provider, whose keys come from a release or non-release GUID prefix. IsActive and
 * Remove each open their own engine session, walk the twelve keys produced by Key, and always
 * close the session in a finally block. Filter records read back from the engine are marshaled
 * into the sequential structs at the end of the class, and InspectLayout checks their x64 layout
 * without calling any native function. Every native status code that is checked goes through
 * Check, which turns any nonzero value into an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace SyvoLio.Networking;

public static class LegacyEgressCleanup
{
    private const uint AlreadyExists = 0x8032_0009, FilterNotFound = 0x8032_0003, ProviderNotFound = 0x8032_0005, SublayerNotFound = 0x8032_0007;
    private const int RuleCount = 12;
    /// <summary>
    /// The release flag picks one of two key sets, and Key makes the same choice, so filters,
    /// sublayer and provider always share one flavor.
    /// </summary>
    private static readonly Guid Provider = new(SyvoLio.Core.TunRuntime.IsRelease ? "5e202027-c67c-476c-a5bb-ce027a120001" : "5e202027-c67c-476c-a5bb-ce027a110001");
    private static readonly Guid Sublayer = new(SyvoLio.Core.TunRuntime.IsRelease ? "5e202027-c67c-476c-a5bb-ce027a120002" : "5e202027-c67c-476c-a5bb-ce027a110002");
    private static readonly Guid V4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82"), V6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    private static readonly Guid Interface = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4"), AppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971"), Flags = new("632ce23b-5167-435c-86d7-e903684aa80c");
    private static readonly List<ulong> CurrentBlockIds = [];
    public static string? DesktopPath { get; set; } = Environment.ProcessPath;
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)] private static extern uint FwpmEngineOpen0(string? server, uint auth, nint identity, nint session, out nint engine);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmEngineClose0(nint engine);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmProviderGetByKey0(nint engine, ref Guid key, out nint provider);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmProviderDeleteByKey0(nint engine, ref Guid key);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmSubLayerDeleteByKey0(nint engine, ref Guid key);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmFilterGetByKey0(nint engine, ref Guid key, out nint filter);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmFilterDeleteByKey0(nint engine, ref Guid key);
    [DllImport("fwpuclnt.dll")] private static extern void FwpmFreeMemory0(ref nint memory);
    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)] private static extern uint ConvertInterfaceAliasToLuid(string alias, out ulong luid);

    public static IReadOnlyList<ulong> BlockFilterIds => CurrentBlockIds;
    private static string Core => SyvoLio.Core.TunRuntime.CorePath;
    private static string Ssh => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "OpenSSH", "sshd.exe");

    /// <summary>
    /// Sizes and offsets follow from sequential x64 layout. In Filter, padding after Flags and
    /// after ConditionCount, plus the 8-byte alignment of ContextUnion, puts Context at 152, Id at
    /// 176 and EffectiveWeight at 184, for 200 bytes in total. Any mismatch throws before a result
    /// is returned, and NativeCalls is always 0.
    /// </summary>
    public static object InspectLayout()
    {
        if (IntPtr.Size != 8 || Marshal.SizeOf<Filter>() != 200 || Marshal.SizeOf<Condition>() != 40 || Marshal.OffsetOf<Filter>(nameof(Filter.Context)).ToInt32() != 152 || Marshal.OffsetOf<Filter>(nameof(Filter.EffectiveWeight)).ToInt32() != 184)
            throw new Exception("Unexpected x64 WFP ABI layout; no filters changed.");
        return new { PointerBytes = IntPtr.Size, FilterBytes = Marshal.SizeOf<Filter>(), ConditionBytes = Marshal.SizeOf<Condition>(), ContextOffset = Marshal.OffsetOf<Filter>(nameof(Filter.Context)).ToInt32(), EffectiveWeightOffset = Marshal.OffsetOf<Filter>(nameof(Filter.EffectiveWeight)).ToInt32(), NativeCalls = 0 };
    }

    public static bool IsActive()
    {
        SyvoLio.Core.TunRuntime.RequireNetworkingMachine(true);
        Check(FwpmEngineOpen0(null, 10, nint.Zero, nint.Zero, out var engine), "open WFP");
        try
        {
            for (var i = 0; i < RuleCount; i++)
            {
                var key = Key(i);
                var status = FwpmFilterGetByKey0(engine, ref key, out var found);
                // A missing filter is skipped, but any other nonzero status throws through Check.
                if (status == FilterNotFound) continue;
                Check(status, "read legacy filter");
                // Returns true at the first filter whose action type is 0x1001. The inner finally
                // frees the engine-allocated record even on that early return, and the outer
                // finally still closes the session.
                try { if (Marshal.PtrToStructure<Filter>(found).Action.Type == 0x1001u) return true; }
                finally { FwpmFreeMemory0(ref found); }
            }
            // Reached when none of the twelve filters exists or none of them has that action type.
            return false;
        }
        finally { FwpmEngineClose0(engine); }
    }

    public static void Remove()
    {
        SyvoLio.Core.TunRuntime.RequireNetworkingMachine(true);
        Check(FwpmEngineOpen0(null, 10, nint.Zero, nint.Zero, out var engine), "open WFP");
        try
        {
            // Holds the most recent failing status other than not-found, so deletion goes on
            // across all twelve keys instead of stopping at the first failure.
            uint deleteError = 0;
            for (var i = 0; i < RuleCount; i++)
            {
                var key = Key(i);
                var status = FwpmFilterDeleteByKey0(engine, ref key);
                if (status != 0 && status != FilterNotFound) deleteError = status;
            }
            // Runs after the filter loop, so the sublayer and provider are deleted once the
            // filters in them are gone, and their statuses are ignored. The static readonly Guids
            // are copied to locals because a readonly field cannot be passed by ref.
            var sl = Sublayer; FwpmSubLayerDeleteByKey0(engine, ref sl);
            var provider = Provider; FwpmProviderDeleteByKey0(engine, ref provider);
            // Throws only after the sublayer and provider deletions have been attempted, so a
            // failed filter deletion does not skip them.
            Check(deleteError, "remove legacy filters");
        }
        finally { FwpmEngineClose0(engine); }
    }

    /// <summary>
    /// Builds the last GUID group from a two-digit flavor tag and index plus 100 padded to four
    /// digits. For example, index 0 in a release build gives ce027a120100, and index 11 gives
    /// ce027a120111.
    /// </summary>
    private static Guid Key(int index) => new($"5e202027-c67c-476c-a5bb-ce027a{(SyvoLio.Core.TunRuntime.IsRelease ? "12" : "11")}{index + 100:0000}");
    /// <summary>
    /// The unsigned status is cast to int for Win32Exception, and the message repeats it as eight
    /// hex digits.
    /// </summary>
    private static void Check(uint error, string operation) { if (error != 0) throw new System.ComponentModel.Win32Exception((int)error, $"{operation}: WFP 0x{error:x8}"); }

    /// <summary>
    /// Both fields start at offset 0 and the size is fixed at 16, so Context takes 16 bytes inside
    /// Filter whichever member is read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)] private struct ContextUnion { [FieldOffset(0)] public ulong RawContext; [FieldOffset(0)] public Guid ProviderContext; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Display { [MarshalAs(UnmanagedType.LPWStr)] public string Name; [MarshalAs(UnmanagedType.LPWStr)] public string Description; }
    [StructLayout(LayoutKind.Sequential)] private struct Blob { public uint Size; public nint Data; }
    [StructLayout(LayoutKind.Sequential)] private struct ActionInfo { public uint Type; public Guid Key; }
    [StructLayout(LayoutKind.Sequential)] private struct SublayerInfo { public Guid Key; public Display Display; public uint Flags; public nint ProviderKey; public Blob Data; public ushort Weight; }
    [StructLayout(LayoutKind.Sequential)] private struct ProviderInfo { public Guid Key; public Display Display; public uint Flags; public Blob Data; public nint Service; }
    [StructLayout(LayoutKind.Sequential)] private struct Value { public uint Type; public nint Data; }
    [StructLayout(LayoutKind.Sequential)] private struct Condition { public Guid Field; public uint Match; public Value Value; }
    /// <summary>
    /// Field order must match the native record that IsActive reads through PtrToStructure, and
    /// InspectLayout verifies the size and offsets that depend on it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Filter { public Guid Key; public Display Display; public uint Flags; public nint ProviderKey; public Blob Data; public Guid Layer, Sublayer; public Value Weight; public uint ConditionCount; public nint Conditions; public ActionInfo Action; public ContextUnion Context; public nint Reserved; public ulong Id; public Value EffectiveWeight; }
}
