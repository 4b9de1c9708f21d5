/*
 * Applies a downloaded update by replacing the running app's files. Each loop pass looks for
 * processes whose name contains syvolio: if any are found it kills them, waits a second and checks
 * again; once none remain it extracts the update archive from the temp folder into the current
 * working directory and launches syvolio.exe. It returns 1 when the archive is missing, or on the
 * 45th pass, so at most 44 kill-and-wait rounds run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace ALU
{
    class Program
    {
        static async Task<int> Main(string[] args)
        {   
            string SaveZipAt = Path.Combine(Path.GetTempPath(), "__syvolio_update.zip");

            if (!File.Exists(SaveZipAt))
            {
                return 1;
            }

            int timesRan = 0;

            while (true)
            {
                timesRan++;

                if (timesRan == 45)
                {
                    return 1;
                }

                Process[] processes = Process.GetProcesses().Where(x => x.ProcessName.ToLower().Contains("syvolio")).ToArray();

                if (processes.Length == 0)
                {
                    using (ZipArchive archive = ZipFile.OpenRead(SaveZipAt))
                    {
                        // The trailing separator added below makes the StartsWith test match only
                        // paths inside this folder, not a sibling folder whose name starts with
                        // the same text.
                        string baseDir = Path.GetFullPath("./");

                        if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            baseDir += Path.DirectorySeparatorChar;
                        }
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // Skips directory entries, whose Name is empty, and any file whose
                            // name contains ALU.
                            if (entry.Name == "" || entry.Name.Contains("ALU"))
                            {
                                continue;
                            }

                            string path = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));

                            // An entry such as ../x resolves outside baseDir and is skipped rather
                            // than written.
                            if (!path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            string dirPath = Path.GetDirectoryName(path);

                            if (!Directory.Exists(dirPath))
                            {
                                Directory.CreateDirectory(dirPath);
                            }

                            if (entry.Name != "")
                            {
                                entry.ExtractToFile(path, true);
                            }
                        }
                    }

                    await Task.Delay(1000);

                    Process.Start(new ProcessStartInfo("syvolio.exe") { UseShellExecute = true });

                    Environment.Exit(0);

                    return 0;
                }
                else
                {
                    foreach (Process proc in processes)
                    {
                        proc.Kill();
                    }

                    // Killed processes may still be listed until they exit, so the next pass
                    // checks again after this delay.
                    await Task.Delay(1000);

                    continue;
                }
            }
        }
    }
}
