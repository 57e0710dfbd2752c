// Part of the plain stand-in for Revit's API (Revit is the host program and is not rebuilt here).
// The running session: `new Application()` is the session's application (the latest one made is
// the current session, which ExternalEvent.Raise and UIApplication.DoDragDrop use).
// `app.NewProjectDocument(title)` makes a document and makes it the active one; `app.ActiveDocument`
// switches between the application's documents. `new UIApplication(app)` then reaches it through
// ActiveUIDocument.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal static Application Current;
        readonly List<Document> documents = new List<Document>();
        Document active;
        internal readonly Dictionary<DockablePaneId, DockablePane> panes = new Dictionary<DockablePaneId, DockablePane>();

        public Application()
        {
            Create = new Creation.Application();
            var browser = DockablePanes.BuiltInDockablePanes.ProjectBrowser;
            panes[browser] = new DockablePane("Project Browser", true);
            Current = this;
        }

        public string VersionNumber => "2024";
        public string VersionBuild => "24.0.0.0";
        public Creation.Application Create { get; }
        public string SharedParametersFilename { get; set; } = "";
        /// <summary>Null when no file is set, or it is missing or not a shared parameter file.</summary>
        public DefinitionFile OpenSharedParameterFile() => DefinitionFile.Open(SharedParametersFilename);

        public Document NewProjectDocument(string title)
        {
            var doc = new Document(this, title);
            documents.Add(doc);
            active = doc;
            return doc;
        }

        public Document ActiveDocument
        {
            get => active;
            set
            {
                if (value != null && !documents.Contains(value)) throw new ArgumentException("The document does not belong to this application.");
                active = value;
            }
        }
    }

    public class ControlledApplication
    {
        readonly Application application;
        internal ControlledApplication(Application application) { this.application = application; }
        public string VersionNumber => application.VersionNumber;
        public string VersionBuild => application.VersionBuild;
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        internal Application() { }
        public CategorySet NewCategorySet() => new CategorySet();
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}
