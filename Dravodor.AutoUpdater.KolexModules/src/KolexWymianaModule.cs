/*
 * Runs one automatic Kolex exchange and reports whether the client returned code 0. Execute
 * deserializes the parameters and lets GetKolexProperties fill the nested Kolex settings. When a
 * host is present, it is copied onto the client. Execute then builds and serializes an exchange
 * request of type WO with the progress window off and automatic mode on, and sends it. LogHost
 * records the host in use or, when none is set, the raw host properties. The finally block
 * releases the client if it is a COM object.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.KolexModules.Wymiana;
using KOLEx2_Klient;

namespace Dravodor.AutoUpdater.KolexModules
{
	public class KolexWymianaModule : KolexModuleAbstract, IAutoUpdaterModule
	{
		public override bool Execute(string jsonParams, string propertyContext)
		{
			// No COM activation off Windows (Mono): the same class is created directly there.
			var kolexKli = (IKOLEx2_KLI)(Environment.OSVersion.Platform == PlatformID.Win32NT ? Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("827DE399-184F-416F-8B03-7080F9428D1E"))) : new KOLEx2_KLI());

			try
			{
				var parameters = DeserializeParameters<WymianaParametersDTO>(jsonParams);
				GetKolexProperties(parameters.KolexParameters);
				// Only null is skipped, so an empty string is still assigned to the client.
				if (parameters.KolexParameters.Host != null)
					kolexKli.Host = parameters.KolexParameters.Host;

				// The Specified flags must be true, or XmlSerializer omits the OknoPostepu and
				// Automat elements from the request.
				Wymiana.Wymiana wymiana = new Wymiana.Wymiana()
				{
					IdInstalacji = parameters.KolexParameters.InstanceId,
					Typ = typWymiany.WO,
					OknoPostepuSpecified = true,
					OknoPostepu = BOOL.NIE,
					Automat = BOOL.TAK,
					AutomatSpecified = true
				};
				LogHost(parameters.KolexParameters.Host);

				var wymianaXmlRequest = Serialize<Wymiana.Wymiana>(wymiana);

				string resultMessage;
				// A nonzero code is logged with the request XML and fails the step.
				if (kolexKli.Wymiana(wymianaXmlRequest, out resultMessage) != 0)
				{
					LogError($"Błąd wymiany: {resultMessage}, xml: {wymianaXmlRequest}");
					return false;
				}
				else
				{
					LogInfo("OK");
					return true;
				}
			}
			finally
			{
				if (Marshal.IsComObject(kolexKli)) Marshal.ReleaseComObject(kolexKli);
			}
		}

		private void LogHost(string host)
		{
			if (!String.IsNullOrEmpty(host))
			{
				LogInfo($"Kolex Host: {host} (z GetKolexProperties)");
			}
			else
			{
				// With no host, it logs the raw Kolex.Host and DomainDataSource properties to show
				// where the setting was expected.
				LogInfo($"Kolex Host: Brak ustawienia! property: {this.Host.GetProperty<string>("Kolex.Host")}, domainsource :{this.Host.GetProperty<string>("DomainDataSource")}");
			}
		}
	}
}
