/*
 * Does the host's part for the plug-in: registers the provider replacement and the plug-in's
 * services, saves the global settings, then in simulated requests lists the datasources, pushes a
 * submission made of the command line's COLUMN=VALUE pairs to the datasource named by the first
 * argument, and autofills the mapped columns from the visitor's saved record.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using Episerver.Marketing.Automation.Forms.Implementation;
using Episerver.Marketing.Automation.Forms.Implementation.Actors;
using Episerver.Marketing.Automation.Forms.Implementation.Mappings;
using EPiServer.Data.Dynamic;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using EPiServer.Forms.Core.PostSubmissionActor;
using EPiServer.MarketingAutomationIntegration.Core;
using EPiServer.MarketingAutomationIntegration.Domain;
using EPiServer.ServiceLocation;
using Stubs;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without a datasource id there is nothing to submit to, so the usage goes to standard
            // error and the exit code is 1.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example.exe DATASOURCE_ID [COLUMN=VALUE ...]");
                return 1;
            }

            // The list's parent name "Leads" ties it to database 231, so with this setup the
            // datasources listed below are 231, 2_231 (named "Leads - News") and 232.
            var provider = new InMemoryProvider("Marketo");
            provider.AddDatabase(231, "Leads", "Email", "FirstName", "LastName");
            provider.AddDatabase(232, "Customers", "Email", "Company");
            provider.AddList(2, "News", "Leads");
            ServiceLocator.Current.Register(typeof(IProvider), provider);
            ServiceLocator.Current.RegisterConfiguredServices(typeof(CacheHelper).Assembly);
            // EnableFormAutoFill set to false would make the autofill step at the end give no
            // values; CacheDuration is in minutes.
            DynamicDataStoreFactory.Instance.CreateStore("Marketing_Automation_Global_Settings")
                .Save(new GlobalSettings { CacheDuration = 10, EnableFormAutoFill = true, LastUpdated = DateTime.Now });

            NewRequest();
            var databases = new MASystemDatabases();
            Console.WriteLine($"External system {databases.Id}");
            var datasources = databases.Datasources.ToList();
            foreach (var d in datasources)
            {
                Console.WriteLine($"Datasource {d.Id} \"{d.Name}\": {string.Join(", ", d.Columns.Keys)}");
            }

            // The id must match exactly: 231 for the database, or 2_231 for its News list.
            var datasource = datasources.FirstOrDefault(d => d.Id == args[0]);
            if (datasource == null)
            {
                Console.Error.WriteLine($"No datasource {args[0]}");
                return 1;
            }
            // Each argument is split at its first '=' only, so "Note=a=b" gives Note with "a=b"
            // and a bare "Note" gives an empty value; a column given twice makes ToDictionary
            // throw.
            var fields = args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
            // A field maps to the datasource column with the same name, matched with case, or else
            // to null, and the actor leaves null mappings out of the saved record.
            var actor = new MASystemActor
            {
                SubmissionData = new Submission { Data = fields.ToDictionary(f => f.Key, f => (object)f.Value) },
                ActiveExternalFieldMappingTable = fields.Keys.ToDictionary(k => k, k => datasource.Columns.ContainsKey(k)
                    ? new RemoteFieldInfo { DatasourceId = datasource.Id, ColumnId = datasource.Columns[k] } : null),
                FormIdentity = new FormIdentity { Form = new FormContainerBlock { Title = "Example form" } }
            };
            // For this provider name the actor also upserts the new record's tracking id, which
            // makes that record the current visitor that the autofill below reads.
            actor.Run(null);
            foreach (var record in provider.Records)
            {
                Console.WriteLine($"Stored record {record.TrackingId} in database {record.DatabaseId}, list {record.ListId?.ToString() ?? "none"}: "
                    + string.Join(", ", record.Attributes.Select(a => $"{a.Key}={a.Value}")));
            }

            // A fresh request context is needed because the plug-in can keep a missing-profile
            // result for the rest of a request.
            NewRequest();
            var mapped = actor.ActiveExternalFieldMappingTable.Values.Where(v => v != null).ToList();
            // Values come back in the order of the mapped columns.
            var values = new MASystemDatabases().GetSuggestedValues(datasource, mapped, null, null, null);
            Console.WriteLine($"Autofill of {string.Join(", ", mapped.Select(m => m.ColumnId))}: {string.Join(", ", values)}");
            return 0;
        }

        private static void NewRequest()
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
        }
    }
}
