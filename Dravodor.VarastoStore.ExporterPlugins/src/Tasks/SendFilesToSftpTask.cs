/*
 * Uploads local files over SFTP with WinSCP. Connection settings come from the exporter
 * parameters, or from the database settings when the exporter parameters name no host. Send opens
 * one session per attempt inside a retry pipeline, pins the server's host key from a scan cached
 * in the instance, uploads each existing file into the configured remote folder and reports
 * success as a bool. When the log file cannot be opened, the retry callback turns off WinSCP
 * session logging for later attempts through a shared flag.
 */
using Dravodor.VarastoStore.PluginInterface;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using WinSCP;

namespace Dravodor.VarastoStore.ExporterPlugins.Tasks
{
    internal class SendFilesToSftpTask : ISendTask
    {
        private readonly ResiliencePipeline winscpPipeline;

        private readonly IVarastoPluginV5 plugin;
        private readonly IVarastoHost host;

        private readonly ExporterParameters exporterParameters;

        /// <summary>
        /// Filled in once by PrepareFtpParameters during construction and read by every Send.
        /// </summary>
        private string FtpHost;
        private int    FtpPort;
        private string FtpUsername;
        private string FtpPassword;
        private string FtpFolder;
        private bool   FtpPassiveMode;

        /// <summary>
        /// Set by the retry callback and read at the start of each attempt; nothing clears it, so
        /// once set, session logging stays off for the rest of this instance's life.
        /// </summary>
        private bool disableLogging = false;
        /// <summary>
        /// Host key stored after the first successful scan and reused by later sessions of this
        /// instance.
        /// </summary>
        private string fingerprint;
        public SendFilesToSftpTask(IVarastoPluginV5 plugin, IVarastoHost host, DatabaseSettings databaseSettings, ExporterParameters exporterParameters)
        {
            this.plugin = plugin;
            this.host = host;
            this.exporterParameters = exporterParameters;
            // Retries any exception up to 15 times. Attempt numbers below 5 wait 2 seconds and
            // later ones wait 20 seconds. With Polly's zero-based count that gives 5 short waits
            // and 10 long ones, about 210 seconds in all.
            this.winscpPipeline = new ResiliencePipelineBuilder().AddRetry(new RetryStrategyOptions
            {
                ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null),
                DelayGenerator = static args =>
                {
                    return new ValueTask<TimeSpan?>(args.AttemptNumber < 5 ? TimeSpan.FromSeconds(2) : TimeSpan.FromSeconds(20));
                },
                MaxRetryAttempts = 15,
                OnRetry = args =>
                {
                    // WinSCP reports remote-side errors as SessionRemoteException. When the
                    // message says the log file cannot be opened, logging is turned off so the
                    // next attempt does not meet the same error.
                    if (args.Outcome.Exception is SessionRemoteException)
                    {
                        host.LogError(plugin, "Błąd wysyłki FTP (1)", args.Outcome.Exception);
                        if (args.Outcome.Exception.Message.Contains("Can't open log file")) { 
                            host.LogError(plugin, "Logowanie winscp wyłączone!", null); 
                            disableLogging = true;
                        }
                    }
                    else
                    {
                        if (args.Outcome.Exception != null)
                            host.LogError(plugin, "Błąd wysyłki FTP (2)", args.Outcome.Exception);
                    }
                    return default;
                }
            }).Build();
            this.PrepareFtpParameters(databaseSettings, exporterParameters);
        }
        /// <summary>
        /// Exporter parameters are used when their FtpHost is set. Otherwise the database FtpHost
        /// may hold host:port, so a value like host:2222 gives host and port 2222, while no colon
        /// leaves the port at 0, which WinSCP treats as the protocol's default. A non-numeric part
        /// after the colon makes int.Parse throw from the constructor.
        /// </summary>
        private void PrepareFtpParameters(DatabaseSettings databaseSettings, ExporterParameters exporterParameters)
        {
            if (!string.IsNullOrWhiteSpace(exporterParameters.FtpHost))
            {
                this.FtpHost =         exporterParameters.FtpHost;
                this.FtpPort =         exporterParameters.FtpPort;
                this.FtpUsername =     exporterParameters.FtpUsername;
                this.FtpPassword =     exporterParameters.FtpPassword;
                this.FtpFolder =       exporterParameters.FtpFolder;
                this.FtpPassiveMode =  exporterParameters.FtpPassiveMode;
            }
            else
            {
                this.FtpHost =    databaseSettings.FtpHost.IndexOf(":") >= 0 ? databaseSettings.FtpHost.Substring(0, databaseSettings.FtpHost.IndexOf(":")) : databaseSettings.FtpHost;
                this.FtpPort =    databaseSettings.FtpHost.IndexOf(":") >= 0 ? int.Parse(databaseSettings.FtpHost.Substring(databaseSettings.FtpHost.IndexOf(":") + 1)) : 0;
                this.FtpUsername =    databaseSettings.FtpUzytkownik;
                this.FtpPassword =    databaseSettings.FtpHaslo;
                this.FtpFolder =      databaseSettings.FtpKatalog;
                this.FtpPassiveMode = databaseSettings.FtpCzyTrybPasywny;
            }

            // The folder is put in front of each file name, so it must end with a slash: null
            // becomes "/" and "out" becomes "out/".
            if (this.FtpFolder == null)
                this.FtpFolder = "/";
            else
            if (!this.FtpFolder.EndsWith("/"))
                this.FtpFolder = this.FtpFolder + "/";
        }

