/*
 * Builds Varasto credentials from the login data stored in the instance's repository. The selling
 * point id is the first credential value, a password is joined from the NIP, the instance id and
 * the configured secret key, and a description string lists the NIP and the instance id. The sync
 * and async getters both feed one builder. That builder compares each result with the credentials
 * it produced last time and flags a change, so the two getters share that remembered value.
 */
using Dravodor.VarastoStore.Model.Entities;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model.Infrastructure.Services
{
    public class DomainIdentityProviderService : IIdentityProviderService
    {
        private readonly IStoreRepository storeRepository;
        /// <summary>
        /// Copied once at construction, so a later reload of the connector settings does not change
        /// the key used here.
        /// </summary>
        private readonly string secretKey;
        /// <summary>
        /// Credentials from the previous call, null until the first call completes.
        /// </summary>
        private VarastoCredentials previousCredentials;

        public DomainIdentityProviderService(string instanceName, IVarastoConfigManager varastoConfigManager, IRepositoryFactory<IStoreRepository> repositoryFactory)
        {
            storeRepository = repositoryFactory.GetRepository(instanceName);
            secretKey = varastoConfigManager.ConnectorSettings.SecretKey;
        }

        public VarastoCredentials GetCredentials()
        {
            LoginData loginData = storeRepository.GetLoginData();
            return CreateVarastoCredentialsInternal(loginData);
        }

        public async Task<VarastoCredentials> GetCredentialsAsync(CancellationToken cancellationToken)
        {
            LoginData loginData = await storeRepository.GetLoginDataAsync(cancellationToken).ConfigureAwait(false);
            return CreateVarastoCredentialsInternal(loginData);
        }
        
        private VarastoCredentials CreateVarastoCredentialsInternal(LoginData loginData)
        {
            // A null record, a blank NIP or selling point id, or an empty instance GUID stops here
            // with a BusinessException rather than producing partial credentials.
            if (loginData == null ||
                string.IsNullOrWhiteSpace(loginData.Nip) ||
                string.IsNullOrWhiteSpace(loginData.SellingPointId)
                || loginData.InstanceId == Guid.Empty)
            {
                throw new BusinessException("Missing login data in DB");
            }

            // Description text, e.g. NIP 123 gives "NIP:123; InstanceId:" followed by the GUID in
            // its default hyphenated form.
            var sb = new StringBuilder();
            sb.Append("NIP:");
            sb.Append(loginData.Nip);
            sb.Append("; ");

            sb.Append("InstanceId:");
            sb.Append(loginData.InstanceId);

            var credentials = new VarastoCredentials(loginData.SellingPointId, GetPassword(loginData.Nip, loginData.InstanceId), sb.ToString());

            // ChangedSinceLastTime is only ever set to true here and never cleared; whether a
            // repeat call counts as unchanged depends on VarastoCredentials.Equals.
            if (!credentials.Equals(previousCredentials))
            {
                credentials.ChangedSinceLastTime = true;
            }

            // Overwritten on every successful call, so the comparison is always against the most
            // recent result only.
            previousCredentials = credentials;
            return credentials;
        }

        /// <summary>
        /// Joins the parts with dots: NIP 123, instance GUID g and key k give "123.g.k".
        /// </summary>
        private string GetPassword(string nip, Guid instanceId)
        {
            var sb = new StringBuilder();
            sb.Append(nip);
            sb.Append('.');
            sb.Append(instanceId);
            sb.Append('.');
            sb.Append(secretKey);

            return sb.ToString();
        }
    }
}
