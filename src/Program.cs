/*
 * Applies a staged update to the folder it runs from. It first waits for, or kills, Delivery
 * processes started from that same folder. It then copies every file under the update subfolder
 * over the installation, except itself and any SQLite database, and deletes that subfolder.
 * Finally it restarts Delivery with the /frissitve switch. Errors are appended to update.log; any
 * failure while copying skips the remaining files and the folder deletion, but the restart is
 * still attempted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace FruitDeliveryUpd
{
    internal static class Program
    {
        /// <summary>
        /// Process name without the .exe extension, as Process.GetProcessesByName expects.
        /// </summary>
        const string deliveryprocess = "CydaRel Delivery";
        const string deliveryexe = "CydaRel Delivery.exe";

        // ez dönti el a kapcsolóval történő indítást
        const string frissitvekapcsolo = "/frissitve";

        [STAThread]
        static void Main()
        {
            // The trailing separator is required because paths are built by plain concatenation
            // and compared with it in sajatdeliveryk.
            string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
            string updateDir = exeDir + "update" + Path.DirectorySeparatorChar;

            try
            {
                // Runs before any copying so Delivery no longer holds its files open.
                deliverybezarasa(exeDir);

                if (Directory.Exists(updateDir))
                {
                    string updaterFajl = Path.GetFileName(Assembly.GetExecutingAssembly().Location);

                    foreach (string forras in Directory.GetFiles(updateDir, "*", SearchOption.AllDirectories))
                    {
                        // updateDir ends with a separator, so this yields a path relative to the
                        // update folder, usable under exeDir.
                        string relativ = forras.Substring(updateDir.Length);

                        // a frissítő nem írhatja felül saját magát (futás közben lockolt)
                        if (string.Equals(relativ, updaterFajl, StringComparison.OrdinalIgnoreCase))
                            continue;

                        string cel = exeDir + relativ;

                        // soha ne irjuk felül a telepitett adatbázist
                        if (vedettfajl(cel))
                        {
                            naplo(exeDir, "Frissítő: adatbázis fájl kihagyva: " + relativ);
                            continue;
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(cel));
                        masolas(forras, cel);
                    }

                    // Reached only when every copy succeeded; after an exception the update folder
                    // is left in place.
                    Directory.Delete(updateDir, true);
                }
            }
            catch (Exception e)
            {
                naplo(exeDir, "Frissítő hiba: " + e.Message);
            }

            try
            {
                // Runs even when the update phase failed, so Delivery is restarted either way.
                if (File.Exists(exeDir + deliveryexe))
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = exeDir + deliveryexe;
                    psi.Arguments = frissitvekapcsolo;
                    psi.WorkingDirectory = exeDir;
                    psi.UseShellExecute = false;

                    Process.Start(psi);
                }
            }
            catch (Exception e)
            {
                naplo(exeDir, "Frissítő: a Delivery nem indítható újra: " + e.Message);
            }
        }

        // megvarja, amig a sajat mappabol futo Delivery magatol bezarul, kulonben leallitja
        static void deliverybezarasa(string exeDir)
        {
            // Sixty polls of 500 ms give Delivery about 30 seconds to exit on its own before it is
            // killed.
            for (int i = 0; i < 60; i++)
            {
                if (sajatdeliveryk(exeDir).Length == 0)
                    return;

                Thread.Sleep(500);
            }

            // The list is queried again, so processes that exited after the last poll are not
            // included.
            foreach (Process p in sajatdeliveryk(exeDir))
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(10000);
                }
                catch
                {
                    // lezárta közben
                }
            }

            // Only reached after the 30-second wait ran out, whether or not a kill succeeded.
            Thread.Sleep(1000);
        }

        static Process[] sajatdeliveryk(string exeDir)
        {
            Process[] kozos = Process.GetProcessesByName(deliveryprocess);

            return Array.FindAll(kozos, delegate (Process p)
            {
                try
                {
                    // The trailing separator is added so the string matches exeDir exactly,
                    // case-insensitively; for example, C:\App\ matches c:\app\.
                    return string.Equals(
                        Path.GetDirectoryName(p.MainModule.FileName) + Path.DirectorySeparatorChar,
                        exeDir,
                        StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    // A process whose module path cannot be read is counted as one of its own, so
                    // it is waited on and killed too.
                    return true;
                }
            });
        }

        static bool vedettfajl(string fajl)
        {
            // Lowercasing makes names such as DATA.DB match the list below.
            string ext = Path.GetExtension(fajl).ToLowerInvariant();

            if (ext == ".sqlite" || ext == ".sqlite3" || ext == ".db" || ext == ".db3")
                return true;

            // fejlec alapjan is: tetszoleges SQLite adatbazis marad meg
            try
            {
                if (!File.Exists(fajl))
                    return false;

                byte[] fejlec = new byte[16];

                using (FileStream fs = new FileStream(fajl, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A file shorter than 16 bytes cannot carry the SQLite header, so it is not
                    // protected.
                    if (fs.Read(fejlec, 0, fejlec.Length) < fejlec.Length)
                        return false;
                }

                // Compares the first 15 bytes with the SQLite header text; the 16th byte of the
                // header is its terminating zero.
                return System.Text.Encoding.ASCII.GetString(fejlec, 0, 15) == "SQLite format 3";
            }
            catch
            {
                // A target that exists but cannot be read is treated as protected and is not
                // overwritten.
                return true;
            }
        }

        static void masolas(string forras, string cel)
        {
            // a Delivery elengedett lockja utan par ms-mal szabadul fel
            for (int proba = 1; ; proba++)
            {
                // Up to ten attempts with one-second pauses; the tenth failure rethrows, which
                // ends the copy loop in Main and leaves the update folder in place.
                try
                {
                    File.Copy(forras, cel, true);
                    break;
                }
                catch (IOException)
                {
                    if (proba >= 10)
                        throw;

                    Thread.Sleep(1000);
                }
                catch (UnauthorizedAccessException)
                {
                    if (proba >= 10)
                        throw;

                    Thread.Sleep(1000);
                }
            }
        }

        static void naplo(string exeDir, string uzenet)
        {
            try
            {
                // Uses local time; any error while writing is swallowed, so logging can never stop
                // the update or the restart.
                File.AppendAllText(
                    exeDir + "update.log",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + uzenet + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
