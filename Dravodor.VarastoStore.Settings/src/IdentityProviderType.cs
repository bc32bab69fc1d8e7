namespace Dravodor.VarastoStore.Settings
{
    /// <summary>
    /// Oznacza sposób weryfikacji użytkownika
    /// </summary>
    public enum IdentityProviderType
    {
        /// <summary>
        /// None is the enum's default value, but ConnectorSettings initializes DomainDatabase, so
        /// an unset property still verifies domains.
        /// </summary>
        None = 0,

        DomainDatabase = 1,

        UserCredentials = 2,

        /// <summary>
        /// Nazwa z wcześniejszej wersji: dane logowania klienta pochodzą z bazy domenowej.
        /// </summary>
        ClientCredentials = DomainDatabase
    }
}
