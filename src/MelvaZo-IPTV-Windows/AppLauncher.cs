/*
 * Unpacks a zip embedded as a manifest resource into a per-user folder under local application
 * data when that folder has no ready marker, then starts the unpacked executable. Extraction goes
 * into a uniquely named temporary sibling folder. That folder gets the marker and is then moved
 * into place, so the final folder counts as usable only once the marker exists. Before launching,
 * the launcher copies itself to a fixed path and repoints an existing desktop shortcut there. Any
 * failure outside the shortcut step ends in one error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Startet die integrierte Windows-App ohne sichtbare Konsole.
/// </summary>
internal class AppLauncher
{
    /// <summary>
    /// The MessageBox and the COM shell object below both run on this main thread, which the
    /// attribute marks as single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        try
        {
            string appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IPTV2026",
                "melvazo"
            );
            // The folder name carries the same tag that is written into the marker below, so a
            // different tag unpacks into a separate folder.
            string runtimeDir = Path.Combine(appDataDir, "runtime-85e768718c83d463");
            string readyMarker = Path.Combine(runtimeDir, ".bundle-ready");

            // Only the marker's existence is checked, and its content is never read; if it is
            // present, extraction is skipped entirely.
            if (!File.Exists(readyMarker))
            {
                Directory.CreateDirectory(appDataDir);
                // The "N" format gives 32 hex digits without hyphens, so concurrent starts each
                // extract into their own folder.
                string temporaryDir = runtimeDir + ".tmp-" + Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(temporaryDir);

                using (Stream bundleStream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("AppBundle.zip"))
                using (ZipArchive archive = new ZipArchive(bundleStream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Resolving the full path and requiring the temp folder plus a separator
                        // as prefix rejects entries such as "../x" that would land outside it. The
                        // trailing separator also stops a sibling such as "...tmpX" from matching.
                        string destination = Path.GetFullPath(Path.Combine(temporaryDir, entry.FullName));
                        if (!destination.StartsWith(
                            Path.GetFullPath(temporaryDir) + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("Invalid package path");
                        }

                        // Zip directory entries end with a forward slash and carry no data, so
                        // they only create the folder.
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(destination);
                        }
                        else
                        {
                            // Parent folders are created first, since a file entry can appear
                            // without a preceding directory entry.
                            Directory.CreateDirectory(Path.GetDirectoryName(destination));
                            using (Stream input = entry.Open())
                            using (FileStream output = File.Create(destination))
                            {
                                input.CopyTo(output);
                            }
                        }
                    }
                }

                // The marker is written last, after every file is copied, so its presence means
                // extraction finished.
                File.WriteAllText(Path.Combine(temporaryDir, ".bundle-ready"),
                    "85e768718c83d463");
                // If another start already placed the runtime folder, a marker there means it is
                // complete and this temporary copy is not used. Without a marker, the code throws
                // into the error dialog instead of running partial files.
                if (Directory.Exists(runtimeDir))
                {
                    if (!File.Exists(readyMarker))
                    {
                        throw new IOException("An incomplete app installation exists");
                    }
                }
                else
                {
                    // The whole folder is renamed in one step, so the final path never shows a
                    // half-filled tree.
                    Directory.Move(temporaryDir, runtimeDir);
                }
            }

            string executable = Path.Combine(runtimeDir, "melvazo.exe");

            try
            {
                string stableLauncher = Path.Combine(appDataDir, "MelvaZo-IPTV.exe");
                string originalLauncher = Assembly.GetExecutingAssembly().Location;
                // The copy is skipped when the launcher already runs from the fixed path, since
                // copying a file onto itself fails. Otherwise the copy replaces any older one.
                if (!string.Equals(
                    Path.GetFullPath(originalLauncher),
                    Path.GetFullPath(stableLauncher),
                    StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(originalLauncher, stableLauncher, true);
                }

                string shortcut = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "MelvaZo-IPTV.lnk"
                );
                // Only an existing shortcut is updated; none is created.
                if (File.Exists(shortcut))
                {
                    // The shell object is bound late through its ProgID, so no interop assembly is
                    // needed. CreateShortcut opens the existing .lnk for editing.
                    Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                    object shell = Activator.CreateInstance(shellType);
                    object link = shellType.InvokeMember("CreateShortcut",
                        BindingFlags.InvokeMethod, null, shell, new object[] { shortcut });
                    Type linkType = link.GetType();
                    linkType.InvokeMember("TargetPath", BindingFlags.SetProperty,
                        null, link, new object[] { stableLauncher });
                    linkType.InvokeMember("WorkingDirectory",
                        BindingFlags.SetProperty, null, link,
                        new object[] { appDataDir });
                    // ",0" selects the first icon resource in the unpacked executable.
                    linkType.InvokeMember("IconLocation",
                        BindingFlags.SetProperty, null, link,
                        new object[] { executable + ",0" });
                    linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                }
            }
            catch (Exception)
            {
                // Die Verknüpfung ist nützlich, darf aber den Start nicht verhindern.
            }

            // The runtime folder as working directory makes relative paths resolve against the
            // unpacked files. The launcher does not wait for the process.
            ProcessStartInfo startInfo = new ProcessStartInfo(executable);
            startInfo.WorkingDirectory = runtimeDir;
            startInfo.UseShellExecute = false;
            Process.Start(startInfo);
        }
        catch (Exception)
        {
            // This catches failures in extraction, moving or starting the process, but not
            // shortcut errors, which are handled by the inner catch.
            MessageBox.Show(
                "Die App konnte nicht gestartet werden. Bitte die Datei erneut herunterladen und nochmals öffnen.",
                "MelvaZo-IPTV",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }
    }
}
