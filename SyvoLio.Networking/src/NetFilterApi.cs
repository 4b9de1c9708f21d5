/*
 * Declares the cdecl interface to nfapi.dll. This covers the callback delegate types, the Events
 * table of callbacks passed to nf_init as a pointer, the packed Rule record used by the rule
 * calls, and the calls that post or stop filtering TCP and UDP traffic by connection id.
 * DevicePath turns a drive-letter path into a device path, and Check turns a nonzero status into
 * an IOException.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SyvoLio.Networking;
internal static class NetFilterApi
{
    internal const string Library = "nfapi.dll";
    /// <summary>
    /// Delegates marshaled into Events become native function pointers. Callers must keep the
    /// delegate instances referenced for as long as the library can call them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void ThreadEvent();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void IdEvent(ulong id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void InfoEvent(ulong id, nint info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void DataEvent(ulong id, nint data, int length);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void UdpEvent(ulong id, nint address, nint data, int length, nint options);
    [DllImport(Library, CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl)] internal static extern int nf_init(string name, nint events);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] internal static extern void nf_free();
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] internal static extern void nf_setOptions(uint threads, uint flags);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] internal static extern int nf_setRulesEx([In] Rule[] rules, int count);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] internal static extern int nf_addRuleEx(ref Rule rule, int toHead);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] internal static extern int nf_deleteRules();
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] internal static extern int nf_tcpDisableFiltering(ulong id);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] internal static extern int nf_udpDisableFiltering(ulong id);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] internal static extern int nf_tcpPostSend(ulong id, nint data, int length);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] internal static extern int nf_tcpPostReceive(ulong id, nint data, int length);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] internal static extern int nf_udpPostSend(ulong id, nint address, nint data, int length, nint options);
    /// <summary>
    /// Two managed signatures reach the same native function: this one marshals byte arrays, and
    /// UdpReceive passes raw pointers through unchanged.
    /// </summary>
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] internal static extern int nf_udpPostReceive(ulong id, byte[] address, byte[] data, int length, byte[] options);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="nf_udpPostReceive")] internal static extern int UdpReceive(ulong id, nint address, nint data, int length, nint options);
    /// <summary>
    /// Each delegate marshals to one function pointer in declaration order, so moving a field
    /// routes events to the wrong handler.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Events
    {
        public ThreadEvent Start, End;
        public InfoEvent TcpConnect, TcpConnected, TcpClosed;
        public DataEvent TcpReceive, TcpSend;
        public IdEvent TcpCanReceive, TcpCanSend;
        public InfoEvent UdpCreated, UdpConnect, UdpClosed;
        public UdpEvent UdpReceive, UdpSend;
        public IdEvent UdpCanReceive, UdpCanSend;
    }
    /// <summary>
    /// Pack=1 removes padding, so the record is 4+4+1+2+2+2+64+4+520+36+4 = 643 bytes, with
    /// ProcessName taking 260 UTF-16 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=1)] internal struct Rule
    {
        public int Protocol;
        public uint ProcessId;
        public byte Direction; public ushort LocalPort, RemotePort, Family;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=64)] public byte[] Addresses;
        public uint Flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)] public string ProcessName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=36)] public byte[] Tail; public uint ProxyId;
        /// <summary>
        /// Allocates Addresses and Tail at exactly their SizeConst lengths and lowercases the mask.
        /// The address bytes stay zeroed, and the ports and ProxyId stay 0.
        /// </summary>
        public static Rule Create(int protocol, uint flags, string mask = "", uint pid = 0) => new Rule{Protocol=protocol,ProcessId=pid,Direction=2,Family=2,Addresses=new byte[64],Flags=flags,ProcessName=mask.ToLowerInvariant(),Tail=new byte[36]};
    }
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern uint QueryDosDevice(string device, StringBuilder target, int size);
    /// <summary>
    /// Needs a path that starts with a drive such as "C:", since a shorter string throws from the
    /// slice. For "C:\Games\a.exe", the result is the device name for "C:" followed by
    /// "\Games\a.exe".
    /// </summary>
    internal static string DevicePath(string path)
    {
        var target=new StringBuilder(32768);
        // Only the first null-terminated target reaches the StringBuilder. A zero return throws
        // rather than returning the path unchanged.
        if(QueryDosDevice(path[..2],target,target.Capacity)==0)throw new IOException("Cannot resolve capture image device.");
        return target+path[2..];
    }
    /// <summary>
    /// Any nonzero status, positive or negative, throws with that status in the message.
    /// </summary>
    internal static void Check(int status) { if (status != 0) throw new IOException("NetFilter operation failed (" + status + "). Using your normal connection."); }
}
