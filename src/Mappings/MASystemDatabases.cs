/*
 * Exposes a marketing automation provider to the forms framework as an external system. It lists
 * the provider's databases, and for some providers their contact lists, as mappable datasources
 * with their columns, and it supplies autofill values from the current visitor's profile. Remote
 * lookups go through ICacheHelper for a duration taken from the global settings, and each derived
 * list is cached with a dependency on the raw lookup it was built from. Per-request state lives in
 * HttpContext.Items so that several form elements on one page share a single remote call. That
 * state covers the global settings, the fetched profile, a flag saying whether to query again, and
 * the computed autofill values.
 */
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Internal.Autofill;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using EPiServer.Logging;
using EPiServer.MarketingAutomationIntegration.Core;
using EPiServer.MarketingAutomationIntegration.Domain;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Episerver.Marketing.Automation.Forms.Implementation.Interfaces;

namespace Episerver.Marketing.Automation.Forms.Implementation.Mappings
{
    public class MASystemDatabases : IExternalSystem, IAutofillProvider
    {
        /// <summary>
        /// The field is static, so the internal constructor's logger replaces it for every instance
        /// in the process.
        /// </summary>
        private static ILogger _logger = LogManager.GetLogger(typeof(MASystemDatabases));
        private readonly IProvider _provider;
        private ICacheHelper _cache;
        private IDynamicDataStoreHelper _dds;

        /// <summary>
        /// Here {0} is the cleaned provider name and {1} the datasource id. The item holds "true"
        /// or "false" and tells later calls in the same request whether the provider is worth
        /// querying again.
        /// </summary>
        private string _reqVarQueryConnector = "forms_MAI_Integration_CurrentProfile_QueryConnector_{0}_{1}";
        private string _reqVarGlobalSettings = "forms_MAI_GlobalSettings";
        /// <summary>
        /// Here {0} is the first mapped column id. The item holds the autofill values already
        /// computed for that column during this request.
        /// </summary>
        private string _reqVarAutoFillValuesPrefix = "forms_MAI_AutoFillValues_{0}";

        #region Constructors

        /// <summary>
        /// Resolves the provider, cache and data store helper from the service locator.
        /// </summary>
        public MASystemDatabases()
        {
            _provider = EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<IProvider>();
            _cache = EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<ICacheHelper>();
            _dds = EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<IDynamicDataStoreHelper>();
        }

        /// <summary>
        /// Takes the dependencies directly instead of resolving them from the service locator.
        /// </summary>
        internal MASystemDatabases(ILogger log, IProvider provider, ICacheHelper cache,
            IDynamicDataStoreHelper dds)
        {
            _logger = log;
            this._provider = provider;
            _cache = cache;
            _dds = dds;
        }
        #endregion

        /// <summary>
        /// Gets the clean provider name. This will be used in Id in EXS manager, cache key and request var. 
        /// </summary>
        /// <value>
        /// The name of the clean provider.
        /// </value>
        private string CleanProviderName => Regex.Replace(_provider.Name, "[ ]+", Helper.ContactListIdSeparator);

        /// <summary>
        /// Runs of spaces in the provider name become one "_", so a provider named "Demo  Provider"
        /// gets the id "MAI_Connector_Database_Demo_Provider".
        /// </summary>
        public virtual string Id => $"{Helper.MAIDatabasePrefix}{CleanProviderName}";

