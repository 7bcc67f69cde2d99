/*
 * Stand-in for the host's marketing automation API: the provider contract and its domain types.
 */
using System;
using System.Collections.Generic;
using EPiServer.MarketingAutomationIntegration.Domain;

namespace EPiServer.MarketingAutomationIntegration.Core
{
    public interface IProvider
    {
        string Name { get; }
        IProviderServices Services { get; }

        /// <summary>
        /// Saves the attributes as one object of the given type and gives its tracking id.
        /// </summary>
        string SaveObject(Dictionary<string, string> attributes, string objectType, int listId, string formName);

        /// <summary>
        /// Makes the saved object with that tracking id the current visitor's.
        /// </summary>
        void UpsertTrackingCookie(string trackingId, string objectType);
    }

    public interface IProviderServices
    {
        IListService ListService { get; }
        IProfileService ProfileService { get; }
    }

    public interface IListService
    {
        IEnumerable<IDataList> GetDatabases();
        IEnumerable<IDataList> GetLists();
        IEnumerable<string> GetListColumns(int id);
    }

    public interface IProfileService
    {
        Profile GetCurrentProfile();
        Profile GetCurrentProfileFromSource(int id);
    }
}

namespace EPiServer.MarketingAutomationIntegration.Domain
{
    public interface IDataList
    {
        int Id { get; }
        string Name { get; }
        string ParentName { get; }
    }

    public class Profile
    {
        public Dictionary<string, object> Columns { get; set; }
    }

    public class GlobalSettings
    {
        /// <summary>
        /// Minutes that remote lookups stay cached.
        /// </summary>
        public int CacheDuration { get; set; }
        public bool EnableFormAutoFill { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
