/*
 * Fixes the installation layout and checks it before networking runs. The install folder under
 * Program Files holds the desktop, the worker, the routing core and the NetFilter package; the
 * private state folder under ProgramData holds the worker's logs, locks and heartbeat files and is
 * writable only by SYSTEM and Administrators. Every check throws on failure and never repairs an
 * installation, except that the elevated worker creates its missing state folder with the private
 * ACL. RoutingBackend and NetFilterPackage group the checks a routing start needs.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace SyvoLio.Core;

public static class TunRuntime
{
#if DEBUG
    public const bool IsRelease = false;
#else
    public const bool IsRelease = true;
#endif
    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SyvoLio");
    public static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SyvoLio");
    public static string DesktopPath => Path.Combine(DirectoryPath, "SyvoLio.exe");
    public static string WorkerPath => Path.Combine(DirectoryPath, "SyvoLio.Networking.exe");
    public static string CorePath => Path.Combine(DirectoryPath, "sing-box.exe");
    /// <summary>
    /// Left by Setup when earlier networking artifacts need the worker's --recover run.
    /// </summary>
    public static string RecoveryHintPath => Path.Combine(StatePath, "recover-networking");

    /// <summary>
    /// A stable id for this PC that does not reveal the Windows machine GUID: the first 32 hex
    /// characters of its SHA-256.
    /// </summary>
    public static string DeviceId()
    {
        var machine = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid", null)?.ToString();
        if (string.IsNullOrWhiteSpace(machine)) throw new IOException("Windows has no machine id.");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("SyvoLio:" + machine)))[..32];
    }

    public static void RequireNetworkingMachine(bool requireElevation)
    {
        // The worker's interop structs are laid out for x64 only.
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64)
            throw new PlatformNotSupportedException("SyvoLio networking needs 64-bit Windows.");
        if (requireElevation && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("SyvoLio networking needs administrator permission.");
    }

    /// <summary>
    /// The worker, the core and the NetFilter package must be installed; the desktop's own test
    /// modes also need the installed desktop.
    /// </summary>
    public static void RequireInstalled(bool desktop)
    {
        RequireNetworkingMachine(false);
        string[] files = [WorkerPath, CorePath, .. NetFilterPackage.Files.Select(f => Path.Combine(DirectoryPath, f))];
        foreach (var file in desktop ? [DesktopPath, .. files] : files)
        {
            try { RequireProtectedPath(file); }
            catch (FileNotFoundException) { throw new IOException("SyvoLio is not installed completely. Run SyvoLio Setup again."); }
        }
    }

    /// <summary>
    /// Creates the state folder with the private ACL when it is missing, then refuses a redirected
    /// state folder or one that lets everyone, users or interactive sessions write.
    /// </summary>
    public static void RequirePrivateState()
    {
        RequireNetworkingMachine(true);
        var directory = new DirectoryInfo(StatePath);
        if (!directory.Exists)
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            directory.Create(security);
            directory.Refresh();
        }
        if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("The networking state folder is redirected.");
        const FileSystemRights write = FileSystemRights.Write | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        var shared = new[] { WellKnownSidType.WorldSid, WellKnownSidType.AuthenticatedUserSid, WellKnownSidType.BuiltinUsersSid, WellKnownSidType.InteractiveSid }
            .Select(sid => new SecurityIdentifier(sid, null)).ToArray();
        foreach (FileSystemAccessRule rule in directory.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & write) != 0
                && shared.Contains(rule.IdentityReference))
                throw new UnauthorizedAccessException("The networking state folder is not private.");
        }
    }

    /// <summary>
    /// A protected path lies inside the install or state folder with no redirected folder or file
    /// on the way, so only administrators can have placed it. A missing file is refused unless
    /// mustExist is false.
    /// </summary>
    public static void RequireProtectedPath(string path, bool mustExist = true)
    {
        var full = Path.GetFullPath(path);
        var root = new[] { DirectoryPath, StatePath }.Select(Path.GetFullPath)
            .FirstOrDefault(r => full.StartsWith(Path.TrimEndingDirectorySeparator(r) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            ?? throw new UnauthorizedAccessException("Path is outside the protected installation.");
        for (var current = full; current.Length >= root.Length; current = Path.GetDirectoryName(current)!)
        {
            var info = new FileInfo(current);
            if (info.Exists || Directory.Exists(current))
            {
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new UnauthorizedAccessException("Protected path is redirected.");
            }
            else if (current == full && mustExist) throw new FileNotFoundException("Protected file is missing.", full);
        }
    }
}

/// <summary>
/// Checks that the per-app routing backend can start: a supported machine, a complete
/// installation and its NetFilter package; RequireAvailable also needs the driver registered.
/// </summary>
public static class RoutingBackend
{
    public static void RequireInstallation(bool requireElevation)
    {
        TunRuntime.RequireNetworkingMachine(requireElevation);
        TunRuntime.RequireInstalled(false);
        NetFilterPackage.Verify(TunRuntime.DirectoryPath);
    }

    public static void RequireAvailable()
    {
        RequireInstallation(false);
        NetFilterPackage.RequireRegistration();
    }
}

/// <summary>
/// The NetFilter package installed beside the worker: its user-mode library and the netfilter2
/// driver that Setup registers as a kernel service.
/// </summary>
public static class NetFilterPackage
{
    public const string Library = "nfapi.dll";
    public const string Driver = "netfilter2.sys";
    public static readonly string[] Files = [Library, Driver];

    public static void Verify(string directory)
    {
        foreach (var file in Files)
        {
            var path = Path.Combine(directory, file);
            try { TunRuntime.RequireProtectedPath(path); }
            catch (FileNotFoundException) { throw new IOException("The NetFilter package is incomplete. Run SyvoLio Setup again."); }
            if (new FileInfo(path).Length == 0) throw new IOException("The NetFilter package is damaged. Run SyvoLio Setup again.");
        }
    }

    /// <summary>
    /// The netfilter2 service must exist and load the driver from this installation.
    /// </summary>
    public static void RequireRegistration()
    {
        var image = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\netfilter2",
            "ImagePath", null)?.ToString()?.Trim().Trim('"');
        if (image?.StartsWith(@"\??\", StringComparison.Ordinal) == true) image = image[4..];
        var expected = Path.Combine(TunRuntime.DirectoryPath, Driver);
        if (string.IsNullOrEmpty(image) || !Path.IsPathFullyQualified(image)
            || !Path.GetFullPath(image).Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The NetFilter driver registration is missing or points to a different package.");
    }
}

/// <summary>
/// Windows asked for administrator permission and the user declined (Win32 error 1223).
/// </summary>
public sealed class AdministratorPermissionCancelledException()
    : IOException("Windows administrator permission was cancelled.");

/// <summary>
/// A public, routable IPv4 literal in canonical dotted form: private, shared, loopback,
/// link-local, documentation, benchmarking, multicast and reserved ranges are refused.
/// </summary>
public static class PublicIPv4
{
    public static bool IsValid(string? value)
    {
        if (value is null || value.Length > 15 || !IPAddress.TryParse(value, out var ip)
            || ip.AddressFamily != AddressFamily.InterNetwork || ip.ToString() != value) return false;
        var b = ip.GetAddressBytes();
        return !(b[0] is 0 or 10 or 127 or >= 224
            || (b[0] == 100 && b[1] is >= 64 and < 128)
            || (b[0] == 169 && b[1] == 254)
            || (b[0] == 172 && b[1] is >= 16 and < 32)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 192 && b[1] == 0 && b[2] is 0 or 2)
            || (b[0] == 198 && b[1] is 18 or 19)
            || (b[0] == 198 && b[1] == 51 && b[2] == 100)
            || (b[0] == 203 && b[1] == 0 && b[2] == 113));
    }

    public static string Require(string? value)
        => IsValid(value) ? value! : throw new ArgumentException("Use a public IPv4 address.");
}

public sealed record PhysicalPath(NetworkInterface Adapter, IPAddress Gateway);

/// <summary>
/// Finds the adapter that carries ordinary traffic: an up, non-loopback, non-tunnel adapter with
/// an IPv4 address, preferring one with an IPv4 default gateway. Gateway is IPAddress.Any when the
/// adapter has none; null means no such adapter.
/// </summary>
public static class PhysicalAdapter
{
    public static PhysicalPath? FindPath()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(a => a.OperationalStatus == OperationalStatus.Up
                && a.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                && a.GetIPProperties().UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
            .Select(a => new PhysicalPath(a, a.GetIPProperties().GatewayAddresses.Select(g => g.Address)
                .FirstOrDefault(g => g.AddressFamily == AddressFamily.InterNetwork && !g.Equals(IPAddress.Any)) ?? IPAddress.Any))
            .OrderBy(p => p.Gateway.Equals(IPAddress.Any))
            .FirstOrDefault();
    }
}
