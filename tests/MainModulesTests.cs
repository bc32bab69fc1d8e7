using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dravodor.AutoUpdater.Model;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dravodor.Tests
{
    /// <summary>
    /// Each 006 module run as a startup step of a procedure, the way the AutoUpdater service runs it:
    /// modules loaded by ModuleService from the test's folder, steps run by UpdateProcedureService.
    /// </summary>
    public class MainModulesTests : IDisposable
    {
        static readonly LoggerFactory Logs = new LoggerFactory();
        readonly ModuleService modules = new ModuleService(new Logger<ModuleService>(Logs), Logs);
        /// <summary>
        /// An absolute path, so Path.Combine in P gives full paths for the module parameters.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "au-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        static object Step(string module, object parameters = null) =>
            new { ModuleName = "Dravodor.AutoUpdater.MainModules." + module, Parameters = parameters ?? new { } };

        bool Run(params object[] steps)
        {
            // The procedure is built through JSON from anonymous steps, as the service reads its
            // procedure file.
            var procedure = JsonConvert.DeserializeObject<UpdateProcedure>(JsonConvert.SerializeObject(new { Startup = new { Steps = steps } }));
            // Asserted here so that a module that cannot be loaded fails the test at this point.
            Assert.True(modules.LoadModules(AppDomain.CurrentDomain.BaseDirectory, procedure.GetRequiredModules()));
            var service = new UpdateProcedureService(modules, new Logger<UpdateProcedureService>(Logs), null);
            service.SetUpdateProcedure(procedure);
            return service.ExecuteStartup().ExecuteResult;
        }

        string P(string path) => Path.Combine(dir, path);

        string Write(string path, string text = "x")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(P(path)));
            File.WriteAllText(P(path), text);
            return P(path);
        }

        /// <summary>A package in pkg/ holding v.txt with the given text, cut in two parts .001/.002 when split.</summary>
        void Package(string name, string text, bool split = false)
        {
            Write("content/v.txt", text);
            Directory.CreateDirectory(P("pkg"));
            // v.txt lies at the root of the zip, so unpacking puts it straight into the target
            // folder.
            System.IO.Compression.ZipFile.CreateFromDirectory(P("content"), P("pkg/" + name));
            Directory.Delete(P("content"), true);
            if (!split) return;
            // Two halves, e.g. 1001 bytes as 500 and 501; the whole zip is deleted so only the
            // parts remain to be joined.
            var bytes = File.ReadAllBytes(P("pkg/" + name));
            File.WriteAllBytes(P("pkg/" + name + ".001"), bytes.Take(bytes.Length / 2).ToArray());
            File.WriteAllBytes(P("pkg/" + name + ".002"), bytes.Skip(bytes.Length / 2).ToArray());
            File.Delete(P("pkg/" + name));
        }

        static string Dll1000 => typeof(ModuleService).Assembly.Location; // file version 1.0.0.0

        [Theory]
        [InlineData("AppPoolStartModule", "Stopped", "Started")]
        [InlineData("AppPoolStopModule", "Started", "Stopped")]
        public void AppPoolStep_ChangesPoolStateInIisFile(string module, string from, string to)
        {
            var pools = Write("pools.json", $"{{\"Api\":\"{from}\",\"Other\":\"{from}\"}}");
            // Process-wide, so it is cleared in finally for the tests that follow.
            Environment.SetEnvironmentVariable("IIS_POOLS_FILE", pools);
            try
            {
                // A pool IIS does not know is skipped without failing the step.
                Assert.True(Run(Step(module, new { PoolNames = new[] { "Api", "Missing" }, AppPoolOperationTimeoutSeconds = 5 })));
            }
            finally
            {
                Environment.SetEnvironmentVariable("IIS_POOLS_FILE", null);
            }
            // Only the named pool changes; Other keeps its state.
            var state = JObject.Parse(File.ReadAllText(pools));
            Assert.Equal(to, (string)state["Api"]);
            Assert.Equal(from, (string)state["Other"]);
        }

        [Fact]
        public void AppSettingsMigration_CarriesAppSettingsOfVersionBelow12IntoNewConfig()
        {
            var origin = Write("old.config", "<configuration><appSettings><add key=\"Shop\" value=\"42\" /></appSettings></configuration>");
            var target = Write("new/App.exe.config", "<configuration><startup /></configuration>");
            Assert.True(Run(
                Step("DetermineCurrentAppVersionModule", new { AssemblyFilePath = Dll1000 }),
                Step("AppSettingsMigrationModule", new { TempAppFolder = P("new"), OriginAppSettingsLocation = origin, TargetFileName = "App.exe.config" })));
            Assert.Equal(new Version(1, 0, 0, 0), modules.GetProperty("App.AssemblyVersion"));
            Assert.Contains("<add key=\"Shop\" value=\"42\" />", File.ReadAllText(target));
        }

        [Fact]
        public void CleanUp_DeletesFilesAndBackupFoldersOlderThanTheDays()
        {
            Write("logs/new.log");
            Write("bak/bak_new/f");
            var old = new[] { Write("logs/old.log"), Write("bak/bak_old/f"), Write("bak/other_old/f") };
            // Mono reads a file's creation time as the older of its write and change times.
            File.SetLastWriteTime(old[0], DateTime.Now.AddDays(-10));
            // other_old is as old as bak_old but lacks the bak prefix, so it must stay.
            foreach (var d in old.Skip(1)) Directory.SetLastWriteTime(Path.GetDirectoryName(d), DateTime.Now.AddDays(-10));

            Assert.True(Run(Step("CleanUpModule", new { FoldersToCleanUp = new[] { P("logs") }, BackupFolder = P("bak"), BackupSubFolderPrefix = "bak", NumberOfDaysToCleanUp = 7 })));
            Assert.False(File.Exists(old[0]));
            Assert.True(File.Exists(P("logs/new.log")));
            Assert.False(Directory.Exists(P("bak/bak_old")));
            Assert.True(Directory.Exists(P("bak/bak_new")));
            Assert.True(Directory.Exists(P("bak/other_old")));
        }

        [Fact]
        public void CopyFolder_RunsScriptsAroundTheCopy()
        {
            Write("src/a.txt");
            Write("src/trace.log");
            Write("src/sub/b.txt");
            Write("src/skip/s.txt");
            Write("dst/old.dll");
            // The user's scripts, shell scripts here under the names the module looks for.
            Write("src/beforeCopyScript.bat", "#!/bin/sh\necho \"$SOURCE_FOLDER $TARGET_FOLDER\" > \"$TARGET_FOLDER/before.txt\"\n");
            Write("src/afterCopyScript.bat", "#!/bin/sh\nls \"$TARGET_FOLDER\" > \"$TARGET_FOLDER/after.txt\"\n");
            // Without the execute bit the scripts could not be started.
            Process.Start("chmod", $"+x {P("src/beforeCopyScript.bat")} {P("src/afterCopyScript.bat")}").WaitForExit();

            Assert.True(Run(Step("CopyFolderModule", new
            {
                SourceFolder = P("src"), TargetFolder = P("dst"), ExcludedFiles = new[] { @"\.log$" }, FilesToDeleteFromTarget = new[] { "old.dll" },
                IgnoreFolders = new[] { "skip" }, RunBeforeCopyScript = true, RunAfterCopyScript = true, DeleteSourceFolder = true
            })));
            // trace.log matches the exclusion pattern, skip is ignored, old.dll is deleted and the
            // two scripts add before.txt and after.txt.
            Assert.Equal(new[] { "a.txt", "after.txt", "before.txt" }, Directory.GetFiles(P("dst")).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(new[] { P("dst/sub") }, Directory.GetDirectories(P("dst")));
            Assert.Equal(P("src") + " " + P("dst"), File.ReadAllText(P("dst/before.txt")).Trim());
            // after.txt is in its own listing because the shell creates the redirect target before
            // ls runs.
            Assert.Equal(new[] { "a.txt", "after.txt", "before.txt", "sub" }, File.ReadAllLines(P("dst/after.txt")));
            Assert.False(Directory.Exists(P("src")));
        }

        [Fact]
        public void ForceSelfUpdate_EndsTheStartedServiceWithExitCode1()
        {
            // The service runs from dir, which needs its assemblies and configs there next to
            // updateprocedure.json.
            foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config")))
                File.Copy(f, P(Path.GetFileName(f)));
            File.WriteAllText(P("updateprocedure.json"), JsonConvert.SerializeObject(new { Startup = new { Steps = new[] { Step("ForceSelfUpdateModule") } } }));
            using (var service = Process.Start(new ProcessStartInfo("mono-service", $"--no-daemon -l:{P("lock")} Dravodor.AutoUpdater.WinService.exe") { WorkingDirectory = dir, UseShellExecute = false }))
            {
                // If it has to be killed after 60 s, the exit code assertion fails.
                if (!service.WaitForExit(60000)) service.Kill();
                Assert.Equal(1, service.ExitCode);
                Assert.Contains("ForceSelfUpdateModule Exiting...", File.ReadAllText(Directory.GetFiles(P("logs")).Single()));
            }
        }

        [Fact]
        public void KillProcess_KillsProcessOfThatNameRunFromThePath()
        {
            // A copy under a unique name, so only the process started here matches ProcessName and
            // PathContains.
            File.Copy("/bin/sleep", P("ausleeper"));
            Process.Start("chmod", "+x " + P("ausleeper")).WaitForExit();
            var process = Process.Start(P("ausleeper"), "300");
            try
            {
                Assert.True(Run(Step("OtherModules.KillProcessModule", new { ProcessName = "ausleeper", PathContains = dir })));
                Assert.True(process.WaitForExit(5000));
            }
            finally
            {
                if (!process.HasExited) process.Kill();
            }
        }

        [Fact]
        public void MockConfig_SetsMockKolexValues()
        {
            Assert.True(Run(Step("MockConfigModule")));
            Assert.Equal("MOCK-" + Environment.MachineName, modules.GetProperty("kolex.PS_ID"));
            Assert.Equal("0000000000", modules.GetProperty("Kolex.Nip"));
        }

        [Fact]
        public void MoveFiles_MovesPackagesAndRemovesOlderVersionsNotMovedNow()
        {
            // Expected: both app packages in in/ are moved, the versioned ones already in pk/ are
            // removed as older, other stays, appnover is kept.
            foreach (var f in new[] { "in/app.1.0.0.3.zip", "in/app-1.0.4.zip", "in/other.1.0.0.9.zip", "pk/app.1.0.0.1.zip", "pk/app.1.0.0.2.zip", "pk/appnover.zip" }) Write(f);
            Assert.True(Run(Step("MoveFilesModule", new { TempFolder = P("in"), TargetFolder = P("pk"), PackagePrefixName = "app", RemoveOlderVersions = true })));
            Assert.Equal(new[] { "other.1.0.0.9.zip" }, Directory.GetFiles(P("in")).Select(Path.GetFileName));
            // Ordinal sort puts '-' before '.'.
            Assert.Equal(new[] { "app-1.0.4.zip", "app.1.0.0.3.zip", "appnover.zip" }, Directory.GetFiles(P("pk")).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        }

        [Theory]
        [InlineData(false, "1.1.0.0")] // the newest package, split in parts that are joined
        [InlineData(true, "1.0.0.0")] // the package of exactly the current version
        public void PrepareFilesToUpdate_UnpacksNewestOrExactPackage(bool exact, string expected)
        {
            foreach (var v in new[] { "0.9.0.0", "1.0.0.0", "1.0.0.5" }) Package($"Svc_x.{v}.zip", v);
            Package("Svc_x.1.1.0.0.zip", "1.1.0.0", split: true);
            // With ApplicationType the version goes through this run's context.
            Assert.True(Run(
                Step("DetermineCurrentAppVersionModule", new { AssemblyFilePath = Dll1000, ApplicationType = "Service" }),
                Step("PrepareFilesToUpdateModule", new { TempFolder = P("pkg"), PackagePrefixName = "Svc", TempAppFolder = P("app/new"), ExactVersion = exact, ApplicationType = "Service" })));
            Assert.Equal(expected, File.ReadAllText(P("app/new/v.txt")));
            // The package used, or its parts, is removed from pkg.
            Assert.DoesNotContain(Directory.GetFiles(P("pkg")), f => f.Contains(expected));
        }

        [Fact]
        public void PrepareFilesToUpdate_JoinsSplitPackageWhoseSuffixHasDigits()
        {
            // The x64 suffix holds digits that must not be read as part of the version.
            Package("Svc_x64.1.1.0.0.zip", "1.1.0.0", split: true);
            Assert.True(Run(
                Step("DetermineCurrentAppVersionModule", new { AssemblyFilePath = Dll1000 }),
                Step("PrepareFilesToUpdateModule", new { TempFolder = P("pkg"), PackagePrefixName = "Svc", TempAppFolder = P("app/new") })));
            Assert.Equal("1.1.0.0", File.ReadAllText(P("app/new/v.txt")));
        }

        [Fact]
        public void PrepareOtherFilesToUpdate_JoinsSplitPackageAndUnpacksIt()
        {
            Package("Tools_2024.zip", "tools", split: true);
            Assert.True(Run(Step("PrepareOtherFilesToUpdateModule", new { TempFolder = P("pkg"), PackagePrefixName = "Tools", TempAppFolder = P("app/tools") })));
            Assert.Equal("tools", File.ReadAllText(P("app/tools/v.txt")));
            // Both the parts and the joined zip are removed.
            Assert.Empty(Directory.GetFiles(P("pkg")));
        }

        [Fact]
        public void ReplaceAllFiles_BacksUpClearsAndMovesSourceIn()
        {
            Write("new/app.config", "new");
            Write("new/bin/x.dll");
            Write("app/app.config", "old");
            foreach (var f in new[] { "app/stale.txt", "app/logs/l.txt", "app/bin/y.dll" }) Write(f);
            // logs is kept as not removable; bin is cleared and refilled from the source.
            Assert.True(Run(Step("ReplaceAllFilesModule", new { SourceFolder = P("new"), TargetFolder = P("app"), FilesToBackup = new[] { "app.config" }, RemoveAllBeforeReplace = true, NotRemovableFolders = new[] { "logs" } })));
            Assert.Equal("new", File.ReadAllText(P("app/app.config")));
            Assert.Equal("old", File.ReadAllText(P("app/app.config.bak")));
            Assert.False(File.Exists(P("app/stale.txt")) || File.Exists(P("app/bin/y.dll")) || Directory.Exists(P("new")));
            Assert.True(File.Exists(P("app/logs/l.txt")) && File.Exists(P("app/bin/x.dll")));
        }

        [Theory]
        // The backup cannot be written (a folder app.config.bak holding a folder app.config stands
        // there): nothing is removed.
        [InlineData("app/app.config.bak/app.config/f", "old")]
        // A folder stands where new/bin/x.dll is to go: the source keeps it.
        [InlineData("app/bin/x.dll/f", "new")]
        public void ReplaceAllFiles_FailsAndKeepsTheFilesWhenABackupOrMoveFails(string blocker, string config)
        {
            Write("new/app.config", "new");
            Write("new/bin/x.dll");
            Write("app/app.config", "old");
            Write(blocker);
            // bin is not removable here, so the blocker under it stays in place.
            Assert.False(Run(Step("ReplaceAllFilesModule", new { SourceFolder = P("new"), TargetFolder = P("app"), FilesToBackup = new[] { "app.config" }, RemoveAllBeforeReplace = true, NotRemovableFolders = new[] { "bin" } })));
            Assert.Equal(config, File.ReadAllText(P("app/app.config")));
            Assert.True(File.Exists(P("new/bin/x.dll")));
        }

        [Theory]
        [InlineData("ServiceStopModule")]
        [InlineData("ServiceStartModule")]
        public async Task ServiceStep_FailsOnMonoWithoutServiceControllerAndFreesDeploymentLock(string module)
        {
            // Mono has no ServiceController on Linux: the step is reached and fails.
            Assert.False(Run(Step(module, new { ServiceName = "AuTestService", DeploymentGuard = true })));
            // Taken on a pool thread: a mutex is re-entrant for its owning thread, so a try on the
            // thread that ran the step could succeed even if the step still held it.
            Assert.True(await Task.Run(() =>
            {
                using (var mutex = new Mutex(false, @"Global\AuTestService"))
                {
                    var taken = mutex.WaitOne(0);
                    if (taken) mutex.ReleaseMutex();
                    return taken;
                }
            }));
        }
    }
}
