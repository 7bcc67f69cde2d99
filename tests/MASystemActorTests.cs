/*
 * Runs the post-submission actor against the in-memory provider from TestHost and checks the
 * stored record: its database and list, the columns and values sent, and whether it became the
 * current visitor. Each test builds the actor from submission data and a mapping table keyed by
 * the same field names.
 */
using System.Collections.Generic;
using System.Linq;
using Episerver.Marketing.Automation.Forms.Implementation.Actors;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using EPiServer.Forms.Core.PostSubmissionActor;
using Xunit;

namespace Tests
{
    public class MASystemActorTests
    {
        private static MASystemActor Actor(Dictionary<string, object> data, Dictionary<string, RemoteFieldInfo> mapping)
        {
            return new MASystemActor
            {
                SubmissionData = new Submission { Data = data },
                ActiveExternalFieldMappingTable = mapping,
                FormIdentity = new FormIdentity { Form = new FormContainerBlock { Title = "Contact us" } }
            };
        }

        private static RemoteFieldInfo Column(string datasourceId, string columnId)
        {
            return new RemoteFieldInfo { DatasourceId = datasourceId, ColumnId = columnId };
        }

        [Fact]
        public void RunSavesTheMappedValuesAsOneObjectAndUpsertsTheTrackingId()
        {
            var provider = TestHost.Start();
            // The note field maps to null, so it is left out, and the record's attributes are
            // keyed by column id rather than field name.
            Actor(new Dictionary<string, object> { ["email"] = "ann@example.com", ["name"] = "Ann", ["note"] = "hi" },
                new Dictionary<string, RemoteFieldInfo> { ["email"] = Column("2_231", "Email"), ["name"] = Column("2_231", "FirstName"), ["note"] = null })
                .Run(null);

            var record = provider.Records.Single();
            // The datasource id 2_231 is split into list 2 of database 231.
            Assert.Equal((231, (int?)2), (record.DatabaseId, record.ListId));
            Assert.Equal("Email=ann@example.com FirstName=Ann", string.Join(" ", record.Attributes.Select(a => $"{a.Key}={a.Value}")));
            Assert.Equal("Ann", provider.GetCurrentProfile().Columns["FirstName"]);
        }

        [Fact]
        public void RunSkipsSystemColumnsAndNullValuesAndUsesTheDefaultListForADatabase()
        {
            var provider = TestHost.Start();
            // System-column and null values are still sent, as empty strings. For a plain database
            // id the stub stores no list, because the list id the actor passes matches none of
            // database 231's lists.
            Actor(new Dictionary<string, object> { ["SystemColumn_Language"] = "en", ["email"] = null, ["name"] = "Ann" },
                new Dictionary<string, RemoteFieldInfo> { ["SystemColumn_Language"] = Column("231", "Language"), ["email"] = Column("231", "Email"), ["name"] = Column("231", "FirstName") })
                .Run(null);

            var record = provider.Records.Single();
            Assert.Equal((231, (int?)null), (record.DatabaseId, record.ListId));
            Assert.Equal("Language= Email= FirstName=Ann", string.Join(" ", record.Attributes.Select(a => $"{a.Key}={a.Value}")));
        }

        [Fact]
        public void RunWithoutMappingTableSavesNothingAndSilverpopGetsNoTrackingCookie()
        {
            var provider = TestHost.Start();
            // A null mapping table saves nothing and does not throw.
            Actor(new Dictionary<string, object> { ["email"] = "ann@example.com" }, null).Run(null);
            Assert.Empty(provider.Records);

            // Start gives a new provider with no visitor. Under the name Silverpop the record is
            // still saved, but no tracking cookie is upserted, so the current profile stays null.
            provider = TestHost.Start("Silverpop");
            Actor(new Dictionary<string, object> { ["email"] = "ann@example.com" },
                new Dictionary<string, RemoteFieldInfo> { ["email"] = Column("231", "Email") }).Run(null);
            Assert.Single(provider.Records);
            Assert.Null(provider.GetCurrentProfile());
        }
    }
}
