using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Office.InfoPath;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InfoPathHelpers.Tests
{
    /// <summary>
    /// Opens the test templates in the InfoPath stand-in, and answers the dialogs the code shows under Xvfb.
    /// </summary>
    internal static class Forms
    {
        /// <summary>
        /// Paths are built from the test binaries' folder, so the templates must be copied next to
        /// the test assembly.
        /// </summary>
        public static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample");
        public static readonly string Cryptography = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Template");

        public static XmlFormHostItem OpenSample()
        {
            return FormHost.New(Sample, "Editors").Start(null);
        }

        /// <summary>Opens a copy of the sample template whose manifest is changed by the given edit.</summary>
        public static XmlFormHostItem OpenSample(Func<string, string> editManifest)
        {
            // Each edited copy goes to its own random temp folder, so the edit never reaches the
            // shared Sample folder that other tests open.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Only the top-level files are copied; subfolders of Sample are not.
            foreach (string file in Directory.GetFiles(Sample))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            string manifest = Path.Combine(folder, "manifest.xsf");
            File.WriteAllText(manifest, editManifest(File.ReadAllText(manifest)));
            return FormHost.New(folder, "Editors").Start(null);
        }

        /// <summary>
        /// Waits in the background, for the given seconds at most, for a window of that title, types the text into it,
        /// if any, and presses Return. Returns the watcher: its exit code is 0 once it has answered a window.
        /// </summary>
        public static Process Answer(string title, string text = "", int seconds = 10)
        {
            // The title is a regular expression anchored at both ends, so it must match the whole
            // window name. If nothing turns up before the timeout, id is empty and ${id:?} makes
            // bash exit non-zero without pressing Return.
            string script = "id=$(timeout " + seconds + " xdotool search --sync --onlyvisible --name '^" + title + "$' | head -1); sleep 0.5; xdotool windowfocus --sync ${id:?}; "
                + (text.Length > 0 ? "xdotool type --delay 20 '" + text + "'; " : "") + "xdotool key Return";
            return Process.Start(new ProcessStartInfo("bash", "-c \"" + script + "\"") { UseShellExecute = false });
        }

        /// <summary>True when the watcher answered a window.</summary>
        public static bool Answered(Process watcher)
        {
            // Blocks until the watcher ends, which takes about the given seconds at most when no
            // window appears.
            watcher.WaitForExit();
            return watcher.ExitCode == 0;
        }
    }
}
