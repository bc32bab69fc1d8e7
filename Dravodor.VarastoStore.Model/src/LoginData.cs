/*
 * Groups a Nip, an instance GUID and a selling point identifier.
 */
using System;

namespace Dravodor.VarastoStore.Model
{
    public class LoginData
    {
        public string Nip { get; set; }
        public Guid InstanceId { get; set; }
        public string SellingPointId { get; set; }
    }
}
