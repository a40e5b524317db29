// Stand-in for the host program's API (Autodesk.Revit.ApplicationServices, DB.Events,
// DB.Architecture and the MEP namespaces): not the real product.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>
        /// Each instance gets a new random add-in id unless one is passed, whereas Revit reports
        /// the id of the add-in whose code is running.
        /// </summary>
        internal Application(AddInId activeAddInId = null) { ActiveAddInId = activeAddInId ?? new AddInId(Guid.NewGuid()); }
        public AddInId ActiveAddInId { get; internal set; }
        /// <summary>
        /// A fixed value here, where Revit reports the version that is actually running.
        /// </summary>
        public string VersionNumber => "2019";
        /// <summary>
        /// A fixed string here, where Revit's Application.Language gives a LanguageType value for
        /// the session's language.
        /// </summary>
        public string Language => "Russian";
        /// <summary>
        /// A plain list here, where Revit's Application.Documents is a DocumentSet.
        /// </summary>
        public List<Document> Documents { get; } = new List<Document>();
        public Creation.Application Create { get; } = new Creation.Application();
        public string SharedParametersFilename { get; set; } = string.Empty;

        /// <summary>Null where SharedParametersFilename names no file; the stand-in reads no definitions from it.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            System.IO.File.Exists(SharedParametersFilename) ? new DefinitionFile { Filename = SharedParametersFilename } : null;

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        internal void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());
        internal void RaiseDocumentOpened(Document document)
        {
            if (!Documents.Contains(document)) Documents.Add(document);
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
        }
        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
    }

    public class ControlledApplication
    {
        private readonly Application _application;
        internal ControlledApplication(Application application) { _application = application; }
        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized { add => _application.ApplicationInitialized += value; remove => _application.ApplicationInitialized -= value; }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => _application.DocumentOpened += value; remove => _application.DocumentOpened -= value; }
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add => _application.DocumentChanged += value; remove => _application.DocumentChanged -= value; }
        public AddInId ActiveAddInId => _application.ActiveAddInId;
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }
    public class ApplicationInitializedEventArgs : RevitAPIEventArgs { }
    public class DocumentOpenedEventArgs : RevitAPIEventArgs
    {
        public DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly ICollection<ElementId> _added, _modified, _deleted;
        public DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, string transactionName)
        { Document = document; _added = added; _modified = modified; _deleted = deleted; TransactionName = transactionName; }
        public Document Document { get; }
        public string TransactionName { get; }
        public Document GetDocument() => Document;
        public ICollection<ElementId> GetAddedElementIds() => _added;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
        public ICollection<string> GetTransactionNames() => new List<string> { TransactionName };
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { public Room(Document d) : base(d) { } public string Number { get; set; } = string.Empty; }
}

namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element { public SpatialElement(Document d) : base(d) { } }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve { public Duct(Document d) : base(d) { } }
    /// <summary>DuctNetwork: the ducts, fittings and accessories that connect the system's elements.</summary>
    public class MechanicalSystem : MEPSystem { public MechanicalSystem(Document d) : base(d) { } public ElementSet DuctNetwork { get; } = new ElementSet(); }
}
namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve { public Pipe(Document d) : base(d) { } }
    /// <summary>PipingNetwork: the pipes, fittings and accessories that connect the system's elements.</summary>
    public class PipingSystem : MEPSystem { public PipingSystem(Document d) : base(d) { } public ElementSet PipingNetwork { get; } = new ElementSet(); }
}
namespace Autodesk.Revit.DB.Electrical
{
    public class CableTray : MEPCurve { public CableTray(Document d) : base(d) { } }
    public class ElectricalSystem : MEPSystem { public ElectricalSystem(Document d) : base(d) { } }
}
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>Reinforcement elements name the element that hosts them.</summary>
    public abstract class HostedReinforcement : Element
    {
        protected HostedReinforcement(Document d) : base(d) { }
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetHostId() => HostId;
    }
    public class Rebar : HostedReinforcement { public Rebar(Document d) : base(d) { } }
    public class RebarInSystem : HostedReinforcement { public RebarInSystem(Document d) : base(d) { } }
    public class RebarContainer : HostedReinforcement { public RebarContainer(Document d) : base(d) { } }
    public class AreaReinforcement : HostedReinforcement { public AreaReinforcement(Document d) : base(d) { } }
    public class PathReinforcement : HostedReinforcement { public PathReinforcement(Document d) : base(d) { } }
    public class FabricArea : HostedReinforcement { public FabricArea(Document d) : base(d) { } }
    public class FabricSheet : HostedReinforcement { public FabricSheet(Document d) : base(d) { } }
}
namespace Autodesk.Revit.DB
{
    public class MEPCurve : Element { public MEPCurve(Document d) : base(d) { } }
    /// <summary>Elements: the equipment, terminals and fixtures that the system serves.</summary>
    public abstract class MEPSystem : Element { protected MEPSystem(Document d) : base(d) { } public ElementSet Elements { get; } = new ElementSet(); }
}
