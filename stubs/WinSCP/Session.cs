// Stands in for WinSCP's Session (WinSCPnet.dll, not served): opens an SFTP session and uploads
// files through SSH.NET, checking the server's host key against SessionOptions.SshHostKeyFingerprint.
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.IO;
using System.Threading;

namespace WinSCP
{
    public enum Protocol { Sftp }
    public enum TransferMode { Binary }
    public enum OverwriteMode { Overwrite, Resume }

    public sealed class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public string HostName { get; set; }
        public int PortNumber { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string SshHostKeyFingerprint { get; set; }
        // WinSCP's default SessionOptions.Timeout: a server that does not answer within 15 seconds fails the session.
        internal ConnectionInfo ConnectionInfo => new PasswordConnectionInfo(HostName, PortNumber == 0 ? 22 : PortNumber, UserName, Password ?? "") { Timeout = TimeSpan.FromSeconds(15) };
    }

    public sealed class TransferOptions
    {
        public TransferMode TransferMode { get; set; }
        public OverwriteMode OverwriteMode { get; set; }
    }

    public class SessionRemoteException : Exception
    {
        public SessionRemoteException(string message, Exception inner = null) : base(message, inner) { }
    }

    public sealed class Session : IDisposable
    {
        private SftpClient client;

        public string SessionLogPath { get; set; }

        /// <summary>
        /// Connects and logs in; the host key must match SshHostKeyFingerprint ("type bits hash" or
        /// only the hash, SHA-256 base64 or MD5 hex as ScanFingerprint gives them).
        /// </summary>
        public void Open(SessionOptions sessionOptions)
        {
            if (client != null) throw new InvalidOperationException("Session is already opened");
            if (string.IsNullOrEmpty(sessionOptions.SshHostKeyFingerprint))
                throw new ArgumentException("SessionOptions.SshHostKeyFingerprint is not set");
            Log($"Connecting to {sessionOptions.HostName}:{sessionOptions.PortNumber} as {sessionOptions.UserName}");
            var sftp = new SftpClient(sessionOptions.ConnectionInfo);
            sftp.HostKeyReceived += (s, e) => e.CanTrust = sessionOptions.SshHostKeyFingerprint.EndsWith(e.FingerPrintSHA256) || sessionOptions.SshHostKeyFingerprint.EndsWith(e.FingerPrintMD5);
            try
            {
                Connect(sftp);
            }
            catch (Exception ex)
            {
                sftp.Dispose();
                Log("Connection failed: " + ex.Message);
                throw new SessionRemoteException("Connection failed. " + ex.Message, ex);
            }
            client = sftp;
            Log("Session opened");
        }

        /// <summary>
        /// Connects only far enough to read the server's host key: algorithm "SHA-256" or "MD5".
        /// </summary>
        public string ScanFingerprint(SessionOptions sessionOptions, string algorithm)
        {
            if (algorithm != "SHA-256" && algorithm != "MD5") throw new ArgumentException("Invalid algorithm " + algorithm);
            string fingerprint = null;
            using (var sftp = new SftpClient(sessionOptions.ConnectionInfo))
            {
                sftp.HostKeyReceived += (s, e) =>
                {
                    fingerprint = $"{e.HostKeyName} {e.KeyLength} {(algorithm == "MD5" ? e.FingerPrintMD5 : e.FingerPrintSHA256)}";
                    e.CanTrust = false;
                };
                try { Connect(sftp); }
                catch (Exception ex) when (fingerprint == null) { throw new SessionRemoteException("Cannot read the host key. " + ex.Message, ex); }
                catch (SshConnectionException) { }
            }
            Log("Host key fingerprint " + fingerprint);
            return fingerprint;
        }

        /// <summary>
        /// Uploads one local file to remotePath (a full remote file name, or a folder ending in "/");
        /// a failure is kept in the result, as TransferOperationResult.Check reports it. Binary
        /// transfer: the bytes go as they are.
        /// </summary>
        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove = false, TransferOptions options = null)
        {
            if (client == null) throw new InvalidOperationException("Session is not opened");
            var result = new TransferOperationResult();
            if (remotePath.EndsWith("/")) remotePath += Path.GetFileName(localPath);
            try
            {
                using (var stream = File.OpenRead(localPath))
                {
                    client.UploadFile(stream, remotePath, true);
                }
                if (remove) File.Delete(localPath);
                result.Transfers.Add(new TransferEventArgs { FileName = localPath, Destination = remotePath });
                Log($"Uploaded {localPath} to {remotePath}");
            }
            catch (Exception ex)
            {
                Log($"Upload of {localPath} failed: {ex.Message}");
                result.Failures.Add(new SessionRemoteException($"Cannot upload {localPath} to {remotePath}. {ex.Message}", ex));
            }
            return result;
        }

        /// <summary>
        /// ConnectAsync ends at ConnectionInfo.Timeout; on Mono the blocking Connect waits on forever
        /// for a server that never sends an SSH identification (an FTP server, say).
        /// </summary>
        private static void Connect(SftpClient sftp) => sftp.ConnectAsync(CancellationToken.None).GetAwaiter().GetResult();

        public void Close()
        {
            if (client == null) return;
            client.Disconnect();
            client.Dispose();
            client = null;
            Log("Session closed");
        }

        public void Dispose() => Close();

        private void Log(string line)
        {
            if (string.IsNullOrEmpty(SessionLogPath)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SessionLogPath));
                File.AppendAllText(SessionLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            catch (Exception ex)
            {
                throw new SessionRemoteException("Can't open log file " + SessionLogPath, ex);
            }
        }
    }
}
