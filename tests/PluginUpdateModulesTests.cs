using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Dravodor.AutoUpdater.Model;
using Dravodor.AutoUpdater.Model.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dravodor.Tests
{
    // The 017 modules run as a startup step of a procedure: ModuleService loads them from the
    // Dravodor.AutoUpdater.*.dll beside the tests, as the service does from its own folder.
    public class PluginUpdateModulesTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "plugin-update-" + Guid.NewGuid().ToString("N"));
        string P(string rel) => Path.Combine(root, rel);

        void Zip(string name, string entry, string text)
        {
            Directory.CreateDirectory(P("updates"));
            using (var z = ZipFile.Open(P("updates/" + name), ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry(entry).Open())) w.Write(text);
        }

        void Put(string rel, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(P(rel)));
            File.WriteAllText(P(rel), text);
        }

        ExecutionResult RunStep(string module, object parameters)
        {
            var lf = NullLoggerFactory.Instance;
            var name = "Dravodor.AutoUpdater.VarastoStorePluginModules." + module;
            var modules = new ModuleService(new Logger<ModuleService>(lf), lf);
            Assert.True(modules.LoadModules(AppDomain.CurrentDomain.BaseDirectory, new[] { name }));
            var service = new UpdateProcedureService(modules, new Logger<UpdateProcedureService>(lf), null);
            var step = new Step { ModuleName = name, Important = true, Parameters = JObject.FromObject(parameters) };
            service.SetUpdateProcedure(new UpdateProcedure { Startup = new StartupProcedure { Steps = new List<Step> { step } } });
            return service.ExecuteStartup();
        }

        [Fact]
        public void PluginPrepareToUpdate_unpacks_the_newest_package_and_rejects_escaping_entries()
        {
            Zip("VarastoPlugin.SendPrice.1.0.0.9.zip", "SendPrice.dll", "9");
            Zip("VarastoPlugin.SendPrice.1.0.0.10.zip", "SendPrice.dll", "10");
            Zip("VarastoPlugin.Evil.1.0.0.0.zip", "../../escaped.dll", "bad");

            var result = RunStep("PluginPrepareToUpdateModule",
                new { TempFolder = P("updates"), PackagePrefixName = "VarastoPlugin.", TempPluginFolder = P("temp") });

            Assert.True(result.ExecuteResult);
            Assert.Equal("10", File.ReadAllText(P("temp/SendPrice/SendPrice.dll")));
            Assert.False(Directory.Exists(P("temp/Evil")));
            Assert.False(File.Exists(P("escaped.dll")));
        }

        [Fact]
        public void PluginPrepareToUpdate_unpacks_the_other_plugins_when_a_package_is_corrupt()
        {
            Zip("VarastoPlugin.SendPrice.1.0.0.1.zip", "SendPrice.dll", "1");
            Put("updates/VarastoPlugin.Broken.1.0.0.1.zip", "not a zip");

            var result = RunStep("PluginPrepareToUpdateModule",
                new { TempFolder = P("updates"), PackagePrefixName = "VarastoPlugin.", TempPluginFolder = P("temp") });

            Assert.True(result.ExecuteResult);
            Assert.Equal("1", File.ReadAllText(P("temp/SendPrice/SendPrice.dll")));
            Assert.False(Directory.Exists(P("temp/Broken")));
        }

        [Fact]
        public void PluginUpdate_moves_unpacked_plugins_into_the_plugin_folder_and_removes_the_packages()
        {
            Put("temp/SendPrice/SendPrice.dll", "new");
            Put("temp/SendPrice/SendPrice.pdb", "symbols");
            Put("temp/SendPrice/pl/SendPrice.resources.dll", "pl");
            Put("plugins/SendPrice/SendPrice.dll", "old");
            Put("plugins/SendPrice/settings.json", "{}");
            Put("updates/VarastoPlugin.SendPrice.1.0.0.1.zip", "");
            Put("updates/VarastoPlugin.SendPrice.1.0.0.2.zip", "");
            // A package whose unpacking failed: logged, not installed, its package still removed.
            Put("updates/VarastoPlugin.Broken.1.0.0.0.zip", "");
            Put("updates/other.1.0.0.0.zip", "");

            var result = RunStep("PluginUpdateModule", new
            {
                TempFolder = P("updates"), PackagePrefixName = "VarastoPlugin.",
                TempPluginFolder = P("temp"), TargetPluginFolder = P("plugins")
            });

            Assert.True(result.ExecuteResult);
            Assert.Equal("new", File.ReadAllText(P("plugins/SendPrice/SendPrice.dll")));
            Assert.True(File.Exists(P("plugins/SendPrice/pl/SendPrice.resources.dll")));
            Assert.True(File.Exists(P("plugins/SendPrice/settings.json")));
            Assert.False(File.Exists(P("plugins/SendPrice/SendPrice.pdb")));
            Assert.False(Directory.Exists(P("temp/SendPrice")));
            Assert.False(Directory.Exists(P("plugins/Broken")));
            Assert.Equal(new[] { P("updates/other.1.0.0.0.zip") }, Directory.GetFiles(P("updates")));
        }

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
