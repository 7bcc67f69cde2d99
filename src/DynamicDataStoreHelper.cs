/*
 * Registered as a singleton behind IDynamicDataStoreHelper, it asks the shared store factory for a
 * store by name and, if one is found, loads every record as T. Otherwise it returns an empty
 * sequence.
 */
using Episerver.Marketing.Automation.Forms.Implementation.Interfaces;
using EPiServer.Data.Dynamic;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Episerver.Marketing.Automation.Forms.Implementation
{
    [ExcludeFromCodeCoverage]
    [ServiceConfiguration(
        ServiceType = typeof(IDynamicDataStoreHelper),
        Lifecycle = ServiceInstanceScope.Singleton)]
    public class DynamicDataStoreHelper : IDynamicDataStoreHelper
    {
        private static readonly ILogger _logger = LogManager.GetLogger();

        public IEnumerable<T> GetStore<T>(string storeName)
        {
            _logger.Debug("Get store from dds, store name: {0}", storeName);
            // This is the default result, so a missing store gives callers an empty sequence
            // instead of null.
            IEnumerable<T> result = Enumerable.Empty<T>();

            DynamicDataStore store = dds.GetStore(storeName);

            if (store != null)
            {
                // LoadAll<T> returns every record in the store, typed as T.
                result = store.LoadAll<T>();
            }

            return result;
        }

        /// <summary>
        /// The field initializer sets the factory before any call can reach GetStore.
        /// </summary>
        private DynamicDataStoreFactory dds = DynamicDataStoreFactory.Instance;
    }
}
