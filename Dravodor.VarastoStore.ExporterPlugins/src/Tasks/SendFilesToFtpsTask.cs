/*
 * Uploads export files over FTPS with FluentFTP. The constructor settles host, port, credentials,
 * folder and passive mode once. Send then opens one explicit-TLS connection and uploads each
 * existing file by its bare name into that folder, overwriting copies already on the server. Any
 * exception ends the run, and Send returns false.
 */
using Dravodor.VarastoStore.PluginInterface;
using FluentFTP;
using System;
using System.Collections.Generic;
using System.IO;

namespace Dravodor.VarastoStore.ExporterPlugins.Tasks
{
    /// <summary>
    /// Uploads the files by FTP with explicit TLS (FTPS) through FluentFTP. The server settings come
    /// from ExporterParameters when FtpHost is given there, else from the store's row
    /// (FTP_HOST as "host" or "host:port").
    /// </summary>
    internal class SendFilesToFtpsTask : ISendTask
    {
        private readonly IVarastoPluginV5 plugin;
        private readonly IVarastoHost host;
        private readonly ExporterParameters exporterParameters;
        private readonly string ftpHost, ftpUsername, ftpPassword, ftpFolder;
        private readonly int ftpPort;
        private readonly bool ftpPassiveMode;

        public SendFilesToFtpsTask(IVarastoPluginV5 plugin, IVarastoHost host, DatabaseSettings databaseSettings, ExporterParameters exporterParameters)
        {
            this.plugin = plugin;
            this.host = host;
            this.exporterParameters = exporterParameters;
            if (!string.IsNullOrWhiteSpace(exporterParameters.FtpHost))
            {
                (ftpHost, ftpPort, ftpUsername, ftpPassword, ftpFolder, ftpPassiveMode) = (exporterParameters.FtpHost, exporterParameters.FtpPort, exporterParameters.FtpUsername, exporterParameters.FtpPassword, exporterParameters.FtpFolder, exporterParameters.FtpPassiveMode);
            }
            else
            {
                // "ftp.host:2121" splits into host "ftp.host" and port 2121. With no colon the
                // port is 0, which FluentFTP takes as the default port. A non-numeric port throws
                // FormatException from the constructor.
                var hostPort = databaseSettings.FtpHost.Split(':');
                (ftpHost, ftpPort, ftpUsername, ftpPassword, ftpFolder, ftpPassiveMode) = (hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : 0, databaseSettings.FtpUzytkownik, databaseSettings.FtpHaslo, databaseSettings.FtpKatalog, databaseSettings.FtpCzyTrybPasywny);
            }
            // The folder always ends in a slash so a file name can be appended: null or "" gives
            // "/", "out" gives "out/", and "out/" stays as is.
            ftpFolder = ftpFolder == null ? "/" : ftpFolder.EndsWith("/") ? ftpFolder : ftpFolder + "/";
        }

        public bool Send(IEnumerable<string> files)
        {
            try
            {
                using (var client = new FtpClient(ftpHost, ftpUsername, ftpPassword, ftpPort))
                {
                    client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
                    client.Config.ValidateAnyCertificate = true;
                    // AutoPassive tries EPSV and then PASV for data connections; AutoActive has
                    // the server connect back instead.
                    client.Config.DataConnectionType = ftpPassiveMode ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive;
                    // Logging is attached only when asked for. With FtpLogInfo alone, only Info,
                    // Warn and Error traces are logged; FtpLogDebug passes Verbose traces too.
                    if (exporterParameters.FtpLogInfo || exporterParameters.FtpLogDebug)
                    {
                        client.LegacyLogger = (level, message) =>
                        {
                            if (exporterParameters.FtpLogDebug || level >= FtpTraceLevel.Info) host.LogInfo(plugin, "FTP: " + message);
                        };
                    }
                    client.Connect();
                    foreach (string file in files)
                    {
                        FileInfo fi = new FileInfo(file);
                        if (fi.Exists)
                        {
                            // The remote path is the folder plus the local file name only:
                            // C:\out\a.xml with folder "exp/" becomes "exp/a.xml". The true
                            // argument creates the remote folder when it is missing.
                            var status = client.UploadFile(file, ftpFolder + fi.Name, FtpRemoteExists.Overwrite, true);
                            // Throwing skips the files that remain and makes Send return false;
                            // files already uploaded stay on the server.
                            if (status == FtpStatus.Failed) throw new IOException("Upload failed: " + file);
                            host.LogInfo(plugin, "Status wysylki " + fi.Name + ": " + status);
                        }
                        else
                        {
                            // A missing local file is only logged: the loop goes on, and Send can
                            // still return true.
                            host.LogError(plugin, "Missing file " + file, null);
                        }
                    }
                    client.Disconnect();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Connect, upload and thrown upload failures all end here; the using block has
                // already disposed the client.
                host.LogError(plugin, "Zadanie wysyłki na FTP nie powiodło się! Zobacz logi powyżej!", ex);
                return false;
            }
        }
    }
}
