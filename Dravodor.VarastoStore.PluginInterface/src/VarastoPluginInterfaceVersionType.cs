using System;
using System.Collections.Generic;

namespace Dravodor.VarastoStore.PluginInterface
{
    public static class VarastoPluginInterfaceVersionType
    {

        /// <summary>
        /// Version types that are supported for plugins (in the order of priority).
        /// </summary>
        public static List<Type> VarastoPluginInterfaceType => varastoPluginInterfaceType;

        /// <summary>
        /// Order is priority: V5 comes first, so a type implementing both interfaces is treated as
        /// V5. The returned list is mutable, so callers can change it for everyone.
        /// </summary>
        static readonly List<Type> varastoPluginInterfaceType = new List<Type>
        {
            typeof(IVarastoPluginV5),
            typeof(IVarastoPlugin),
        };
    }
}
