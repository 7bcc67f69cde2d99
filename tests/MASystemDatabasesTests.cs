/*
 * Checks the external-system adapter. It covers its id built from the provider name, the
 * datasources made from databases and their contact lists, the caching of the database list, and
 * autofill from the current visitor's profile, including the cases where autofill gives nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Episerver.Marketing.Automation.Forms.Implementation.Interfaces;
using Episerver.Marketing.Automation.Forms.Implementation.Mappings;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using EPiServer.Data.Dynamic;
using EPiServer.ServiceLocation;
using Xunit;

namespace Tests
{
    public class PredefinedHiddenElementBlockProxy : ElementBlockBase
    {
    }

    public class MASystemDatabasesTests
    {
        private static string Describe(IEnumerable<IDatasource> datasources)
        {
            return string.Join("; ", datasources.Select(d => $"{d.Id} {d.Name}: {string.Join(",", d.Columns.Keys)}"));
        }

        private static List<string> Autofill(string datasourceId, params string[] columns)
        {
            return Autofill(datasourceId, null, columns);
        }

        /// <summary>
        /// The datasource passed carries only its id. Form and context are null.
        /// </summary>
        private static List<string> Autofill(string datasourceId, ElementBlockBase content, params string[] columns)
        {
            var fields = columns.Select(c => new RemoteFieldInfo { DatasourceId = datasourceId, ColumnId = c }).ToList();
            return new MASystemDatabases().GetSuggestedValues(new Datasource { Id = datasourceId }, fields, content, null, null).ToList();
        }

        [Fact]
        public void DatasourcesAreTheDatabasesAndTheirContactListsWithColumns()
        {
            TestHost.Start();
            var databases = new MASystemDatabases();

            Assert.Equal("MAI_Connector_Database_Marketo", databases.Id);
            // A list becomes id "listId_databaseId", named "database - list", and takes its
            // parent's columns. The parent name "LEADS" matches Leads ignoring case, and list 3,
            // whose parent is not a database, is dropped.
            Assert.Equal("231 Leads: Email,FirstName; 2_231 Leads - News: Email,FirstName; 232 Customers: Company",
                Describe(databases.Datasources));
        }

        [Fact]
        public void ContactListsAreOfferedOnlyToTheThreeProvidersAndTheIdIsCleaned()
        {
            // The two spaces become one underscore. A provider name outside the supported set gets
            // databases only.
            TestHost.Start("Demo  Provider");
            var databases = new MASystemDatabases();

            Assert.Equal("MAI_Connector_Database_Demo_Provider", databases.Id);
            Assert.Equal("231 Leads: Email,FirstName; 232 Customers: Company", Describe(databases.Datasources));
        }

        [Fact]
        public void DatasourcesAreCachedUntilTheDatabaseListIsReplaced()
        {
            var provider = TestHost.Start();
            var databases = new MASystemDatabases();
            var first = Describe(databases.Datasources);

            provider.AddDatabase(233, "Partners", "Name");
            // Database 233 is not seen yet because the list is cached under the key below.
            // Replacing that entry also rebuilds the datasources that depend on it.
            Assert.Equal(first, Describe(databases.Datasources));

            var cache = ServiceLocator.Current.GetInstance<ICacheHelper>();
            cache.Insert("forms_MAI_Integration_Databases_Marketo", provider.GetDatabases(), 10, null);
            Assert.EndsWith("233 Partners: Name", Describe(databases.Datasources));
        }

        [Fact]
        public void MissingDatabasesListsOrColumnsAreNotCachedAndFailingColumnLookupGivesNothing()
        {
            var provider = TestHost.Start(seeded: false);
            var databases = new MASystemDatabases();
            // The provider answers null when it has no databases; that gives an empty result, and
            // nothing is cached, so the databases added next do appear.
            Assert.Empty(databases.Datasources);

            provider.AddDatabase(232, "Customers", "Company");
            provider.AddDatabase(231, "Leads", null);
            // Database 231 has null columns but is still listed, with none. Order follows the
            // provider's insertion order.
            Assert.Equal("232 Customers: Company; 231 Leads: ", Describe(databases.Datasources));

            TestHost.Start(seeded: false);
            var cache = ServiceLocator.Current.GetInstance<ICacheHelper>();
            cache.Insert("forms_MAI_Integration_Databases_Marketo", provider.GetDatabases(), 10, null);
            // The cached list names databases that the new provider has no columns for, so its
            // column lookup throws and the whole result is empty.
            Assert.Empty(new MASystemDatabases().Datasources);
        }

        [Fact]
        public void AutofillGivesTheVisitorsValuesOfTheMappedColumns()
        {
            var provider = TestHost.Start();
            provider.SaveVisitor(new Dictionary<string, string> { ["Email"] = "ann@example.com", ["FirstName"] = "Ann" });

            // SaveVisitor records the visitor in database 231 and list 2, so source 2_231 finds
            // it, and values follow the requested column order.
            Assert.Equal(new[] { "Ann", "ann@example.com" }, Autofill("2_231", "FirstName", "Email"));
        }

        [Fact]
        public void AutofillReadsTheSelectedListOrDatabaseMatchingColumnsIgnoringCaseAndSkippingNonStrings()
        {
            var provider = TestHost.Start();
            provider.SaveVisitor(new Dictionary<string, string> { ["Email"] = "ann@example.com", ["FirstName"] = null }, listId: 1);

            // List id 1 matches no list, so the visitor is in database 231 only and source 2_231
            // gives no profile.
            Assert.Empty(Autofill("2_231", "Email"));
            // "email" matches Email ignoring case. The null FirstName is not a string and gives no
            // value.
            Assert.Equal(new[] { "ann@example.com" }, Autofill("231", "email", "FirstName"));
        }

        [Fact]
        public void AutofillIsSkippedWhenTurnedOffForHiddenProxiesAndForUnmappedElements()
        {
            var provider = TestHost.Start(autofill: false);
            provider.SaveVisitor(new Dictionary<string, string> { ["Email"] = "ann@example.com" });
            Assert.Empty(Autofill("231", "Email"));

            DynamicDataStoreFactory.Instance.DeleteStore(TestHost.SettingsStore);
            TestHost.NewRequest();
            // With the settings store deleted, the last assertion shows autofill runs, but not for
            // this proxy type or for an empty column id.
            Assert.Empty(Autofill("231", new PredefinedHiddenElementBlockProxy(), "Email"));
            Assert.Empty(Autofill("231", ""));
            Assert.Equal(new[] { "ann@example.com" }, Autofill("231", "Email"));
        }

        [Fact]
        public void AutofillStopsForTheRestOfTheRequestOnceTheProfileIsMissing()
        {
            var provider = TestHost.Start();
            Assert.Empty(Autofill("231", "Email"));

            provider.SaveVisitor(new Dictionary<string, string> { ["Email"] = "ann@example.com", ["FirstName"] = "Ann" });
            // The missing profile found above is kept for this request, so even the now-saved
            // visitor is not read until a new request starts.
            Assert.Empty(Autofill("231", "FirstName"));

            TestHost.NewRequest();
            Assert.Equal(new[] { "Ann" }, Autofill("231", "FirstName"));
        }
    }
}
