/*
 * Runs the ALU updater as its own process against a prepared update archive, then checks what ends
 * up in the install folder. It builds __syvolio_update.zip in a private temp folder and puts an
 * old syvolio.dll in the install folder. It then starts ALU with the install folder as its working
 * directory and TMPDIR set to the temp folder. After the process exits, it expects replaced and
 * new files, no copy of ALU.dll, and nothing written above the install folder.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace SyvoLio.Tests;

public class AluTests
{
    [Fact]
    public void ExtractsTheUpdateIntoTheWorkingFolderSkippingItsOwnFilesAndEscapes()
    {
        // Everything lives under one fresh folder. The entry ../outside.txt, resolved against
        // install, would land at root/outside.txt, which is what the last assertion looks for.
        var root = Directory.CreateTempSubdirectory("alu-").FullName;
        var temp = Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName;
        var install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
        using (var zip = ZipFile.Open(Path.Combine(temp, "__syvolio_update.zip"), ZipArchiveMode.Create))
        {
            // Disposing the writer closes each entry's stream before the next CreateEntry, since a
            // ZipArchive in Create mode allows only one open entry stream at a time.
            void Add(string name, string text) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(text); }
            Add("syvolio.dll", "new");
            Add("web/index.html", "page");
            Add("ALU.dll", "own");
            Add("../outside.txt", "escape");
        }
        File.WriteAllText(Path.Combine(install, "syvolio.dll"), "old");
        // Swaps the test project's path segment for ALU inside this test's own base directory.
        // That directory ends with a separator, so the file name can be appended directly.
        var alu = AppContext.BaseDirectory.Replace(Path.Combine("tests", "SyvoLio.Tests"), "ALU") + "ALU.dll";
        // In a process namespace of its own, ALU sees (and stops) no syvolio process of this machine.
        var start = new ProcessStartInfo("unshare", ["-pf", "--mount-proc", "dotnet", alu]) { WorkingDirectory = install, RedirectStandardError = true, RedirectStandardOutput = true };
        // On Linux, .NET's temp path comes from TMPDIR, so the child's temp folder is the one
        // holding the archive.
        start.Environment["TMPDIR"] = temp;
        using var process = Process.Start(start)!;
        // WaitForExit returns false after 30 seconds instead of throwing, so a hung updater fails
        // this assertion rather than stalling the run.
        Assert.True(process.WaitForExit(30_000));

        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "syvolio.dll")));
        Assert.Equal("page", File.ReadAllText(Path.Combine(install, "web", "index.html")));
        Assert.False(File.Exists(Path.Combine(install, "ALU.dll")));
        Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
    }
}