        /// <summary>
        /// Builds one datasource per database, followed by the matching contact lists when the
        /// provider supports them. The whole list is cached, so later reads skip every remote call
        /// until the entry expires or the cached database list is replaced.
        /// </summary>
        public virtual IEnumerable<IDatasource> Datasources
        {
            get
            {
                IEnumerable<IDatasource> datasources = Enumerable.Empty<IDatasource>();

                var cacheKeyForDatsources = $"forms_MAI_Mapping_Datasources_{CleanProviderName}";
                List<IDatasource> mappinglist = _cache.Get<List<IDatasource>>(cacheKeyForDatsources);
                if (mappinglist == null)
                {
                    mappinglist = new List<IDatasource>();

                    double cacheDuration = GetCacheDuration();

                    //DATABASES/LISTS
                    var cacheKeyDatabaselist = String.Format("forms_MAI_Integration_Databases_{0}", CleanProviderName);
                    IEnumerable<IDataList> databases = _cache.Get<IEnumerable<IDataList>>(cacheKeyDatabaselist);
                    if (databases == null)
                    {
                        // Only a non-empty result is cached, so an empty database list is fetched
                        // again on the next read.
                        databases = _provider.Services.ListService.GetDatabases();

                        if (databases != null && databases.Any())
                        {
                            _cache.Insert(cacheKeyDatabaselist, databases, cacheDuration, null);
                        }
                    }
                    
                    // With no databases an empty sequence is returned and nothing is cached.
                    if (databases == null || databases.Count() == 0)
                    {
                        return datasources;
                    }

                    bool includeContactlists = IncludeContactlists();

                    try
                    {
                        foreach (var d in databases)
                        {
                            // The columns are fetched once per database through the column cache
                            // and shared with that database's contact lists.
                            var cols = GetDatasourceColumns(d.Id.ToString());
                            mappinglist.Add(new Datasource
                            {
                                OwnerSystem = this,
                                Id = d.Id.ToString(),
                                Name = d.Name,
                                Columns = cols
                            });

                            //CONTACTLISTS
                            if (includeContactlists)
                            {
                                // The contact lists are fetched once per provider and then served
                                // from the cache on each pass of the database loop.
                                var cacheKeyLists = String.Format("forms_MAI_Integration_ContactLists_{0}", CleanProviderName);
                                IEnumerable<IDataList> lists = _cache.Get<IEnumerable<IDataList>>(cacheKeyLists);
                                if (lists == null)
                                {
                                    lists = _provider.Services.ListService.GetLists();
                                    if (lists != null && lists.Any())
                                    {
                                        _cache.Insert(cacheKeyLists, lists, cacheDuration, null);
                                    }
                                }
                                foreach (var l in lists ?? Enumerable.Empty<IDataList>())
                                {
                                    // A list belongs to a database when its parent name matches
                                    // the database name, ignoring case. For example, list 2 under
                                    // database 231 named "Leads" with list name "News" gets the id
                                    // "2_231" and the name "Leads - News".
                                    if (l.ParentName.ToLower() == d.Name.ToLower())
                                    {
                                        //Output: ListId_DatabaseId (2_231)
                                        mappinglist.Add(new Datasource
                                        {
                                            OwnerSystem = this,
                                            Id = $"{l.Id.ToString()}{Helper.ContactListIdSeparator}{d.Id.ToString()}" ,
                                            Name = $"{d.Name} {Helper.ContactListNameSeparator} {l.Name}",
                                            Columns = cols
                                        });
                                    }
                                }
                            }
                        }
                        // The list is cached only when every database was processed, with a
                        // dependency on the raw database list so that replacing that list evicts
                        // this one.
                        _cache.Insert(cacheKeyForDatsources, mappinglist, cacheDuration, new string[] { cacheKeyDatabaselist });
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including a column lookup that throws, is logged and yields
                        // an empty sequence with nothing cached, so the next read retries.
                        _logger.Error(ex.Message);
                        return datasources;
                    }
                }
                return mappinglist;
            }
        }

