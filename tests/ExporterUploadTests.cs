using Dravodor.VarastoStore.ExporterPlugins;
using Dravodor.VarastoStore.PluginInterface;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Xunit;

namespace Dravodor.Tests
{
    /// <summary>
    /// Debian's sshd (SFTP) and vsftpd (FTPS) on free local ports, started by tests/servers/ftp-sftp.sh;
    /// uploads land in Home (user exporter, password exporter1).
    /// </summary>
    public sealed class FtpSftpServers : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ftp-sftp-" + Guid.NewGuid().ToString("N"));
        public readonly int SshPort = FreePort(), FtpPort = FreePort();
        public string Home => Path.Combine(Dir, "home");

        public FtpSftpServers() => Run($"start {Dir} {SshPort} {FtpPort}");
        public void Dispose() => Run($"stop {Dir}");

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Run(string args)
        {
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers", "ftp-sftp.sh");
            var p = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" {args}") { UseShellExecute = false });
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("ftp-sftp.sh " + args + " failed");
        }
    }

    /// <summary>
    /// A stand-in object of interface T whose calls are all answered by one function (null for void).
    /// </summary>
    public sealed class Fake<T> : RealProxy
    {
        private readonly Func<IMethodCallMessage, object> answer;
        public Fake(Func<IMethodCallMessage, object> answer) : base(typeof(T)) => this.answer = answer;
        public T Object => (T)GetTransparentProxy();

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            return new ReturnMessage(answer(call), null, 0, call.LogicalCallContext, call);
        }
    }

    public class ExporterUploadTests : IClassFixture<FtpSftpServers>
    {
        private readonly FtpSftpServers servers;
        public ExporterUploadTests(FtpSftpServers servers) => this.servers = servers;

        [Theory]
        [InlineData("winscp")]
        [InlineData("fluentftp")]
        public void The_chosen_library_uploads_the_export_files_to_the_store_server_of_the_settings_row(string library)
        {
            var log = new List<string>();
            var host = new Fake<IVarastoHost>(call => { log.Add($"{call.MethodName}: {call.GetArg(1)} {(call.ArgCount > 2 ? call.GetArg(2) : null)}"); return null; }).Object;
            var plugin = new DailyExporterPlugin { Host = host };
            var dbs = new DatabaseSettings
            {
                FtpHost = "127.0.0.1:" + (library == "winscp" ? servers.SshPort : servers.FtpPort),
                FtpUzytkownik = "exporter",
                FtpHaslo = "exporter1",
                FtpKatalog = servers.Home,
                FtpCzyTrybPasywny = true
            };
            var files = new List<string>();
            for (int i = 0; i < 2; i++)
            {
                files.Add(Path.Combine(Path.GetTempPath(), $"MHD_CE_{library}_{i}.xml"));
                File.WriteAllText(files[i], $"<CENY DATA=\"2026-01-0{i + 1}\">{library}</CENY>");
            }

            var sent = new FtpLibraryFactory(plugin, host, dbs, new ExporterParameters { FtpLibrary = library }).CreateFtpSendTask().Send(files);

            Assert.True(sent, string.Join("\n", log));
            foreach (var file in files)
                Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(servers.Home, Path.GetFileName(file))));
        }
    }
}
