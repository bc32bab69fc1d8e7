using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dravodor.Tests
{
    // SelfUpdate runs as it is deployed: `mono Dravodor.AutoUpdater.SelfUpdate.exe` from the
    // SelfUpdater folder inside the AutoUpdater folder, with its shipped config (no wait) and
    // FilesToDelete.json; its dependencies resolve from the test folder through MONO_PATH.
    public class SelfUpdateTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "selfupdate-" + Guid.NewGuid().ToString("N"));
        string P(string rel) => Path.Combine(root, rel);

        void Put(string rel, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(P(rel)));
            File.WriteAllText(P(rel), text);
        }

        string Run()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var exe = P("SelfUpdater/Dravodor.AutoUpdater.SelfUpdate.exe");
            Directory.CreateDirectory(P("SelfUpdater"));
            File.Copy(Path.Combine(bin, "Dravodor.AutoUpdater.SelfUpdate.exe"), exe);
            File.Copy(Path.Combine(bin, "FilesToDelete.json"), P("SelfUpdater/FilesToDelete.json"));
            File.WriteAllText(exe + ".config", File.ReadAllText(Path.Combine(bin, "Dravodor.AutoUpdater.SelfUpdate.exe.config"))
                .Replace("\"WaitBeforeRun\" value=\"5000\"", "\"WaitBeforeRun\" value=\"0\""));
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = root };
            psi.EnvironmentVariables["MONO_PATH"] = bin;
            using (var p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            return File.ReadAllText(P("SelfUpdater/logs/selfupdate.log"));
        }

        [Fact]
        public void Copies_the_new_version_in_then_goes_on_to_start_the_service()
        {
            Put("Dravodor.AutoUpdater.WinService.exe", "old");
            Put("variables.json", "site");
            Put("Dravodor.AutoUpdater.ObsoleteModules.dll", "obsolete");
            Put("logs/old-autoupdater.log", "log");
            Put("work/selfupdate/Dravodor.AutoUpdater.WinService.exe", "new");
            Put("work/selfupdate/variables.json", "default");
            Put("work/selfupdate/de/strings.txt", "de");
            Put("work/selfupdate/SelfUpdater/Dravodor.AutoUpdater.SelfUpdate.exe", "new self updater");
            // The user's scripts: on this machine shell scripts under the names the module runs.
            Put("work/selfupdate/beforeCopyScript.bat", "#!/bin/sh\necho before > \"$TARGET_FOLDER/before.txt\"\n");
            Put("work/selfupdate/afterCopyScript.bat", "#!/bin/sh\ncat \"$TARGET_FOLDER/Dravodor.AutoUpdater.WinService.exe\" > \"$TARGET_FOLDER/after.txt\"\n");
            Process.Start("chmod", "+x \"" + P("work/selfupdate/beforeCopyScript.bat") + "\" \"" + P("work/selfupdate/afterCopyScript.bat") + "\"").WaitForExit();

            var log = Run();

            Assert.Equal("new", File.ReadAllText(P("Dravodor.AutoUpdater.WinService.exe")));
            Assert.Equal("de", File.ReadAllText(P("de/strings.txt")));
            Assert.Equal("site", File.ReadAllText(P("variables.json")));
            Assert.False(File.Exists(P("Dravodor.AutoUpdater.ObsoleteModules.dll")));
            Assert.False(File.Exists(P("logs/old-autoupdater.log")));
            Assert.NotEqual("new self updater", File.ReadAllText(P("SelfUpdater/Dravodor.AutoUpdater.SelfUpdate.exe")));
            Assert.Equal("before", File.ReadAllText(P("before.txt")).Trim());
            Assert.Equal("new", File.ReadAllText(P("after.txt")).Trim());
            Assert.False(File.Exists(P("beforeCopyScript.bat")));
            Assert.False(Directory.Exists(P("work/selfupdate")));
            // Mono has no ServiceController: the start is reached and fails there.
            Assert.Contains("ServiceStartModule.Execute", log);
        }

        [Fact]
        public void A_failed_copy_does_not_start_the_service()
        {
            Put("Dravodor.AutoUpdater.WinService.exe", "old");

            var log = Run();

            Assert.Contains("Copying the new version failed", log);
            Assert.DoesNotContain("ServiceStartModule", log);
            Assert.Equal("old", File.ReadAllText(P("Dravodor.AutoUpdater.WinService.exe")));
        }

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