        /// <summary>
        /// Gets the autofill suggested values. This will be used by EPiServer Forms Autofill feature.
        /// </summary>
        public virtual IEnumerable<string> GetSuggestedValues(IDatasource selectedDatasource, IEnumerable<RemoteFieldInfo> remoteFieldInfos, ElementBlockBase content, IFormContainerBlock formContainerBlock, HttpContextBase context)
        {
            List<string> valueToReturn = new List<string>();


            HttpContext httpContext = HttpContext.Current;
            // Autofill runs unless a settings record exists that turns it off; with no stored
            // settings it is enabled.
            var globalSettings = GetGlobalSettings();
            //Check if autofill is enabled
            if (globalSettings?.EnableFormAutoFill ?? true)
            {
                //If currently unsynced with CMS fields, skip any autofil calls on the Forms page
                string mappingColumn = (remoteFieldInfos != null && remoteFieldInfos.Count() > 0) ? remoteFieldInfos.ToList()[0].ColumnId : string.Empty;
                // An empty column id means the element is not mapped to a remote column, so no
                // lookup happens. Only the first mapped column keys the request cache.
                if (!string.IsNullOrWhiteSpace(mappingColumn))
                {
                    var reqVarAutoFillValues = string.Format(_reqVarAutoFillValuesPrefix, mappingColumn);

                    valueToReturn = httpContext.Items[reqVarAutoFillValues] as List<string>;

                    //Check Request context cache to see if data has been pulled already on this page load.
                    if (valueToReturn == null)
                    {
                        // Hidden element proxies are never autofilled from the profile.
                        string contentType = content?.GetType().Name ?? "";
                        string reqVarQC = String.Empty;
                        if (selectedDatasource != null && remoteFieldInfos != null && remoteFieldInfos.Count() > 0
                             && contentType != "PredefinedHiddenElementBlockProxy" && contentType != "VisitorDataHiddenElementBlockProxy")
                        {
                            try
                            {
                                // Rip out listeId
                                var dataSource = selectedDatasource.Id.Contains(Helper.ContactListIdSeparator) ? selectedDatasource.Id.Split(Convert.ToChar(Helper.ContactListIdSeparator))[0] : selectedDatasource.Id;

                                // The datasource part is the text before the first "_": "2_231"
                                // gives "2", and "231" stays "231". The profile is then cached per
                                // provider and per this id.
                                var reqVarValue = string.Format("forms_MAI_Integration_CurrentProfile_{0}_{1}", CleanProviderName, dataSource);

                                //Query connector request var
                                reqVarQC = String.Format(_reqVarQueryConnector, CleanProviderName, dataSource);
                                // A query is allowed when the flag is unset or holds "true". Once
                                // any call sets it to "false", later elements in the same request
                                // skip the remote lookup.
                                var queryConnector = httpContext.Items[reqVarQC] == null || (httpContext.Items[reqVarQC] != null &&
                                    Convert.ToBoolean(httpContext.Items[reqVarQC]) == true);

                                //Get Profile
                                var profile = httpContext.Items[reqVarValue] as Profile;

                                //Don't exist, and makes sense to call connector, let's query data.
                                if (profile == null && queryConnector)
                                {
                                    int listId;
                                    // A numeric id loads the profile from that list or database;
                                    // any other id falls back to the current visitor's profile.
                                    if (int.TryParse(dataSource, out listId))
                                    {
                                        //List (Contact list or Env Database id)
                                        profile = _provider.Services.ProfileService.GetCurrentProfileFromSource(listId);
                                    }
                                    else
                                    {
                                        //Current visitor profile.
                                        profile = _provider.Services.ProfileService.GetCurrentProfile();
                                    }

                                    if (profile != null)
                                    {
                                        // The profile and a "true" flag are stored only when a
                                        // profile was found.
                                        httpContext.Items[reqVarValue] = profile;
                                        httpContext.Items[reqVarQC] = "true";
                                    }
                                }

                                if (profile != null && profile.Columns != null && profile.Columns.Count() > 0)
                                {
                                    valueToReturn = new List<string>();
                                    string colValue = string.Empty;
                                    // This copy ignores case, so a mapped column "Email" matches a
                                    // profile key "email".
                                    Dictionary<string, Object> columns = new Dictionary<string, object>(profile.Columns, StringComparer.OrdinalIgnoreCase);
                                    foreach (var r in remoteFieldInfos)
                                    {
                                        if (columns.ContainsKey(r.ColumnId))
                                        {
                                            // A value that is not a string becomes null, and it is
                                            // skipped along with empty strings. The results keep
                                            // the order of remoteFieldInfos.
                                            colValue = columns[r.ColumnId] as string;
                                            if (!string.IsNullOrEmpty(colValue))
                                            {
                                                valueToReturn.Add(colValue);
                                            }
                                        }
                                    }
                                    // The values are cached even when the list is empty, so other
                                    // elements on the same first column do not recompute them.
                                    httpContext.Items[reqVarAutoFillValues] = valueToReturn;
                                }
                                else
                                {
                                    // A missing profile, or one with no columns, turns off further
                                    // queries for this datasource for the rest of the request.
                                    httpContext.Items[reqVarQC] = "false";
                                }
                            }
                            catch(Exception)
                            {
                                // Any failure is swallowed and also stops further queries; the
                                // method then returns no values.
                                httpContext.Items[reqVarQC] = "false";
                            }
                        }
                    }
                }
            }
            // A null from the request cache or from a skipped path becomes an empty sequence.
            return valueToReturn ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Gets the datasource columns.
        /// </summary>
        /// <param name="datasourceId">The datasource id.</param>
        /// <returns>Name/value pair of columns names/columns IDs.</returns>
        public virtual Dictionary<string, string> GetDatasourceColumns(string datasourceId)
        {
            double cacheDuration = GetCacheDuration();

            // Two cache layers are used: the raw field names, and the name-to-name dictionary
            // derived from them, which is cached with a dependency on the raw entry.
            var cacheKeyFormsMappingColumns = $"forms_MAI_Mapping_Columns_{CleanProviderName}_{datasourceId}";
            Dictionary<string, string> mappingColumns = _cache.Get<Dictionary<string,string>>(cacheKeyFormsMappingColumns);
            if(mappingColumns == null)
            {
                mappingColumns = new Dictionary<string, string>();
                try
                {
                    var cacheKeyDataColumns = $"forms_MAI_Integration_DataColumns_{CleanProviderName}_{datasourceId}";
                    IEnumerable<string> fields = _cache.Get<IEnumerable<string>>(cacheKeyDataColumns);
                    if (fields == null)
                    {
                        // The datasourceId must be an integer string; Datasources passes only
                        // database ids here. A parse or provider failure is logged and rethrown to
                        // the caller.
                        fields = _provider.Services.ListService.GetListColumns(Int32.Parse(datasourceId));

                        if (fields != null && fields.Any())
                        {
                            _cache.Insert(cacheKeyDataColumns, fields, cacheDuration, null);
                        }
                    }
                    if (fields != null && fields.Count() > 0)
                    {
                        foreach (string column in fields)
                        {
                            // Duplicate column names are kept once, and each column maps to
                            // itself.
                            if (!mappingColumns.ContainsKey(column))
                            {
                                mappingColumns.Add(column, column);
                            }
                        }
                    }
                    // The dictionary is cached even when empty, whereas an empty raw field list is
                    // not.
                    _cache.Insert(cacheKeyFormsMappingColumns, mappingColumns, cacheDuration, new string[] { cacheKeyDataColumns });
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                    throw;
                }
            }

            return mappingColumns;
        }

        /// <summary>
        /// Currently does the contact lists support personalized sending? Need to filter unsupported contact lists.
        /// </summary>
        /// <returns>true or false</returns>
        private bool IncludeContactlists()
        {
            // The match is made against the cleaned name, so any spaces in the provider name would
            // have to appear as "_" here.
            return CleanProviderName.ToLower() == "silverpop" || CleanProviderName.ToLower() == "marketo" || CleanProviderName.ToLower() == "exacttarget";
        }

        /// <summary>
        /// Get current value of tracking cookie
        /// </summary>
        /// <param name="trackingCookieName"></param>
        /// <returns></returns>
        private string GetTrackingCookie(string trackingCookieName)
        {
            // Returns null both outside a request and when the cookie is missing or empty.
            if (HttpContext.Current == null)
            {
                return null;
            }
            var cookie = HttpContext.Current.Request.Cookies[trackingCookieName];
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
            {
                return cookie.Value;
            }

            return null;
        }


        /// <summary>
        /// The settings are loaded once per request and then served from HttpContext.Items.
        /// </summary>
        private GlobalSettings GetGlobalSettings()
        {
            HttpContext httpContext = System.Web.HttpContext.Current;

            GlobalSettings global = httpContext.Items[_reqVarGlobalSettings] as GlobalSettings;

            if (global == null)
            {
                // This takes the record with the earliest LastUpdated. When the store is empty,
                // null is stored and the next call queries again.
                global = _dds.GetStore<GlobalSettings>("Marketing_Automation_Global_Settings").OrderBy(x => x.LastUpdated).FirstOrDefault();
                httpContext.Items[_reqVarGlobalSettings] = global;
            }
            return global;
        }

        private double GetCacheDuration()
        {
            var settings = GetGlobalSettings();
            // The duration is in minutes and falls back to 10 when no settings record is found.
            return settings?.CacheDuration ?? 10;
        }
    }
}
