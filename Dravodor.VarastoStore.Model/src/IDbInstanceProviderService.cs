/*
 * Lists database instance names and returns the connection string for a named one.
 */
using System.Collections.Generic;

namespace Dravodor.VarastoStore.Model
{
    public interface IDbInstanceProviderService
    {
        IList<string> GetInstances();
        string GetConnectionString(string name);
    }
}
