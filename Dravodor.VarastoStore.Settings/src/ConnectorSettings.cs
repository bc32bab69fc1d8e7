using System;
using System.Collections.Generic;

namespace Dravodor.VarastoStore.Settings
{
    /// <summary>
    /// Główna konfiguracja Connectora
    /// </summary>
    public sealed class ConnectorSettings
    {
        // --- KONFIGURACJA CHMURY VARASTO ---
        public string OAuthLogin { get; set; }
        /// <summary>
        /// Credentials here are plain string properties, so any serialization of this object writes
        /// them out unchanged.
        /// </summary>
        public string OAuthPassword { get; set; }
        public string OAuthUrl { get; set; }
        public string ApiUrl { get; set; }
        /// <summary>
        /// A free-form string that nothing here ties to IsProduction, so the two can disagree
        /// unless they are kept in step by hand.
        /// </summary>
        public string Environment { get; set; } // SANDBOX / PRODUCTION
        public string OAuthLoginPrefix { get; set; }
        public string Scopes { get; set; }
        /// <summary>
        /// False by default, so client registration stays on unless this is set explicitly.
        /// </summary>
        public bool DisableClientRegistration { get; set; }
        public string SecretKey { get; set; }

        // --- KONFIGURACJA WEWNĘTRZNA KOLEXA ---
        public bool IsProduction { get; set; } = false;

        // --- KONFIGURACJA WEW. KOLEX ---
        public bool IsKolexEnabled { get; set; }
        public string KolexServer { get; set; }

        /// <summary>
        /// KOLEX WebService
        /// </summary>
        public string KolexWsUrl { get; set; } = "http://ws.distribution.example/KOLEX2.php#";
        public string KolexWsUser { get; set; }
        public string KolexWsPassword { get; set; }
        public string KolexDbUser { get; set; }
        public string KolexDbPassword {  get; set; }

        /// <summary>
        /// Tryb weryfikacji: DomainDatabase (sprawdzaj domenę) lub UserCredentials (sprawdzaj tylko hasło usera).
        /// domyślna wartość = "domainDatabase"
        /// </summary>
        public IdentityProviderType IdentityProvider { get; set; } = IdentityProviderType.DomainDatabase;

        /// <summary>
        /// Dystrybucja domen -> Baza danych
        /// </summary>
        public Dictionary<string, DomainConfig> DomainConfiguration { get; set; } = new Dictionary<string, DomainConfig>();
       
        /// <summary>
        /// Dowolne parametry np. Logi, TLS 1.2 itp...
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
    }
}
