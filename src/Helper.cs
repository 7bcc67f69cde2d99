/*
 * Shared strings for building external-system ids and for joining or splitting contact-list
 * datasource ids and names.
 */
using System.Diagnostics.CodeAnalysis;

namespace Episerver.Marketing.Automation.Forms.Implementation
{
    [ExcludeFromCodeCoverage]
    public static class Helper
    {
        public static string MAIDatabasePrefix = "MAI_Connector_Database_";
        public static string ContactListNameSeparator = "-";
        public static string ContactListIdSeparator = "_";
    }
}
