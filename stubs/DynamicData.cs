/*
 * Stand-in for the host's dynamic data store: named stores of records kept in memory.
 */
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Data.Dynamic
{
    public class DynamicDataStoreFactory
    {
        private readonly Dictionary<string, DynamicDataStore> _stores = new Dictionary<string, DynamicDataStore>();

        public static DynamicDataStoreFactory Instance { get; } = new DynamicDataStoreFactory();

        /// <summary>
        /// Gives null when no store of that name was created.
        /// </summary>
        public DynamicDataStore GetStore(string storeName)
        {
            return _stores.TryGetValue(storeName, out var store) ? store : null;
        }

        public DynamicDataStore CreateStore(string storeName)
        {
            if (!_stores.ContainsKey(storeName))
            {
                _stores[storeName] = new DynamicDataStore();
            }
            return _stores[storeName];
        }

        public void DeleteStore(string storeName)
        {
            _stores.Remove(storeName);
        }
    }

    public class DynamicDataStore
    {
        private readonly List<object> _records = new List<object>();

        public void Save(object record)
        {
            _records.Add(record);
        }

        public IEnumerable<T> LoadAll<T>()
        {
            return _records.OfType<T>().ToList();
        }
    }
}
