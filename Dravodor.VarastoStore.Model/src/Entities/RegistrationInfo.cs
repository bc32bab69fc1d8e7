/*
 * Records a client's registration: its client id, status, registration time and a nullable
 * approval time.
 */
using Dravodor.VarastoStore.Model.OAuth;
using System;

namespace Dravodor.VarastoStore.Model.Entities
{
    internal class RegistrationInfo
    {
        public string ClientId { get; set; }

        public RegistrationStatus Status { get; set; }
        public DateTime RegistrationDate { get; set; }
        public DateTime? RegistrationApproved { get; set; }
    }
}
