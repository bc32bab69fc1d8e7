/*
 * Registers a new installation with the Kolex client once, then stores the returned identifier in
 * a file. Execute first asks IsRegistered whether that file already holds a GUID, and if so
 * reports success without calling the client. Otherwise it needs the NIP and PS_ID host properties
 * and an ApplicationId. It serializes a generator request and calls the client. When the call
 * returns code 0 and ValidateInstanceId accepts the reply, SaveInstanceId writes the GUID. In
 * every case the finally block releases the client if it is a COM object.
 */
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.KolexModules.GeneratorInstalacji;
using KOLEx2_Klient;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Dravodor.AutoUpdater.KolexModules
{
	public class KolexRegisterNewInstanceModule : KolexModuleAbstract, IAutoUpdaterModule
	{
		public override bool Execute(string jsonParams, string propertyContext)
		{
			// Created before the try so the finally block always has an object to release. If
			// creation itself throws, there is nothing to release.
			// No COM activation off Windows (Mono): the same class is created directly there.
			var kolexKli = (IKOLEx2_KLI)(Environment.OSVersion.Platform == PlatformID.Win32NT ? Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("827DE399-184F-416F-8B03-7080F9428D1E"))) : new KOLEx2_KLI());

			try
			{
				var parameters = DeserializeParameters<GenerujInstalacjeParametersDTO>(jsonParams);

				// A readable GUID file ends the step as success, so removing that file is what
				// makes the next run register again.
				if (IsRegistered(parameters))
				{
					LogInfo("Instalacja jest już zarejestrowana");
					return true;
				}

				string nip = Host.GetProperty<string>("Kolex.Nip");
				string psId = Host.GetProperty<string>("Kolex.PS_ID");

				// A missing value is logged along with the values seen and fails the step before
				// any client call.
				if (string.IsNullOrWhiteSpace(nip) || string.IsNullOrWhiteSpace(psId) || string.IsNullOrWhiteSpace(parameters.ApplicationId))
				{
					LogError($"Brak danych do rejestracji w Kolex: Nip:{nip}; PsId:{psId}; ApplicationId:{parameters.ApplicationId}");
					return false;
				}

				var parametersDto = new KolexParametersDTO();
				parametersDto.InstanceId = "{00000000-0000-0000-0000-000000000000}";
				GetKolexProperties(parametersDto);
				// A blank host leaves the client's own host setting as it was.
				kolexKli.Instalacja = parametersDto.InstanceId;
				if (!String.IsNullOrWhiteSpace(parametersDto.Host)) kolexKli.Host = parametersDto.Host;


				GeneratorInstalacji.GeneratorInstalacji generatorInstalacji = new GeneratorInstalacji.GeneratorInstalacji()
				{
					Punkt = psId,
					NIP = nip,
					IdAplikacji = parameters.ApplicationId,
				};

				var generatorInstalacjiXmlRequest = Serialize<GeneratorInstalacji.GeneratorInstalacji>(generatorInstalacji);

				string resultXml;
				var generatorInstalacjiResult = kolexKli.GeneratorInstalacji(generatorInstalacjiXmlRequest, out resultXml);
				// Both checks must pass; any other outcome logs the code, the reply and the
				// request XML.
				if (generatorInstalacjiResult == 0 && ValidateInstanceId(resultXml, out Guid instanceGuid))
				{
					SaveInstanceId(instanceGuid, parameters);
					return true;
				}
				else
				{
					LogError($"Błąd rejestracji: kod: {generatorInstalacjiResult}, result: {resultXml}, xml: {generatorInstalacjiXmlRequest}");
					return false;
				}
			}
			finally
			{
				if (Marshal.IsComObject(kolexKli)) Marshal.ReleaseComObject(kolexKli);
			}
		}

		private bool IsRegistered(GenerujInstalacjeParametersDTO parameters)
		{
			return File.Exists(parameters.KolexInstanceIdFileName)
				&& Guid.TryParse(File.ReadAllText(parameters.KolexInstanceIdFileName), out Guid _);
		}

		/// <summary>
		/// Accepts only a GUID wrapped in braces. Substring(1, Length - 2) drops the braces, so a
		/// 38-character reply yields 36 characters for Guid.TryParse. Null, blank or bare-GUID
		/// input returns false with resultGuid equal to Guid.Empty.
		/// </summary>
		private static bool ValidateInstanceId(string resultStr, out Guid resultGuid)
		{
			resultGuid = Guid.Empty;

			if (string.IsNullOrWhiteSpace(resultStr))
				return false;

			if (!resultStr.StartsWith("{") || !resultStr.EndsWith("}"))
				return false;

			if (Guid.TryParse(resultStr.Substring(1, resultStr.Length - 2), out resultGuid))
				return true;

			return false;
		}

		/// <summary>
		/// Writes the GUID without braces, the default ToString form, which IsRegistered's
		/// Guid.TryParse accepts; an existing file is overwritten.
		/// </summary>
		private void SaveInstanceId(Guid instanceId, GenerujInstalacjeParametersDTO parameters)
		{
			File.WriteAllText(parameters.KolexInstanceIdFileName, instanceId.ToString());
			LogInfo($"Zarejestrowano nową instalację {instanceId}");
		}
	}
}