        /// <summary>
        /// Returns true only when one attempt gets through the whole list without an error. Missing
        /// local files are logged and skipped, and they do not make the result false. An error that
        /// is still there after the retries is logged and gives false.
        /// </summary>
        public bool Send(IEnumerable<string> files)
        {
            try
            {
                SessionOptions sessionOptions = new SessionOptions
                {
                    Protocol = Protocol.Sftp,
                    PortNumber = this.FtpPort,
                    HostName = this.FtpHost,
                    UserName = this.FtpUsername,
                    Password = this.FtpPassword
                };
                
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                // Each attempt creates a new session and walks the whole file list again,
                // including files sent on an earlier attempt; OverwriteMode.Resume lets WinSCP
                // continue a partial remote file.
                winscpPipeline.Execute(() =>
                {
                    using (Session session = new Session())
                    {
                        // Session logs go to a daily winscp-yyyyMMdd.log in the Logs folder under
                        // the application base directory.
                        if (exporterParameters.FtpLogInfo && !disableLogging)
                        {
                            session.SessionLogPath = Path.Combine(logPath, $"winscp-{DateTime.Now:yyyyMMdd}.log");
                        }

                        // The host key is scanned before Open, so the session checks the server
                        // against that key.
                        sessionOptions.SshHostKeyFingerprint = GetFingerprint(session, sessionOptions);
                        session.Open(sessionOptions);

                        TransferOptions transferOptions = new TransferOptions
                        {
                            TransferMode = TransferMode.Binary,
                            OverwriteMode = OverwriteMode.Resume
                        };

                        foreach (string file in files)
                        {
                            FileInfo fi = new FileInfo(file);
                            if (fi.Exists)
                            {
                                // Passing false keeps the local file after the upload; the remote
                                // name is the folder followed by the local file name.
                                TransferOperationResult result = session.PutFiles(file, $"{this.FtpFolder}{fi.Name}", false, transferOptions);
                                // Check throws on any failed transfer, which fails the attempt and
                                // triggers a retry.
                                result.Check();

                                foreach (TransferEventArgs args in result.Transfers)
                                {
                                    host.LogInfo(plugin, "Status wysylki " + args.FileName + ": Success");
                                }
                            }
                            else
                            {
                                host.LogError(plugin, "Missing file " + file, null);
                            }
                        }
                        session.Close();
                        return;
                    } 
                });
                return true;
            }
            catch (Exception ex)
            {
                host.LogError(plugin, "Zadanie wysyłki na FTP nie powiodło się! Zobacz logi powyżej!", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the cached key if there is one. Otherwise it tries a SHA-256 scan, then an MD5
        /// scan, logging each failure, and returns null if both fail. Only a successful scan is
        /// cached, so a failed lookup is tried again on the next attempt.
        /// </summary>
        private string GetFingerprint(Session session, SessionOptions sessionOptions)
        {
            if (fingerprint != null) return fingerprint;
            try
            {
                fingerprint = session.ScanFingerprint(sessionOptions, "SHA-256");
                return fingerprint;
            }
            catch (Exception ex)
            {
                host.LogError(plugin, "Błąd pobierania fingerprint SHA-256", ex);
            }
            try
            {
                fingerprint = session.ScanFingerprint(sessionOptions, "MD5");
                return fingerprint;
            }
            catch (Exception ex)
            {
                host.LogError(plugin, "Błąd pobierania fingerprint MD5", ex);
                return null;
            }
        }
    }
}
