/*
 * Adds the configured instance ID as an installation in the Kolex configuration. It resolves the
 * connection, reads the current configuration and deserializes it. It then appends a new
 * installation entry unless one with an equal GUID exists, and writes the re-serialized
 * configuration back. Every exception is logged and turns into false, and the COM client is
 * released in finally.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Dravodor.AutoUpdater.Interface;
using KOLEx2_Klient;
using Dravodor.AutoUpdater.KolexModules.Konfiguracja;

namespace Dravodor.AutoUpdater.KolexModules
{
    public class KolexDodajInstalacjeModule : KolexModuleAbstract, IAutoUpdaterModule
    {
        public override bool Execute(string jsonParams, string propertyContext)
        {

            var kolex = new KOLEx2_KLI();
            try
            {
                var parameters = DeserializeParameters<DodajInstalacjeParametersDTO>(jsonParams);
                GetKolexProperties(parameters.KolexParameters);

                if (!string.IsNullOrWhiteSpace(parameters.KolexParameters.Host))
                {
                    kolex.Host = parameters.KolexParameters.Host;
                }

                string result;


                // Sending an empty Konfiguracja element is the read request, and result then holds
                // the configuration XML. Only -1 is treated as failure.
                if (kolex.Konfiguracja(@"<Konfiguracja />", out result) == -1)
                {
                    LogError(String.Format("Błąd podczas pobierania konfiguracji z kolex: {0}", result));
                    return false;
                }

                Konfiguracja.Konfiguracja konfiguracja = null;

                // A null or malformed InstanceId makes the Guid constructor throw, which the outer
                // catch turns into false.
                var idInstalacji = new Guid(parameters.KolexParameters.InstanceId);

                try
                {
                    konfiguracja = DeserializeXML<Konfiguracja.Konfiguracja>(result);
                }
                catch (Exception exception)
                {
                    LogError(String.Format("Błąd podczas deserializacji konfiguracji z kolex: {0}", exception.Message));
                    return false;
                }

                // Comparing Guid values rather than strings ignores formatting, so "{...}" and the
                // same digits without braces count as equal. Finding a match returns true, so the
                // step counts as done.
                if (konfiguracja.Instalacje.Any(a => new Guid(a.IdInstalacji).Equals(idInstalacji)))
                {
                    LogError("Identyfikator instalacji w kolex dostępny. Przerwanie operacji.");
                    return true;
                }

                var listaKonfiguracjiInstalacji = konfiguracja.Instalacje.ToList();
                listaKonfiguracjiInstalacji.Add(new KonfiguracjaInstalacja
                {
                    IdInstalacji = idInstalacji.ToString("B"),
                    Nazwa = parameters.Name
                });

                konfiguracja.Instalacje = listaKonfiguracjiInstalacji.ToArray();

                var konfiguracjaString = Serialize<Konfiguracja.Konfiguracja>(konfiguracja);

                // The second Konfiguracja call carries the full modified document and so writes it
                // back.
                if (kolex.Konfiguracja(konfiguracjaString, out result) == -1)
                {
                    LogError(String.Format("Błąd podczas aktualizacji konfiguracji z kolex: {0}", result));
                    return false;
                }
                LogError("Pomyślnie zaktualizowano konfigurację w kolex");

                return true;
            }
            catch (Exception e)
            {
                LogError(e.Message);
                return false;
            }
            finally
            {
                if (Marshal.IsComObject(kolex)) Marshal.ReleaseComObject(kolex);
            }
        }
    }
}
