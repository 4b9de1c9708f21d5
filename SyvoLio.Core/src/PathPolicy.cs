/*
 * Turns full local Windows paths and bare executable or folder names into escaped, anchored regex
 * patterns, and decides whether an executable falls under a tunnel configuration. Every path
 * passes through Normalize, so a bad path surfaces as an ArgumentException. In Matches, exclusions
 * are tested before any inclusion rule and always win.
 */
namespace SyvoLio.Core;

public sealed record PathExclusion(string Path, bool IsDirectory);

public static class PathPolicy
{
    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value))
            throw new ArgumentException("Use a full Windows path.");
        var full = Path.GetFullPath(value.Trim()).Replace('/', '\\');
        // Any colon after the drive letter's colon at index 1 is rejected, so a path cannot name
        // an alternate stream.
        if (full.IndexOfAny(['*', '?', '"', '<', '>', '|']) >= 0 || full[2..].Contains(':') || full.Any(char.IsControl))
            throw new ArgumentException("Use a literal local path without wildcards or streams.");
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("Select a directory on a local drive.");
        return Path.TrimEndingDirectorySeparator(full);
    }
    /// <summary>
    /// Example: C:\Games becomes ^C:\\Games\\ which matches anything beneath that folder but not
    /// C:\Games2.
    /// </summary>
    public static string DirectoryPattern(string path) => "^" + Escape(Normalize(path).TrimEnd('\\') + "\\");
    public static string FilePattern(string path) => "^" + Escape(Normalize(path)) + "$";
    public static string AppProcessPattern(string value) => Path.IsPathFullyQualified(value) ? FilePattern(value) : ProcessPattern(value);
    /// <summary>
    /// A bare name matches only as the last path segment: game.exe becomes \\game\.exe$ so the
    /// match needs a preceding backslash.
    /// </summary>
    public static string ProcessPattern(string name) =>
        string.IsNullOrWhiteSpace(name) || name.Length > 120 || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.Length <= 4 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            ? throw new ArgumentException("The game has an invalid executable rule. Ask the administrator to update it.")
            : @"\\" + Escape(name) + "$";
    /// <summary>
    /// Both sides require a backslash, so the name matches only as a whole directory segment,
    /// anywhere in the path.
    /// </summary>
    public static string FolderNamePattern(string name) =>
        string.IsNullOrWhiteSpace(name) || name.Length > 120 || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            ? throw new ArgumentException("The game has an invalid folder rule. Ask the administrator to update it.")
            : @"\\" + Escape(name) + @"\\";
    static string Escape(string value)
    {
        var result = new System.Text.StringBuilder();
        foreach (var character in value)
        {
            if ("\\.^$|?*+()[]{}".Contains(character)) result.Append('\\');
            result.Append(character);
        }
        return result.ToString();
    }

    public static bool Matches(string executable, TunnelConfiguration config)
    {
        var path = Normalize(executable);
        if (config.Exclusions.Any(x => x.IsDirectory ? InDirectory(path, x.Path) : string.Equals(path, Normalize(x.Path), StringComparison.OrdinalIgnoreCase))) return false;
        // The folder check skips the drive segment and the file name, so for
        // C:\Games\Foo\bin\foo.exe only Games, Foo and bin are compared.
        return config.IncludeDirectories.Any(x => InDirectory(path, x)) ||
            config.ProcessNames.Any(x => string.Equals(Path.GetFileName(path), x, StringComparison.OrdinalIgnoreCase)) ||
            config.GameFolderName is { } folder && path.Split('\\').Skip(1).SkipLast(1).Any(x => string.Equals(x, folder, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// The appended separator stops C:\Game from matching C:\Games\x.exe.
    /// </summary>
    static bool InDirectory(string executable, string directory) => executable.StartsWith(Normalize(directory).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
}
