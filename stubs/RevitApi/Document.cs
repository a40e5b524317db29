// Stand-in for the host program's API (Autodesk.Revit.DB document, transactions, collectors,
// updaters): not the real product. Elements live in memory; committing a transaction hands the
// added, modified and deleted ids to the registered updaters whose triggers match.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public class Document : IDisposable
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private int _nextId = 100000;
        internal readonly HashSet<ElementId> Added = new HashSet<ElementId>();
        internal readonly HashSet<ElementId> Modified = new HashSet<ElementId>();
        internal readonly Dictionary<ElementId, Element> Deleted = new Dictionary<ElementId, Element>();
        internal Transaction ActiveTransaction;

        internal Document(Application application, string pathName, string title = null)
        {
            Application = application;
            PathName = pathName ?? string.Empty;
            Title = title ?? System.IO.Path.GetFileNameWithoutExtension(PathName);
            UniqueIdPrefix = Guid.NewGuid().ToString();
            ParameterBindings = new BindingMap(this);
            ProjectInformation = new ProjectInfo(this);
            AddElement(ProjectInformation);
        }

        public Application Application { get; }
        public string PathName { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// These three flags are fixed at false in this stub, while Revit reports whether the
        /// document really is a family, read-only or workshared.
        /// </summary>
        public bool IsFamilyDocument => false;
        public bool IsModifiable => ActiveTransaction != null;
        public bool IsReadOnly => false;
        public bool IsWorkshared => false;
        public Settings Settings { get; } = new Settings();
        public BindingMap ParameterBindings { get; private set; }
        public ProjectInfo ProjectInformation { get; }
        internal string UniqueIdPrefix { get; }
        internal Units Units { get; set; } = new Units();
        public Units GetUnits() => Units;
        internal IEnumerable<Element> Elements => _elements.Values;
        public View ActiveView { get; internal set; }
        public IEnumerable<Phase> Phases => _elements.Values.OfType<Phase>();
        public bool IsPainted(ElementId elementId, Face face) => face.PaintMaterialId != ElementId.InvalidElementId;
        public ElementId GetPaintedMaterial(ElementId elementId, Face face) => face.PaintMaterialId;

        /// <summary>Puts an element into the model (what the host does when a user draws or loads one).</summary>
        internal T AddElement<T>(T element, int id = 0) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(id > 0 ? id : _nextId++);
            _elements[element.Id] = element;
            if (ActiveTransaction != null) Added.Add(element.Id);
            return element;
        }

        internal bool Contains(ElementId id) => id != null && _elements.ContainsKey(id);
        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => GetElement(reference?.ElementId);

        public ICollection<ElementId> Delete(ElementId id)
        {
            RequireTransaction();
            if (!_elements.TryGetValue(id, out var element))
                throw new ArgumentException("The element does not exist in the document.");
            _elements.Remove(id);
            Deleted[id] = element;
            Added.Remove(id);
            Modified.Remove(id);
            // Only the given id comes back here, while Revit's Delete also returns the ids of
            // dependent elements it deletes along with it.
            return new List<ElementId> { id };
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.SelectMany(Delete).ToList();

        internal void RequireTransaction()
        {
            if (ActiveTransaction == null)
                throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        internal void MarkModified(ElementId id)
        {
            if (!Added.Contains(id)) Modified.Add(id);
        }

        /// <summary>
        /// The saveModified argument is ignored and nothing is written to disk, whereas Revit can
        /// save the document as it closes it.
        /// </summary>
        public bool Close(bool saveModified = false) { Application?.Documents.Remove(this); return true; }
        /// <summary>
        /// Empty in this stub, while Revit writes the document to its file.
        /// </summary>
        public void Save() { }
        public void Dispose() { }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        private readonly Document _document;

        public Transaction(Document document) : this(document, null) { }
        public Transaction(Document document, string name) { _document = document; Name = name; }
        public string Name { get; private set; }
        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;
        public bool HasStarted() => Status == TransactionStatus.Started;
        public bool HasEnded() => Status == TransactionStatus.Committed || Status == TransactionStatus.RolledBack;

        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public TransactionStatus Start()
        {
            if (_document.ActiveTransaction != null)
                throw new Exceptions.InvalidOperationException("A transaction is already open in the document.");
            if (string.IsNullOrEmpty(Name))
                throw new Exceptions.ArgumentException("A transaction needs a name.");
            _document.ActiveTransaction = this;
            _document.Added.Clear(); _document.Modified.Clear(); _document.Deleted.Clear();
            return Status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (Status != TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            UpdaterRegistry.RunUpdaters(_document);
            _document.ActiveTransaction = null;
            var args = new DocumentChangedEventArgs(_document, _document.Added.ToList(), _document.Modified.ToList(), _document.Deleted.Keys.ToList(), Name);
            Status = TransactionStatus.Committed;
            _document.Application?.RaiseDocumentChanged(args);
            return Status;
        }

        public TransactionStatus RollBack()
        {
            if (Status != TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            // The stand-in keeps no undo history: deleted elements come back, other edits stay.
            foreach (var pair in _document.Deleted) _document.AddElement(pair.Value, pair.Key.IntegerValue);
            _document.ActiveTransaction = null;
            return Status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => Status;
        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    /// <summary>
    /// Every method here returns a fixed status and checks nothing, so no open transaction is
    /// required and RollBack undoes nothing, unlike Revit, where a sub-transaction needs an open
    /// transaction and rolling it back reverts its changes.
    /// </summary>
    public class SubTransaction : IDisposable
    {
        public SubTransaction(Document document) { }
        public TransactionStatus Start() => TransactionStatus.Started;
        public TransactionStatus Commit() => TransactionStatus.Committed;
        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
        public void Dispose() { }
    }

    /// <summary>
    /// Each method here only returns a fixed status, so nothing is grouped, merged or undone,
    /// unlike Revit, where a group gathers its transactions and RollBack reverts them.
    /// </summary>
    public class TransactionGroup : IDisposable
    {
        public TransactionGroup(Document document) { }
        public TransactionGroup(Document document, string name) { }
        public TransactionStatus Start() => TransactionStatus.Started;
        public TransactionStatus Start(string name) => TransactionStatus.Started;
        public TransactionStatus Assimilate() => TransactionStatus.Committed;
        public TransactionStatus Commit() => TransactionStatus.Committed;
        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
        public void Dispose() { }
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
        public bool PassesFilter(Document document, ElementId id) => PassesFilter(document.GetElement(id));
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        public override bool PassesFilter(Element element) => element != null && _type.IsInstanceOfType(element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly int _category;
        public ElementCategoryFilter(BuiltInCategory category) { _category = (int)category; }
        public ElementCategoryFilter(ElementId category) { _category = category.IntegerValue; }
        public override bool PassesFilter(Element element) => element?.Category?.Id.IntegerValue == _category;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<int> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = new HashSet<int>(categories.Select(c => (int)c)); }
        public ElementMulticategoryFilter(ICollection<ElementId> categories) { _categories = new HashSet<int>(categories.Select(c => c.IntegerValue)); }
        public override bool PassesFilter(Element element) => element?.Category != null && _categories.Contains(element.Category.Id.IntegerValue);
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool _inverted;
        public ElementIsElementTypeFilter(bool inverted = false) { _inverted = inverted; }
        public override bool PassesFilter(Element element) => (element is ElementType) != _inverted;
    }


    public class LogicalOrFilter : ElementFilter
    {
        private readonly IList<ElementFilter> _filters;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { _filters = new[] { a, b }; }
        public LogicalOrFilter(IList<ElementFilter> filters) { _filters = filters; }
        public override bool PassesFilter(Element element) => _filters.Any(f => f.PassesFilter(element));
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly IList<ElementFilter> _filters;
        public LogicalAndFilter(ElementFilter a, ElementFilter b) { _filters = new[] { a, b }; }
        public LogicalAndFilter(IList<ElementFilter> filters) { _filters = filters; }
        public override bool PassesFilter(Element element) => _filters.All(f => f.PassesFilter(element));
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private IEnumerable<Element> _elements;

        /// <summary>
        /// Iterating here without any filter yields every element, while Revit throws if a
        /// collector is used before a filter is applied.
        /// </summary>
        public FilteredElementCollector(Document document)
        {
            _document = document;
            _elements = document.Elements.ToList();
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> ids)
        {
            if (ids == null || ids.Count == 0)
                throw new Exceptions.ArgumentException("The input element id set is empty.");
            _document = document;
            _elements = ids.Select(document.GetElement).Where(e => e != null).ToList();
        }

        /// <summary>
        /// The view id is ignored, and every non-type element is kept, unlike Revit, which limits
        /// the collector to elements visible in that view.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            _elements = _elements.Where(e => !(e is ElementType));
        }

        public FilteredElementCollector WherePasses(ElementFilter filter) { _elements = _elements.Where(filter.PassesFilter); return this; }
        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector OfCategoryId(ElementId category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));
        public FilteredElementCollector WhereElementIsElementType() => WherePasses(new ElementIsElementTypeFilter());
        public FilteredElementCollector WhereElementIsViewIndependent() { _elements = _elements.Where(e => !e.ViewSpecific); return this; }
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) { var set = new HashSet<ElementId>(ids); _elements = _elements.Where(e => !set.Contains(e.Id)); return this; }
        public IList<Element> ToElements() => _elements.ToList();
        public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
        public Element FirstElement() => _elements.FirstOrDefault();
        public ElementId FirstElementId() => FirstElement()?.Id;
        public int GetElementCount() => _elements.Count();
        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum ChangePriority { Annotations, DetailComponents, FloorsRoofsStructuralWalls, GridsLevelsReferencePlanes, InteriorWalls, Links, MassingAndSite, MEPAccessoriesFittingsSegmentsWires, MEPCalculations, MEPFixtures, MEPSystems, Rebar, RoomsSpacesZones, Structure, Views }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        string GetAdditionalInformation();
        ChangePriority GetChangePriority();
        UpdaterId GetUpdaterId();
        string GetUpdaterName();
    }

    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid guid) { AddInId = addInId; Guid = guid; }
        public AddInId AddInId { get; }
        public Guid Guid { get; }
        public Guid GetGUID() => Guid;
        public override bool Equals(object obj) => obj is UpdaterId u && u.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public class UpdaterData
    {
        private readonly Document _document;
        private readonly ICollection<ElementId> _added, _modified, _deleted;
        internal UpdaterData(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        { _document = document; _added = added; _modified = modified; _deleted = deleted; }
        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
        /// <summary>
        /// Always true in this stub, whatever the id and change type, whereas Revit reports whether
        /// that change on that element actually fired the trigger.
        /// </summary>
        public bool IsChangeTriggered(ElementId id, ChangeType type) => true;
    }

    public static class UpdaterRegistry
    {
        private class Registration { public IUpdater Updater; public bool Optional; public readonly List<Tuple<ElementFilter, ChangeType>> Triggers = new List<Tuple<ElementFilter, ChangeType>>(); }
        private static readonly Dictionary<UpdaterId, Registration> _updaters = new Dictionary<UpdaterId, Registration>();

        public static void RegisterUpdater(IUpdater updater) => RegisterUpdater(updater, false);
        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            var id = updater.GetUpdaterId();
            if (_updaters.ContainsKey(id))
                throw new Exceptions.ArgumentException("The updater is already registered.");
            _updaters[id] = new Registration { Updater = updater, Optional = isOptional };
        }
        /// <summary>
        /// The document is ignored, so the updater is registered for all documents rather than for
        /// that document only, as in Revit.
        /// </summary>
        public static void RegisterUpdater(IUpdater updater, Document document, bool isOptional) => RegisterUpdater(updater, isOptional);
        public static bool IsUpdaterRegistered(UpdaterId id) => _updaters.ContainsKey(id);
        public static void UnregisterUpdater(UpdaterId id)
        {
            if (!_updaters.Remove(id))
                throw new Exceptions.ArgumentException("The updater is not registered.");
        }
        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            if (!_updaters.TryGetValue(id, out var r))
                throw new Exceptions.ArgumentException("The updater is not registered.");
            r.Triggers.Add(Tuple.Create(filter, change));
        }
        public static void RemoveAllTriggers(UpdaterId id) { if (_updaters.TryGetValue(id, out var r)) r.Triggers.Clear(); }

        /// <summary>Runs once inside Commit: each updater gets the ids its triggers match.</summary>
        internal static void RunUpdaters(Document document)
        {
            foreach (var r in _updaters.Values.ToList())
            {
                bool Matches(ElementId id, Element e, ChangeType change) =>
                    r.Triggers.Any(t => (t.Item2 == change || t.Item2 == ChangeType.Any) && t.Item1.PassesFilter(e));
                var added = document.Added.Where(id => Matches(id, document.GetElement(id), ChangeType.Addition)).ToList();
                var modified = document.Modified.Where(id => Matches(id, document.GetElement(id), ChangeType.Any)).ToList();
                var deleted = document.Deleted.Where(p => Matches(p.Key, p.Value, ChangeType.Deletion)).Select(p => p.Key).ToList();
                if (added.Count + modified.Count + deleted.Count > 0)
                    r.Updater.Execute(new UpdaterData(document, added, modified, deleted));
            }
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string m) : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string m) : base(m) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string m) : base(m) { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string m) : base(m) { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string m) : base(m) { } }
}
