/*
 * Runs the built updater under mono in temporary install folders and checks what it leaves behind.
 * Each test builds a folder with installFolder, adds files with write and calls runUpdater, which
 * blocks until the updater exits. It then calls restarted, which waits for the relaunched
 * application to log the "/frissitve" argument and kills every process running from that folder.
 * Between them, the tests check file copying, skipped files, logging when the update fails, and
 * which running application gets closed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FruitDeliveryUpd.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Assumes the test output lies four levels below the repository root: for example,
        /// tests/bin/Debug/net10.0/ climbs through four ".." steps back to the root.
        /// </summary>
        static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string updaterExe = Path.Combine(root, "src/bin/Debug/net48/FruitDeliveryUpd.exe");
        static readonly string standInDir = Path.Combine(root, "stubs/bin/Debug/net10.0");

        // an install folder with the updater and the stand-in, plus an update folder
        static string installFolder()
        {
            // Format "N" gives 32 hex digits with no hyphens, so every test gets its own fresh
            // folder.
            string dir = Path.Combine(Path.GetTempPath(), "fdu-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "update"));
            File.Copy(updaterExe, Path.Combine(dir, "FruitDeliveryUpd.exe"));
            // The .NET app host needs its dll and runtimeconfig.json beside the exe to start.
            foreach (string f in new[] { "CydaRel Delivery.exe", "CydaRel Delivery.dll", "CydaRel Delivery.runtimeconfig.json" })
                File.Copy(Path.Combine(standInDir, f), Path.Combine(dir, f));
            return dir;
        }

        static void write(string dir, string relative, string text)
        {
            string path = Path.Combine(dir, relative);
            // Creates any parent folders the relative path names, such as update/sub for
            // "update/sub/b.txt".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static Process start(string fileName, string arguments, string workingDir)
        {
            // With shell execution off, WorkingDirectory becomes the child's current folder, which
            // is where the logging program writes delivery.log.
            return Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = workingDir, UseShellExecute = false });
        }

        // runs the updater as the application starts it
        static void runUpdater(string dir)
        {
            // Passes no arguments and uses the install folder as the working folder; the test
            // fails if the updater has not exited within 120000 ms.
            using (Process updater = start("mono", "FruitDeliveryUpd.exe", dir))
                Assert.True(updater.WaitForExit(120000));
        }

        // waits for the stand-in that the updater started, ends it and returns its log
        static string restarted(string dir)
        {
            string log = Path.Combine(dir, "delivery.log"), text = "";
            // Polls up to 100 times at 100 ms, about 10 s in total, and stops early once
            // "/frissitve" appears; if it never appears, the partial text is returned so the
            // caller's assertion fails.
            for (int i = 0; i < 100 && !text.Contains("/frissitve"); i++)
            {
                System.Threading.Thread.Sleep(100);
                text = File.Exists(log) ? File.ReadAllText(log) : "";
            }
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // Reading MainModule throws for inaccessible or already exited processes, so
                    // the empty catch skips them. Appending the separator stops a sibling folder
                    // such as fdu-abcd from matching fdu-abc.
                    if (p.MainModule.FileName.StartsWith(dir + Path.DirectorySeparatorChar))
                        p.Kill();
                }
                catch (Exception) { }
            }
            return text;
        }

        [Fact]
        public void UpdateCopiesFilesButNotItselfNorDatabases()
        {
            string dir = installFolder();
            byte[] updater = File.ReadAllBytes(Path.Combine(dir, "FruitDeliveryUpd.exe"));
            write(dir, "a.txt", "old");
            write(dir, "data.db", "old db");
            // The name has no .db extension, so the asserts below require the updater to recognise
            // this file as a database by its leading header text.
            write(dir, "store.bin", "SQLite format 3\0old");
            write(dir, "update/a.txt", "new");
            write(dir, "update/sub/b.txt", "sub");
            write(dir, "update/FruitDeliveryUpd.exe", "not an exe");
            write(dir, "update/data.db", "new db");
            write(dir, "update/store.bin", "new store");

            runUpdater(dir);
            Assert.Equal("/frissitve" + Environment.NewLine, restarted(dir));

            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Equal("sub", File.ReadAllText(Path.Combine(dir, "sub/b.txt")));
            Assert.Equal(updater, File.ReadAllBytes(Path.Combine(dir, "FruitDeliveryUpd.exe")));
            Assert.Equal("old db", File.ReadAllText(Path.Combine(dir, "data.db")));
            Assert.Equal("SQLite format 3\0old", File.ReadAllText(Path.Combine(dir, "store.bin")));
            string log = File.ReadAllText(Path.Combine(dir, "update.log"));
            Assert.Contains("Frissítő: adatbázis fájl kihagyva: data.db", log);
            Assert.Contains("Frissítő: adatbázis fájl kihagyva: store.bin", log);
            // A successful update is expected to remove the update folder.
            Assert.False(Directory.Exists(Path.Combine(dir, "update")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FailedUpdateIsLoggedKeptAndTheApplicationStillRestarted()
        {
            string dir = installFolder();
            write(dir, "sub", "a file where the update wants a folder");
            write(dir, "update/sub/x.txt", "x");

            runUpdater(dir);
            Assert.Equal("/frissitve" + Environment.NewLine, restarted(dir));

            Assert.Contains("Frissítő hiba: ", File.ReadAllText(Path.Combine(dir, "update.log")));
            Assert.True(File.Exists(Path.Combine(dir, "update/sub/x.txt")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ClosesOnlyTheApplicationOfItsOwnFolder()
        {
            string dir = installFolder();
            string other = installFolder();
            write(dir, "update/a.txt", "new");
            Process own = start(Path.Combine(dir, "CydaRel Delivery.exe"), "own", dir);
            Process foreign = start(Path.Combine(other, "CydaRel Delivery.exe"), "foreign", other);
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                runUpdater(dir);
                // These states are captured before restarted kills anything, so they reflect only
                // what the updater did; waited requires the updater to have run for at least 30 s
                // before closing the running application.
                bool waited = sw.Elapsed >= TimeSpan.FromSeconds(30), ownKilled = own.HasExited, foreignLeft = !foreign.HasExited;
                string log = restarted(dir);

                Assert.True(waited && ownKilled && foreignLeft);
                Assert.Equal("own" + Environment.NewLine + "/frissitve" + Environment.NewLine, log);
                Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "a.txt")));
            }
            finally
            {
                // Kills any leftover processes when an assertion throws, so the test does not
                // leave the application running.
                foreach (Process p in new[] { own, foreign })
                    if (!p.HasExited)
                        p.Kill();
            }
            Directory.Delete(dir, true);
            Directory.Delete(other, true);
        }
    }
}
