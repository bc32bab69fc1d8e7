/*
 * Default NBP API address and the date pattern used in request paths.
 */
using System;

namespace Dravodor.KursyWalutNBP
{
    internal static class Constants
    {
        public const String BaseUri = "http://api.nbp.pl";
        public const String NBPDateFormat = "yyyy-MM-dd";
    }
}
