/*
 * Picks the upload task implementation from ExporterParameters.FtpLibrary and caches it, so one
 * factory hands out a single ISendTask built from the plugin, host, database settings and
 * parameters it was given at construction.
 */
using Dravodor.VarastoStore.ExporterPlugins.Tasks;
using Dravodor.VarastoStore.PluginInterface;

namespace Dravodor.VarastoStore.ExporterPlugins
{
    class FtpLibraryFactory
    {
        private readonly IVarastoPluginV5 plugin;
        private readonly IVarastoHost host;
        private readonly DatabaseSettings dbs;
        private readonly ExporterParameters exporterParameters;

        public FtpLibraryFactory(IVarastoPluginV5 plugin, IVarastoHost host, DatabaseSettings dbs, ExporterParameters exporterParameters)
        {
            this.plugin = plugin;
            this.host = host;
            this.dbs = dbs;
            this.exporterParameters = exporterParameters;
        }

        private ISendTask _instance = null;
        public ISendTask CreateFtpSendTask()
        {
            // After the first call the cached task is returned, even if FtpLibrary has changed
            // since then.
            if(_instance != null)
            {
                return _instance;
            }

            // "fluentftp" gives SendFilesToFtpsTask; "winscp", any other value and null all end up
            // with SendFilesToSftpTask.
            switch (exporterParameters.FtpLibrary)
            {
                case "winscp":
                    _instance = new SendFilesToSftpTask(plugin, host, dbs, exporterParameters);
                    break;
                case "fluentftp":
                    _instance = new SendFilesToFtpsTask(plugin, host, dbs, exporterParameters);
                    break;
                default:
                    _instance = new SendFilesToSftpTask(plugin, host, dbs, exporterParameters);
                    break;
            }

            return _instance;
        }
    }
}
