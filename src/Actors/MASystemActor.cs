/*
 * Runs after a form is submitted and sends the mapped field values to the current marketing
 * automation provider. Run gathers the submitted non-system fields and walks the active mapping
 * table. From it, Run turns each mapped field into a provider column value and works out the
 * target object type and list id from the datasource id. It then calls PushDataToConnector once
 * with all values. That call saves the object through the provider and, except for one provider,
 * stores the returned tracking id in a cookie.
 */
using EPiServer.Forms.Core.PostSubmissionActor;
using EPiServer.Logging.Compatibility;
using EPiServer.MarketingAutomationIntegration.Core;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Forms.Helpers.Internal;
using Episerver.Marketing.Automation.Forms.Implementation.Mappings;

namespace Episerver.Marketing.Automation.Forms.Implementation.Actors
{
    public class MASystemActor : PostSubmissionActorBase
    {
        #region parameters

        /// <summary>
        /// Overwritten during Run; when fields map to different datasources, the last one processed
        /// decides the target.
        /// </summary>
        private string _objectType = string.Empty;

        #endregion

        ILog _log;
        /// <summary>
        /// The logger is created on first use unless one was passed to the internal constructor.
        /// </summary>
        private ILog Log { get { return _log ?? (_log = LogManager.GetLogger(typeof(MASystemActor))); } }

        private readonly IProvider currentProvider;

        /// <summary>
        /// Gets the object type. This will be saved to display name Mapping table.
        /// </summary>
        /// <value>
        /// The type of the object like contact, lead, opportunity.
        /// </value>
        public string ObjectType { get { return _objectType; } set { _objectType = value; } }

        /// <summary>
        /// Gets or sets the form title.
        /// </summary>
        /// <value>
        /// The form title.
        /// </value>
        internal string FormTitle { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is synced with submission process. This is used to serialized xml post submission container block.
        /// </summary>
        public override bool IsSyncedWithSubmissionProcess
        {
            get
            {
                return true;
            }
        }

        public override bool PerformOnEveryStepSubmission
        {
            get
            {
                // Runs once on the final submission rather than after each step.
                return false;
            }
        }

        public override bool AvailableInEditView
        {
            get
            {
                return false;
            }
        }

        #region constructors
        public MASystemActor()
        {
            currentProvider = ServiceLocator.Current.GetInstance<IProvider>();
        }

        /// <summary>
        /// Takes the logger and provider directly instead of resolving the provider from the
        /// service locator.
        /// </summary>
        internal MASystemActor(ILog log, IProvider provider)
        {
            _log = log;
            currentProvider = provider;
        }
        #endregion

        public override object Run(object input)
        {
            // Run always returns an empty string; its effect lies in the data pushed to the
            // provider.
            string ret = string.Empty;

            if (SubmissionData == null)
            {
                Log.Debug("No form parameters, do nothing");
            }
            else
            {
                // This value stays empty and is passed through unchanged to PushDataToConnector.
                string cookieValue = string.Empty;

                //Grabbing form fields that have data
                //Excluding SystemColumns that are not defined.
                Dictionary<string, string> formFieldsAndValues = new Dictionary<string, string> { };
                foreach (var valuePair in SubmissionData.Data)
                {
                    // Keys starting with "systemcolumn" in any case are skipped, and so are fields
                    // whose value is null.
                    if (!valuePair.Key.ToLower().StartsWith("systemcolumn"))
                    {
                        if (valuePair.Value != null)
                        {
                            formFieldsAndValues.Add(valuePair.Key, valuePair.Value.ToString());
                        }
                    }
                }

                // Without an active mapping table nothing is sent to the provider.
                if (ActiveExternalFieldMappingTable != null)
                {
                    //Get the form title in case we'll need it for any reporting param.
                    var title = string.IsNullOrWhiteSpace(FormTitle) ?
                        FormIdentity.GetFormBlock().Title : FormTitle;

                    //EXS Mapping column and values.
                    //ColumnId = Field Name in connector data storage (MA destination)
                    //Value = EpiServer Form value
                    Dictionary<string, string> profileAttributes = new Dictionary<string, string>();
                    // The default of 1 is used unless a contact-list datasource supplies a list
                    // id.
                    int listId = 1;
                    string formFieldValue = string.Empty;

                    //We loop into the active EXS Mapping table columns by excluding Empty mappings.
                    foreach (var field in ActiveExternalFieldMappingTable.Where(a => a.Value != null))
                    {
                        // Now let's go through these found fields and map their value to the corresponding M.Analytics ListId value
                        formFieldValue = formFieldsAndValues.Where(td => td.Key == field.Key).FirstOrDefault().Value;
                        string datasourceId = field.Value.DatasourceId;
                        string columnId = field.Value.ColumnId;
                        // A mapped field that was not submitted gets a null value, because the
                        // lookup falls back to a default pair.
                        profileAttributes.Add(columnId, formFieldValue);

                        // For "2_231" the object type becomes "231" and the list id 2. A plain
                        // "231" sets only the object type and leaves the list id unchanged.
                        if (datasourceId.Contains(Helper.ContactListIdSeparator))
                        {
                            //Contact lists with Env DB provider. 
                            //Output: ListId_DatabaseId (2_231)
                            var mapping = SplitBySeparator(datasourceId, Helper.ContactListIdSeparator);
                            _objectType = mapping[1];
                            listId = !string.IsNullOrWhiteSpace(mapping[0]) ? Int32.Parse(mapping[0]) : 1;
                        }
                        else
                        {
                            //EnvDb without contact lists.
                            //Output: DatabaseId (231)
                            _objectType = datasourceId;
                        }
                    }


                    //All set. Let try to push the data.
                    PushDataToConnector(profileAttributes, _objectType, title, cookieValue, listId);
                }
            }

            return ret;
        }

       
        /// <summary>
        /// Push result data to Connector Provider's platform.
        /// </summary>
        /// <param name="profileAttributes">Collection of attribute column Ids and data.</param>
        /// <param name="objectType">Object type can be Environment DB or Contactlist type.</param>
        /// <param name="formName">Name of the form to log on provider side.</param>
        /// <param name="cookieValue">Current visitor unique tracking ID.</param>
        /// <param name="listId">Visitor profiles can be merged in various lists.</param>
        public virtual void PushDataToConnector(Dictionary<string, string> profileAttributes, string objectType, 
            string formName, string cookieValue = "", int listId = 1)
        {
            //Should never be empty if user did properly configured the connector.
            if (!string.IsNullOrEmpty(objectType))
            {
                // The provider call runs only when an object type was resolved, and the tracking
                // id it returns may be null.
                var trackingId = currentProvider.SaveObject(profileAttributes, objectType, listId, formName);
                // The tracking cookie is updated only for a non-blank id and never for the
                // provider named "silverpop", compared without regard to case.
                if (trackingId != null && !string.IsNullOrWhiteSpace(trackingId.ToString()) && currentProvider.Name.ToLower() != "silverpop")
                {
                    currentProvider.UpsertTrackingCookie(trackingId.ToString(), objectType);
                }
            }
        }

        private string[] SplitBySeparator(string source, string separator = ",")
        {
            // A blank source gives null rather than an empty array.
            if (string.IsNullOrWhiteSpace(source)) { return null; }
            // Empty segments are dropped, so "2__231" still splits into "2" and "231".
            return source.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
