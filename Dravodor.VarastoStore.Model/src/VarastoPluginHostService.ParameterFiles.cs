/*
 * Merges stored overrides into a plug-in's declared parameters. The overrides are kept as
 * encrypted JSON in a ConfigParameters folder under the working directory, one file per plug-in
 * and instance. GetPluginParametersConfig builds the file path, reads it through LoadParameters
 * and falls back to the list it was given when the file is missing or anything throws.
 * SaveParameters does the reverse: it serializes a dictionary to JSON and encrypts it.
 */
using Autofac;
using Dravodor.VarastoStore.PluginInterface;
using Dravodor.VarastoStore.Settings;
using MediatR;
using Microsoft.Extensions.Http;
using Newtonsoft.Json;
using NLog;
using Polly;
using Quartz;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Parameter = Dravodor.VarastoStore.PluginInterface.Parameter;

namespace Dravodor.VarastoStore.Model
{
    public partial class VarastoPluginHostService : IVarastoPluginHostService, IVarastoHost, IDisposable
    {
        private IList<Parameter> GetPluginParametersConfig(string instanceName, string pluginName, IList<Parameter> pluginParameters)
        {
            try
            {
                string sFolder = "ConfigParameters";
                var FolderToScan = Path.Combine(Directory.GetCurrentDirectory(), sFolder);
                logger.Debug("Config parameters plugin folder: {FolderToScan}", FolderToScan);
                // The folder is created on first use, but with no file the input list comes back
                // unchanged.
                if (!Directory.Exists(FolderToScan))
                {
                    //Create directory
                    Directory.CreateDirectory(FolderToScan);
                }
                // For example, pluginName "Sync" and instanceName "Main" give
                // ConfigParameters/Sync_Main.enc.
                var PluginConfigFile = Path.Combine(FolderToScan, $"{pluginName}_{instanceName}.enc");
                if (!File.Exists(PluginConfigFile))
                {
                    logger.Debug("Could not find {PluginConfigFile} config parameters plugin file in current location", PluginConfigFile);
                    return pluginParameters;
                }

                // LoadParameters swallows its own errors and returns an empty dictionary, so an
                // unreadable file leaves every value as it was instead of reaching the catch
                // below.
                var parametersConfig = LoadParameters(PluginConfigFile);
                var newParameters = new List<Parameter>();
                // Remove duplicates - due to Parameter class no Distinct() method is available
                foreach (var parameter in pluginParameters)
                {
                    // Only the first parameter with a given name is kept in the result, and later
                    // duplicates are dropped.
                    if (!newParameters.Exists(x => x.Name == parameter.Name))
                    {
                        newParameters.Add(parameter);
                    }
                    // The override is written onto the caller's own parameter objects, so the
                    // input list changes too, dropped duplicates included.
                    if (parametersConfig.ContainsKey(parameter.Name))
                    {
                        parameter.Value = parametersConfig[parameter.Name];
                    }
                }
                return newParameters;
            }
            catch (Exception ex)
            {
                // On any failure the plug-in keeps its own parameters, as when there is no file.
                logger.Error(ex, "{0}: load config parameter plugin exception", pluginName);
                return pluginParameters;
            }
        }
        private Dictionary<string, string> LoadParameters(string fileName)
        {
            try
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(SecurityUtils.DecryptString(File.ReadAllText(fileName), true));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to load parameters");
                return new Dictionary<string, string>();
            }
        }
        private bool SaveParameters(string fileName, IDictionary<string, string> parameters)
        {
            try
            {
                // Failure is reported only through the false return value, so callers must check
                // it.
                File.WriteAllText(fileName, SecurityUtils.EncryptString(JsonConvert.SerializeObject(parameters)));
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to save parameters");
                return false;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // The token source is disposed whatever the disposing flag says.
            pluginCancellationTokenSource.Dispose();
        }
        private static string GetPluginNameWithoutNamespace(string pluginName)
        {
            // For example, "A.B.Sync" gives "Sync", a name with no dot comes back unchanged, and a
            // trailing dot gives an empty string.
            int lastDot = pluginName.LastIndexOf('.');
            if (lastDot == -1)
                return pluginName;
            return pluginName.Substring(lastDot + 1);
        }
    }
}
