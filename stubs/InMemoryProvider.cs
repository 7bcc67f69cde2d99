/*
 * A small working replacement of the remote marketing automation service: it keeps the databases,
 * contact lists and columns it is given, and the records saved through it, in memory. The current
 * visitor is the record whose tracking id was last upserted as the tracking cookie. As the remote
 * service does, it answers null, not an empty sequence, when it has no databases or contact lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.MarketingAutomationIntegration.Core;
using EPiServer.MarketingAutomationIntegration.Domain;

namespace Stubs
{
    public class DataList : IDataList
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ParentName { get; set; }
    }

    public class SavedRecord
    {
        public string TrackingId { get; set; }
        public int DatabaseId { get; set; }
        /// <summary>
        /// The contact list that the record was saved in, or null when the list id named none of
        /// the database's lists.
        /// </summary>
        public int? ListId { get; set; }
        public Dictionary<string, string> Attributes { get; set; }
    }

    public class InMemoryProvider : IProvider, IProviderServices, IListService, IProfileService
    {
        private readonly List<DataList> _databases = new List<DataList>();
        private readonly List<DataList> _lists = new List<DataList>();
        private readonly Dictionary<int, List<string>> _columns = new Dictionary<int, List<string>>();
        private SavedRecord _visitor;

        public InMemoryProvider(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public IProviderServices Services => this;
        public IListService ListService => this;
        public IProfileService ProfileService => this;
        public List<SavedRecord> Records { get; } = new List<SavedRecord>();

        public void AddDatabase(int id, string name, params string[] columns)
        {
            _databases.Add(new DataList { Id = id, Name = name });
            _columns[id] = columns?.ToList();
        }

        public void AddList(int id, string name, string parentName)
        {
            _lists.Add(new DataList { Id = id, Name = name, ParentName = parentName });
        }

        public IEnumerable<IDataList> GetDatabases()
        {
            return _databases.Count == 0 ? null : _databases.ToList();
        }

        public IEnumerable<IDataList> GetLists()
        {
            return _lists.Count == 0 ? null : _lists.ToList();
        }

        public IEnumerable<string> GetListColumns(int id)
        {
            return _columns[id];
        }

        /// <summary>
        /// Saves the record in the database whose id is the object type, and in the list when
        /// the list belongs to that database.
        /// </summary>
        public string SaveObject(Dictionary<string, string> attributes, string objectType, int listId, string formName)
        {
            var database = _databases.Single(d => d.Id == int.Parse(objectType));
            var list = _lists.FirstOrDefault(l => l.Id == listId && string.Equals(l.ParentName, database.Name, StringComparison.OrdinalIgnoreCase));
            var record = new SavedRecord
            {
                TrackingId = Guid.NewGuid().ToString("N"),
                DatabaseId = database.Id,
                ListId = list?.Id,
                Attributes = new Dictionary<string, string>(attributes)
            };
            Records.Add(record);
            return record.TrackingId;
        }

        public void UpsertTrackingCookie(string trackingId, string objectType)
        {
            _visitor = Records.Single(r => r.TrackingId == trackingId && r.DatabaseId.ToString() == objectType);
        }

        public Profile GetCurrentProfile()
        {
            return _visitor == null ? null : new Profile { Columns = _visitor.Attributes.ToDictionary(a => a.Key, a => (object)a.Value) };
        }

        public Profile GetCurrentProfileFromSource(int id)
        {
            return _visitor != null && (_visitor.DatabaseId == id || _visitor.ListId == id) ? GetCurrentProfile() : null;
        }
    }
}
