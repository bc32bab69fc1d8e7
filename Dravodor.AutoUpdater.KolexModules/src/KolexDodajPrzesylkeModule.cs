/*
 * Sends a shipment of local files to Kolex. It deserializes the parameters and resolves the
 * connection, then expands placeholders in the name and file paths. Next it builds a
 * DodajPrzesylke XML request listing only the files that exist, and calls the client only if at
 * least one file qualified. Execute has no catch, so exceptions propagate to the caller, while
 * finally always releases the COM client. No usable files gives a warning and still returns true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Dravodor.AutoUpdater.Interface;
using KOLEx2_Klient;
using Dravodor.AutoUpdater.KolexModules.DodajPrzesylke;


namespace Dravodor.AutoUpdater.KolexModules
{
    public class KolexDodajPrzesylkeModule : KolexModuleAbstract, IAutoUpdaterModule
    {
        /// <summary>
        /// Matches a path holding a {date-N} placeholder. For "log_{date-3}.txt" it gives prefix
        /// "log_", days "3" and suffix ".txt". The greedy prefix means that with several
        /// placeholders only the last one is matched.
        /// </summary>
        private static Regex daysMatch = new Regex(@"(?<prefix>.*)\{date-(?<days>\d{1,2})\}(?<suffix>.*)");

        public override bool Execute(string jsonParams, string propertyContext)
        {
            var kolex = new KOLEx2_KLI();
            try
            {
                var parameters = DeserializeParameters<DodajPrzesylkeParametersDTO>(jsonParams);
                GetKolexProperties(parameters.KolexParameters);
                // Expansion must happen before CreateRequest, because the expanded paths are what
                // is checked for existence.
                FillVariables(parameters);

                if (!string.IsNullOrWhiteSpace(parameters.KolexParameters.Host))
                {
                    kolex.Host = parameters.KolexParameters.Host;
                }

                var numberOfFiles = 0;
                var requestContent = CreateRequest(parameters, out numberOfFiles);

                if (numberOfFiles > 0)
                {
                    string result;


                    // Any non-zero return is failure here. On success result holds the new
                    // shipment ID, which is logged.
                    if (kolex.DodajPrzesylke(requestContent, out result) != 0)
                    {
                        LogError(String.Format("Błąd dodawania przesyłki: {0}, xml: {1}", result, requestContent));
                        return false;
                    }
                    LogInfo(String.Format("Wysłano {0} plików w przesyłce o ID {1}", numberOfFiles, result));
                }
                else
                {
                    LogWarning("Brak plików do wysłania. Błąd w nazwach plików do wysłania lub pliki nie istnieją.");
                }
                return true;
            }
            finally
            {
                if (Marshal.IsComObject(kolex)) Marshal.ReleaseComObject(kolex);
            }
        }

        private string CreateRequest(DodajPrzesylkeParametersDTO parameters, out int numberOfFiles)
        {
            numberOfFiles = 0;
            var przesylka = new Dravodor.AutoUpdater.KolexModules.DodajPrzesylke.DodajPrzesylke();
            przesylka.IdAplikacjiZrodlo = parameters.ApplicationId;
            // The target application ID is fixed, whereas the source comes from the parameters.
            przesylka.IdAplikacjiCel = "{F16E8A6E-FBEB-4A2E-B539-132047F9584B}";
            przesylka.IdInstalacji = parameters.KolexParameters.InstanceId;
            przesylka.Nazwa = parameters.Name;
            przesylka.TypPrzesylki = parameters.Type;
            // Both dates are today's date with the time at midnight.
            przesylka.DataWykOd = DateTime.Today;
            przesylka.DataWys = DateTime.Today;

            przesylka.Pliki = new typPliki();
            var pliki = new List<typPlik>();
            // Relative names resolve against the process's current directory. Nonexistent files
            // are skipped silently, and a path already added after resolution is not added twice.
            foreach (var fileName in parameters.Pliki)
            {
                var absoluteFileName = fileName;
                if (!Path.IsPathRooted(fileName))
                {
                    absoluteFileName = Path.Combine(Environment.CurrentDirectory, fileName);
                }

                if (File.Exists(absoluteFileName) && !pliki.Any(p => p.Nazwa == absoluteFileName))
                {
                    // The type is the upper-cased extension without its dot, cut to three
                    // characters: "report.json" gives "JSO", "a.gz" gives "GZ", and no extension
                    // gives "".
                    var ext = Path.GetExtension(absoluteFileName).ToUpper().TrimStart('.');
                    if (ext.Length > 3)
                    {
                        ext = ext.Substring(0, 3);
                    }
                    pliki.Add(new typPlik
                    {
                        Nazwa = absoluteFileName,
                        Typ = ext
                    });
                    numberOfFiles++;
                }
            }

            przesylka.Pliki.Plik = pliki.ToArray();
            return Serialize<Dravodor.AutoUpdater.KolexModules.DodajPrzesylke.DodajPrzesylke>(przesylka);
        }
        /// <summary>
        /// Runs SetupVariables on Name and on each path, then replaces a {date-N} placeholder in
        /// each path with the date N days ago.
        /// </summary>
        private void FillVariables(DodajPrzesylkeParametersDTO parameters)
        {
            parameters.Name = SetupVariables(parameters.Name);
            if (parameters.Pliki != null)
            {
                for (var i = 0; i < parameters.Pliki.Length; i++)
                {
                    parameters.Pliki[i] = SetupVariables(parameters.Pliki[i]);

                    var m = daysMatch.Match(parameters.Pliki[i]);
                    if (m.Success)
                    {
                        int days = 0;
                        // The pattern allows only one or two digits, so parsing succeeds and days
                        // ranges from 0 to 99.
                        if (int.TryParse(m.Groups["days"].ToString(), out days))
                        {
                            string nazwa;
                            // Uses local time; {date-0} yields today's date as eight digits,
                            // yyyyMMdd.
                            var date = DateTime.Now;
                            date = date.AddDays(-days);
                            nazwa = date.ToString("yyyyMMdd");

                            parameters.Pliki[i] = String.Format("{0}{1}{2}", 
                                m.Groups["prefix"],
                                nazwa,
                                m.Groups["suffix"]);
                        }
                    }
                }
            }

        }

    }
}
