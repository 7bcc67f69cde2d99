/*
 * Stand-in for the host's forms framework: the form, element, datasource and post-submission
 * actor types that the plug-in implements or receives, with only the members that it uses.
 */
using System.Collections.Generic;
using System.Web;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Internal.ExternalSystem;

namespace EPiServer.Forms.Core
{
    public class ElementBlockBase
    {
    }

    public interface IFormContainerBlock
    {
    }

    public class FormContainerBlock : IFormContainerBlock
    {
        public string Title { get; set; }
    }

    public class FormIdentity
    {
        public FormContainerBlock Form { get; set; }
    }
}

namespace EPiServer.Forms.Core.Internal.ExternalSystem
{
    public interface IExternalSystem
    {
        string Id { get; }
        IEnumerable<IDatasource> Datasources { get; }
    }

    public interface IDatasource
    {
        string Id { get; }
        string Name { get; }
        Dictionary<string, string> Columns { get; }
    }

    public class Datasource : IDatasource
    {
        public IExternalSystem OwnerSystem { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> Columns { get; set; }
    }

    public class RemoteFieldInfo
    {
        public string DatasourceId { get; set; }
        public string ColumnId { get; set; }
    }
}

namespace EPiServer.Forms.Core.Internal.Autofill
{
    public interface IAutofillProvider
    {
        IEnumerable<string> GetSuggestedValues(IDatasource selectedDatasource, IEnumerable<RemoteFieldInfo> remoteFieldInfos,
            ElementBlockBase content, IFormContainerBlock formContainerBlock, HttpContextBase context);
    }
}

namespace EPiServer.Forms.Core.PostSubmissionActor
{
    public class Submission
    {
        public IDictionary<string, object> Data { get; set; }
    }

    public abstract class PostSubmissionActorBase
    {
        public Submission SubmissionData { get; set; }
        public IDictionary<string, RemoteFieldInfo> ActiveExternalFieldMappingTable { get; set; }
        public FormIdentity FormIdentity { get; set; }

        public abstract bool IsSyncedWithSubmissionProcess { get; }
        public abstract bool PerformOnEveryStepSubmission { get; }
        public abstract bool AvailableInEditView { get; }

        public abstract object Run(object input);
    }
}

namespace EPiServer.Forms.Helpers.Internal
{
    public static class FormIdentityExtensions
    {
        public static FormContainerBlock GetFormBlock(this FormIdentity formIdentity)
        {
            // This stub returns the form object stored on the identity; the platform's extension
            // instead loads the form block from the content repository by the identity's id.
            return formIdentity.Form;
        }
    }
}
