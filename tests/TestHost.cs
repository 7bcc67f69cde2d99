/*
 * Builds a fresh host for each test: clears MemoryCache.Default, re-registers the plug-in's
 * services and a new in-memory provider, puts a single settings record in the store, and starts a
 * new HttpContext. Tests call Start first, NewRequest to drop per-request state, and SaveVisitor
 * to make a saved record the current visitor.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Web;
using Episerver.Marketing.Automation.Forms.Implementation;
using EPiServer.Data.Dynamic;
using EPiServer.MarketingAutomationIntegration.Core;
using EPiServer.MarketingAutomationIntegration.Domain;
using EPiServer.ServiceLocation;
using Stubs;

namespace Tests
{
    /// <summary>
    /// Does the host's part as the example does, on a cleared cache and settings store.
    /// </summary>
    internal static class TestHost
    {
        public const string SettingsStore = "Marketing_Automation_Global_Settings";

        public static InMemoryProvider Start(string providerName = "Marketo", bool autofill = true, bool seeded = true)
        {
            // The keys are collected before any removal. Cached database lists from earlier tests
            // would otherwise leak in.
            foreach (var key in MemoryCache.Default.Select(e => e.Key).ToList())
            {
                MemoryCache.Default.Remove(key);
            }
            ServiceLocator.Current.RegisterConfiguredServices(typeof(CacheHelper).Assembly);
            var provider = new InMemoryProvider(providerName);
            if (seeded)
            {
                provider.AddDatabase(231, "Leads", "Email", "FirstName");
                provider.AddDatabase(232, "Customers", "Company");
                // The parent name differs from Leads in case only. List 3's parent matches no
                // database.
                provider.AddList(2, "News", "LEADS");
                provider.AddList(3, "Other", "Nothing");
            }
            ServiceLocator.Current.Register(typeof(IProvider), provider);
            // CreateStore would return the old store and Save appends, so without the delete,
            // settings records from earlier tests would pile up.
            DynamicDataStoreFactory.Instance.DeleteStore(SettingsStore);
            DynamicDataStoreFactory.Instance.CreateStore(SettingsStore)
                .Save(new GlobalSettings { CacheDuration = 10, EnableFormAutoFill = autofill });
            NewRequest();
            return provider;
        }

        public static void NewRequest()
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
        }

        public static void SaveVisitor(this InMemoryProvider provider, Dictionary<string, string> attributes, int listId = 2)
        {
            // The record goes to database 231, and the same object type is used for the upsert, so
            // the record becomes the current visitor.
            provider.UpsertTrackingCookie(provider.SaveObject(attributes, "231", listId, "Form"), "231");
        }
    }
}
