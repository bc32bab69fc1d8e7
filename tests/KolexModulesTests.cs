using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dravodor.AutoUpdater.Model;
using Dravodor.AutoUpdater.Model.Entities;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dravodor.Tests
{
    /// <summary>
    /// The Kolex modules (014) run as procedure steps by the AutoUpdater's UpdateProcedureService
    /// and ModuleService, against the KOLEx2_Klient stand-in (a folder per host under KOLEX_DIR,
    /// which is process-wide, hence the collection run on its own).
    /// </summary>
    [Collection("CurrentDirectory")]
    public class KolexModulesTests : IDisposable
    {
        /// <summary>
        /// Passed as ApplicationId to the registration and fetch steps.
        /// </summary>
        private const string Cel = "{F16E8A6E-FBEB-4A2E-B539-132047F9584B}";
        private readonly string dir = Path.Combine(Path.GetTempPath(), "kolex-" + Guid.NewGuid().ToString("N"));
        private readonly ModuleService modules = new ModuleService(NullLogger<ModuleService>.Instance, NullLoggerFactory.Instance);
        /// <summary>
        /// The "B" format gives the braced form; the tests compare ids as Guid values, so case and
        /// braces do not matter.
        /// </summary>
        private readonly string instanceId = Guid.NewGuid().ToString("B");

        public KolexModulesTests()
        {
            // Only localhost exists at first, so the hosts "kolex" and "domain" are reachable only
            // when a test creates their folders.
            Directory.CreateDirectory(KolexHost("localhost"));
            Environment.SetEnvironmentVariable("KOLEX_DIR", Path.Combine(dir, "kolex"));
            modules.SetProperty("Kolex.Host", "localhost");
            modules.SetProperty("Kolex.Nip", "5250001009");
            modules.SetProperty("Kolex.PS_ID", "PS01");
            modules.SetProperty("Kolex.InstanceId", instanceId);
        }

        /// <summary>
        /// Deletes the whole tree, host folders included; KOLEX_DIR keeps the deleted path until
        /// the next test sets it.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        private string KolexHost(string host) => Path.Combine(dir, "kolex", host);

        /// <summary>
        /// Each module name gets the KolexModules namespace prefix, and the step list keeps the
        /// given order.
        /// </summary>
        private bool Run(params (string module, object parameters)[] steps)
        {
            var procedure = new UpdateProcedure { Startup = new StartupProcedure { Steps = steps.Select(s => new Step
                { ModuleName = "Dravodor.AutoUpdater.KolexModules." + s.module, Parameters = JObject.FromObject(s.parameters) }).ToList() } };
            modules.LoadModules(AppDomain.CurrentDomain.BaseDirectory, procedure.GetRequiredModules());
            var service = new UpdateProcedureService(modules, NullLogger<UpdateProcedureService>.Instance, null);
            service.SetUpdateProcedure(procedure);
            return service.ExecuteStartup().ExecuteResult;
        }

        /// <summary>
        /// Builds a package step with a fixed application id and type; the {date} in the name must
        /// come back filled with today's date in yyyyMMdd form.
        /// </summary>
        private (string, object) AddPackage(params string[] files) => ("KolexDodajPrzesylkeModule",
            new { ApplicationId = "{AAAAAAAA-0000-0000-0000-000000000001}", Type = "AKT", Name = "Ceny {date}", Pliki = files });

        /// <summary>
        /// Writes the text into dir and returns the full path, for use in a package's Pliki list.
        /// </summary>
        private string File_(string name, string text)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Every Przesylka.xml under the host's folder, one for each package sent there.
        /// </summary>
        private XElement[] Packages(string host = "localhost") =>
            Directory.GetFiles(KolexHost(host), "Przesylka.xml", SearchOption.AllDirectories).Select(XElement.Load).ToArray();

        [Fact]
        public void RegisterNewInstance_saves_the_id_Kolex_generated()
        {
            var idFile = Path.Combine(dir, "kolex.id");

            Assert.True(Run(("KolexRegisterNewInstanceModule", new { ApplicationId = Cel, KolexInstanceIdFileName = idFile })));

            // The first ;-separated field of Instalacje.txt must be the id saved to the file.
            var generated = File.ReadAllText(Path.Combine(KolexHost("localhost"), "Instalacje.txt")).Split(';')[0];
            Assert.Equal(new Guid(generated), new Guid(File.ReadAllText(idFile)));
        }

        [Theory]
        [InlineData("Kolex.Nip")]
        [InlineData("Kolex.PS_ID")]
        public void RegisterNewInstance_without_shop_data_fails_and_saves_nothing(string property)
        {
            // A single space, not an empty string, must already count as missing shop data.
            modules.SetProperty(property, " ");
            var idFile = Path.Combine(dir, "kolex.id");

            Assert.False(Run(("KolexRegisterNewInstanceModule", new { ApplicationId = Cel, KolexInstanceIdFileName = idFile })));
            Assert.False(File.Exists(idFile));
        }

        [Fact]
        public void DodajInstalacje_adds_the_installation_to_the_configuration_once()
        {
            // The same step twice: the configuration must still hold one installation, with its
            // non-ASCII name intact.
            var step = ("KolexDodajInstalacjeModule", (object)new { Name = "Sklep ąę" });

            Assert.True(Run(step, step));

            var instalacje = XElement.Load(Path.Combine(KolexHost("localhost"), "Konfiguracja.xml")).Descendants("Instalacja").ToArray();
            Assert.Equal(new Guid(instanceId), new Guid(instalacje.Single().Element("IdInstalacji").Value));
            Assert.Equal("Sklep ąę", instalacje.Single().Element("Nazwa").Value);
        }

        [Fact]
        public void DodajInstalacje_keeps_the_installations_of_a_configuration_declared_in_utf8()
        {
            // The stand-in answers with the file's text as it reads it (windows-1250).
            File.WriteAllText(Path.Combine(KolexHost("localhost"), "Konfiguracja.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><Konfiguracja><Instalacje>"
                + "<Instalacja><IdInstalacji>{F0000000-0000-0000-0000-000000000001}</IdInstalacji><Nazwa>Sklep łąka</Nazwa></Instalacja></Instalacje></Konfiguracja>", System.Text.Encoding.GetEncoding(1250));

            Assert.True(Run(("KolexDodajInstalacjeModule", new { Name = "Sklep" })));

            var nazwy = XElement.Load(Path.Combine(KolexHost("localhost"), "Konfiguracja.xml")).Descendants("Nazwa").Select(n => n.Value);
            // The existing installation stays first and the new one is appended after it.
            Assert.Equal(new[] { "Sklep łąka", "Sklep" }, nazwy);
        }

        [Fact]
        public void DodajPrzesylke_sends_each_existing_file_once_with_date_tokens_filled()
        {
            var a = File_("a.csv", "1;2");
            // Dated yesterday, so the path with the {date-1} token resolves to this file.
            File_($"r_{DateTime.Now.AddDays(-1):yyyyMMdd}.txt", "r");

            // Four paths: one with a date token, a listed twice, and a file that does not exist;
            // one package with two files is expected.
            Assert.True(Run(AddPackage(Path.Combine(dir, "r_{date-1}.txt"), a, a, Path.Combine(dir, "none.txt"))));

            var package = Packages().Single();
            Assert.Equal($"Ceny {DateTime.Now:yyyyMMdd}", package.Element("Nazwa").Value);
            Assert.Equal(new Guid(instanceId), new Guid(package.Element("IdInstalacji").Value));
            // The files sent lie in the package's own folder, next to its Przesylka.xml.
            var sent = Directory.GetFiles(Path.GetDirectoryName(Directory.GetFiles(KolexHost("localhost"), "Przesylka.xml", SearchOption.AllDirectories)[0]), "*.*", SearchOption.AllDirectories);
            Assert.Equal(new[] { "a.csv", $"r_{DateTime.Now.AddDays(-1):yyyyMMdd}.txt" }, sent.Select(Path.GetFileName).Where(f => f != "Przesylka.xml").OrderBy(f => f));
        }

        [Fact]
        public void DodajPrzesylke_without_existing_files_sends_no_package()
        {
            // The step succeeds even though no listed file exists, but it sends nothing.
            Assert.True(Run(AddPackage(Path.Combine(dir, "none.txt"))));
            Assert.Empty(Packages());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PobierzPliki_saves_the_package_files_and_marks_it_done(bool legacy)
        {
            var temp = Path.Combine(dir, "temp");
            var fetch = ("KolexPobierzPlikiModule", (object)new { ApplicationId = Cel, TempFolder = temp, UseLegacySaveMethod = legacy });

            // The package is added and then fetched into temp within one procedure, using either
            // save method.
            Assert.True(Run(AddPackage(File_("a.csv", "zażółć"), File_("b.txt", "b")), fetch));

            Assert.Equal("zażółć", File.ReadAllText(Path.Combine(temp, "a.csv")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(temp, "b.txt")));
            // After the fetch, the package status must be WYK.
            Assert.Equal("WYK", Packages().Single().Element("Status").Value);
            // With temp removed and the package already done, a second fetch finds nothing and so
            // creates no temp folder.
            Directory.Delete(temp, true);
            Assert.True(Run(fetch));
            Assert.False(Directory.Exists(temp));
        }

        [Fact]
        public void PobierzPliki_legacy_leaves_the_package_waiting_when_a_file_cannot_be_saved()
        {
            var temp = Path.Combine(dir, "temp");
            // A directory named a.csv stops the file a.csv from being written.
            Directory.CreateDirectory(Path.Combine(temp, "a.csv"));

            // The fetch step fails, and the package must keep the status DOW.
            Assert.False(Run(AddPackage(File_("a.csv", "a")), ("KolexPobierzPlikiModule", new { ApplicationId = Cel, TempFolder = temp, UseLegacySaveMethod = true })));

            Assert.Equal("DOW", Packages().Single().Element("Status").Value);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Wymiana_exchanges_for_a_configured_installation(bool configured)
        {
            // Without this step no installation is configured, and the exchange must fail.
            if (configured) Run(("KolexDodajInstalacjeModule", new { Name = "Sklep" }));

            Assert.Equal(configured, Run(("KolexWymianaModule", new { })));

            var log = Path.Combine(KolexHost("localhost"), "Wymiany.log");
            // Success means the log holds a line with the instance id and the flags shown.
            Assert.Equal(configured, File.Exists(log) && File.ReadAllText(log).Contains(instanceId + " WO automat=TAK"));
        }

        /// <summary>
        /// The fallback order is Kolex.Host (1), then DomainDataSource (2), then localhost (3);
        /// localhost always exists here.
        /// </summary>
        [Theory]
        [InlineData(true, true, 1, "kolex")]
        [InlineData(false, true, 2, "domain")]
        [InlineData(false, false, 3, "localhost")]
        public void The_first_reachable_of_Kolex_host_and_domain_source_is_used_and_kept(bool kolexUp, bool domainUp, int dataSource, string used)
        {
            modules.SetProperty("Kolex.Host", "kolex");
            modules.SetProperty("DomainDataSource", "domain");
            if (kolexUp) Directory.CreateDirectory(KolexHost("kolex"));
            if (domainUp) Directory.CreateDirectory(KolexHost("domain"));
            var a = File_("a.csv", "1");

            Assert.True(Run(AddPackage(a)));
            // Creating the kolex host after the first run shows the chosen source is kept: the
            // second package goes to the same host, so that host holds two.
            Directory.CreateDirectory(KolexHost("kolex"));
            Assert.True(Run(AddPackage(a)));

            Assert.Equal(dataSource, modules.GetProperty<int>("Kolex.DataSource"));
            Assert.Equal(2, Packages(used).Length);
        }
    }
}
