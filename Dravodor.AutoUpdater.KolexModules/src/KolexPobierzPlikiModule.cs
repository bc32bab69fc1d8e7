/*
 * Downloads this installation's pending shipments. It lists shipments of the requested type and
 * then, for each one, lists its files. Each file is saved into TempFolder, either by the client's
 * ZapiszPlik or, with the legacy flag, by fetching base64 content and writing it locally. The
 * shipment is then marked WYK. Any failed client call returns false at once, leaving later
 * shipments untouched. Packet parse errors are only logged and treated as empty lists. There is no
 * catch, so exceptions propagate after finally releases the COM client.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Dravodor.AutoUpdater.Interface;
using KOLEx2_Klient;

namespace Dravodor.AutoUpdater.KolexModules
{
    public class KolexPobierzPlikiModule : KolexModuleAbstract, IAutoUpdaterModule
    {
        public override bool Execute(string jsonParams, string propertyContext)
        {
            var kolex = new KOLEx2_KLI();

            try
            {
                var parameters = DeserializeParameters<ListaPrzesylekParametersDTO>(jsonParams);
                GetKolexProperties(parameters.KolexParameters);

                // The instance ID comes from the parameters or, if blank, from the host property
                // via GetKolexProperties.
                kolex.Instalacja = parameters.KolexParameters.InstanceId;
                if (parameters.KolexParameters.Host != null)
                {
                    kolex.Host = parameters.KolexParameters.Host;
                }

                string result;
                if (!PobierzListePrzesylek(kolex, parameters, out result))
                {
                    LogError(result);
                    return false;
                }

                IList<Przesylka> przesylki = new List<Przesylka>();
                // On a parse error przesylki stays empty, so the method ends with true having done
                // nothing. A missing row attribute throws out of Execute after the packet is
                // disposed.
                using (DataPacket packet = DataPacket.CreateFromString(result))
                {
                    if (!String.IsNullOrWhiteSpace(packet.ErrorMessage))
                    {
                        LogError(packet.ErrorMessage);
                    }
                    else
                    {
                        przesylki = packet.PobierzPrzesylki();
                        LogDebug(String.Format("Pobrano listę przesyłek: {0}", przesylki.Count));
                        
                    }
                }

                foreach (Przesylka przesylka in przesylki)
                {
                    // The file list uses the same type, direction and status filters as the
                    // shipment list, narrowed to this shipment ID.
                    if (!ListaPlikow(kolex, parameters, przesylka.IdPrzesylki, out result))
                    {
                        LogError(result);
                        return false;
                    }
                    IList<PlikLista> pliki = new List<PlikLista>();
                    using (DataPacket packet = DataPacket.CreateFromString(result))
                    {
                        if (!String.IsNullOrWhiteSpace(packet.ErrorMessage))
                        {
                            LogError(packet.ErrorMessage);
                        }
                        else
                        {
                            pliki = packet.PobierzListePlikow();
                        }
                    }

                    // An empty shipment is only warned about. Both status updates below require
                    // files, so it is never marked and shows up again on the next run.
                    if (pliki.Count == 0)
                    {
                        LogWarning(String.Format("Nie znaleziono plików w przesyłce {0} ({1})", przesylka.Nazwa,
                            przesylka.IdPrzesylki));
                    }

                    // Runs for every shipment, including empty ones. A null TempFolder throws
                    // here.
                    System.IO.Directory.CreateDirectory(parameters.TempFolder);

                    foreach (PlikLista plik in pliki)
                    {
                        LogDebug(String.Format("Próba zapisu pliku {0}", plik.Nazwa));
                        if (parameters.UseLegacySaveMethod)
                        {
                            if (!PobierzPlik(kolex, plik.IdPliku, out result))
                            {
                                LogError(result);
                                return false;
                            }
                            Plik plikData = null;
                            using (DataPacket packet = DataPacket.CreateFromString(result))
                            {
                                if (!String.IsNullOrWhiteSpace(packet.ErrorMessage))
                                {
                                    LogError(packet.ErrorMessage);
                                }
                                else
                                {
                                    plikData = packet.PobierzPlik();
                                }
                            }

                            // A packet without exactly one row yields null; that or a failed
                            // local write fails the step and the package stays waiting.
                            if (plikData == null || !ZapiszPlikLocal(parameters, plikData))
                            {
                                return false;
                            }

                            plikData = null;
                        }
                        else
                        {
                            // The client gets the folder path and writes the file itself, so no
                            // local write or name check happens on this branch.
                            if (!ZapiszPlik(kolex, plik.IdPliku, parameters.TempFolder, out result))
                            {
                                LogError(result);
                                return false;
                            }
                        }
                        LogInfo(String.Format("Zapisano plik {0}", plik.Nazwa));
                    }

                    // Status is set only after every file of the shipment was saved. An earlier
                    // failure returns before this, so the shipment stays pending and is retried as
                    // a whole.
                    if (pliki.Count != 0 && !StatusPrzesylki(kolex, przesylka, out result))
                    {
                        LogError(result);
                        return false;
                    }

                    //Za pierwszym razem setStatus nie odkłada tej przesyłki na dole listy i pobiera z tej samej listy - dodana druga 
                    //operacja setStatus na pobranej już liście.
                    KOLEx2_KLI kolexPrzesylka = new KOLEx2_KLI();
                    // The second client gets only the host, not Instalacja.
                    if (parameters.KolexParameters.Host != null)
                    {
                        kolexPrzesylka.Host = parameters.KolexParameters.Host;
                    }

                    if (pliki.Count != 0 && !StatusPrzesylki(kolexPrzesylka, przesylka, out result))
                    {
                        // This client is not covered by the finally block, so it is released on
                        // both paths by hand.
                        if (Marshal.IsComObject(kolexPrzesylka)) Marshal.ReleaseComObject(kolexPrzesylka);
                        LogError(result);
                        return false;
                    }
                    if (Marshal.IsComObject(kolexPrzesylka)) Marshal.ReleaseComObject(kolexPrzesylka);
                    
                }
                return true;
            }
            finally
            {
                if (Marshal.IsComObject(kolex)) Marshal.ReleaseComObject(kolex);
            }
        }
	
	/// <summary>
	/// Writes base64 content to TempFolder/Nazwa, e.g. folder "C:\tmp" and name "a.zip" give
	/// "C:\tmp\a.zip". A name resolving outside the folder, such as "..\x.dll" or a rooted path
	/// elsewhere, is rejected. Decode or IO errors are logged and return false.
	/// </summary>
	[Obsolete("Lepiej skorzystać z nowej metody Kolex ZapiszPlik")]
        private bool ZapiszPlikLocal(ListaPrzesylekParametersDTO parameters, Plik plikData)
        {
            try
            {
                LogDebug(String.Format("Próba zapisu pliku {0}", plikData.Nazwa));
                System.IO.Directory.CreateDirectory(parameters.TempFolder);

                var plikPath = System.IO.Path.Combine(parameters.TempFolder, plikData.Nazwa);
                if (!JestWFolderze(parameters.TempFolder, plikPath))
                {
                    LogError(String.Format("Nieprawidłowa nazwa pliku {0}", plikData.Nazwa));
                    return false;
                }

                var bytes = Convert.FromBase64String(plikData.Zawartosc);
                System.IO.File.WriteAllBytes(plikPath, bytes);

                LogInfo(String.Format("Zapisano plik {0}", plikData.Nazwa));
                bytes = null;
                return true;
            }
            catch (Exception e)
            {
                LogError(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Appending a separator stops sibling folders passing as a prefix: "C:\tmp2\x" does not
        /// start with "C:\tmp\". The comparison ignores case, and the folder path itself does not
        /// count as inside.
        /// </summary>
        private static bool JestWFolderze(string folder, string sciezka)
        {
            var folderPelny = System.IO.Path.GetFullPath(folder)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;
            var sciezkaPelna = System.IO.Path.GetFullPath(sciezka);
            return sciezkaPelna.StartsWith(folderPelny, StringComparison.OrdinalIgnoreCase);
        }

        private bool PobierzListePrzesylek(KOLEx2_KLI kolex, ListaPrzesylekParametersDTO parameters, out string resultString)
        {
            string request = null;
            try
            {
                // A null PackageType defaults to "AKT". Direction and status filters are fixed
                // values.
                var requestType = (parameters.PackageType != null) ? parameters.PackageType : "AKT";

                var lp = new ListaPrzesylek.ListaPrzesylek
                {
                    IdInstalacji = parameters.KolexParameters.InstanceId,
                    IdAplikacjiCel = parameters.ApplicationId,
                    TypPrzesylki = requestType,
                    Kierunek = "O",
                    Status = "DOW"
                };

                request = Serialize<ListaPrzesylek.ListaPrzesylek>(lp);

                // Only 0 is success. Otherwise resultString holds the client's output, which the
                // caller logs.
                return (kolex.ListaPrzesylek(request, out resultString) == 0);
            }
            catch (Exception e)
            {
                resultString = String.Format("Błąd pobierania listy przesyłek: {0}, xml: {1}", e.Message, request);
                return false;
            }
        }

        private bool ListaPlikow(KOLEx2_KLI kolex, ListaPrzesylekParametersDTO parameters, string idPrzesylki, out string resultString)
        {
            string request = null;

            try
            {
               var requestType = (parameters.PackageType != null) ? parameters.PackageType : "AKT";

                var lp = new ListaPlikow.ListaPlikow
                {
                    IdInstalacji = parameters.KolexParameters.InstanceId,
                    IdAplikacjiCel = parameters.ApplicationId,
                    TypPrzesylki = requestType,
                    Kierunek = "O",
                    Status = "DOW",
                    IdPrzesylki = idPrzesylki
                };


                request = Serialize<ListaPlikow.ListaPlikow>(lp);

                return (kolex.ListaPlikow(request, out resultString) == 0);
            }
            catch (Exception e)
            {
                resultString = String.Format("Błąd pobierania listy plików: {0}, xml: {1}", e.Message, request);
                return false;
            }
        }
        /// <summary>
        /// The returned packet carries the file's base64 content in its PLIK attribute, which
        /// DataPacket.PobierzPlik reads.
        /// </summary>
        [Obsolete ("Nowa wersja ZapiszPlik")]
        private bool PobierzPlik(KOLEx2_KLI kolex, string idPliku, out string resultString)
        {
            string request = null;

            try
            {
                var p = new PobierzPlik.PobierzPlik
                {
                    IdPliku = idPliku
                };

                request = Serialize<PobierzPlik.PobierzPlik>(p);

                return (kolex.PobierzPlik(request, out resultString) == 0);
            }
            catch (Exception e)
            {
                resultString = String.Format("Błąd pobierania pliku: {0}, xml: {1}", e.Message, request);
                return false;
            }
        }

        /// <summary>
        /// Sciezka is the target folder, and the client writes the file there.
        /// </summary>
        private bool ZapiszPlik(KOLEx2_KLI kolex, string idPliku, string sciezka, out string resultString)
        {
            string request = null;

            try
            {
                var p = new ZapiszPlik.ZapiszPlik
                {
                    IdPliku = idPliku,
                    Sciezka = sciezka
                    
                };

                request = Serialize<ZapiszPlik.ZapiszPlik>(p);

                return (kolex.ZapiszPlik(request, out resultString) == 0);
            }
            catch (Exception e)
            {
                resultString = String.Format("Błąd zapisu pliku: {0}, xml: {1}", e.Message, request);
                return false;
            }
        }

        /// <summary>
        /// A shipment already listed as WYK is skipped with true and a null resultString. The
        /// in-memory Status is not updated after a send, so the second call in Execute sends the
        /// request again.
        /// </summary>
        private bool StatusPrzesylki(KOLEx2_KLI kolexParam, Przesylka przesylka, out string resultString)
        {
            resultString = null;
            string request = null;

            if (przesylka.Status == "WYK")
            {
                return true;
            }

            try
            {
                var p = new StatusPrzesylki.StatusPrzesylki
                {
                    IdPrzesylki = przesylka.IdPrzesylki,
                    Status = "WYK"
                };

                request = Serialize<StatusPrzesylki.StatusPrzesylki>(p);

                return (kolexParam.StatusPrzesylki(request, out resultString) == 0);
            }
            catch (Exception e)
            {
                resultString = String.Format("Błąd ustawienia statusu przesyłki: {0}, xml: {1}", e.Message, request);
                return false;
            }
        }
    }
}
