// Stand-in for the host program's API (namespace Autodesk.Revit.DB): not the real product.
// It keeps elements, parameters and transactions in memory so the add-in's code can run on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId : IComparable<ElementId>, IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);
        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory id) { IntegerValue = (int)id; }
        public ElementId(BuiltInParameter id) { IntegerValue = (int)id; }
        public int IntegerValue { get; }
        public int CompareTo(ElementId other) => IntegerValue.CompareTo(other?.IntegerValue ?? int.MinValue);
        public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public abstract class APIObject { public virtual bool IsReadOnly => false; }

    public class Element : IDisposable
    {
        internal readonly Dictionary<Guid, Entity> Entities = new Dictionary<Guid, Entity>();
        internal readonly List<Parameter> ParameterList = new List<Parameter>();
        internal Element(Document document) { Document = document; }
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId => Document?.UniqueIdPrefix + "-" + Id.IntegerValue.ToString("x8");
        public virtual string Name { get; set; } = string.Empty;
        public Category Category { get; internal set; }
        internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId AssemblyInstanceId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public bool ViewSpecific { get; internal set; }
        public bool IsValidObject => Document != null && Document.Contains(Id);
        public ParameterSet Parameters => new ParameterSet(ParameterList);
        /// <summary>Material id to area and volume, as the host computes them from geometry.</summary>
        internal Dictionary<ElementId, double[]> MaterialQuantities { get; } = new Dictionary<ElementId, double[]>();
        internal Dictionary<ElementId, double> PaintedMaterialAreas { get; } = new Dictionary<ElementId, double>();

        public ElementId GetTypeId() => TypeId;
        /// <summary>Solids of the element, as the host would compute them from its shape.</summary>
        internal List<GeometryObject> Geometry { get; } = new List<GeometryObject>();
        /// <summary>Null for an element without geometry, as the host gives.</summary>
        public GeometryElement get_Geometry(Options options) => Geometry.Count == 0 ? null : new GeometryElement(Geometry);
        public Parameter get_Parameter(BuiltInParameter bip) => ParameterList.FirstOrDefault(p => p.BuiltIn == bip);
        public Parameter get_Parameter(Guid guid) => ParameterList.FirstOrDefault(p => p.IsShared && p.GUID == guid);
        /// <summary>
        /// Here a parameter whose definition only has the same name also matches, whereas Revit
        /// looks up the parameter of that definition.
        /// </summary>
        public Parameter get_Parameter(Definition definition) => ParameterList.FirstOrDefault(p => p.Definition == definition || p.Definition.Name == definition?.Name);
        public Parameter LookupParameter(string name) => ParameterList.FirstOrDefault(p => p.Definition.Name == name);
        public IList<Parameter> GetParameters(string name) => ParameterList.Where(p => p.Definition.Name == name).ToList();

        /// <summary>Adds a parameter to the element (what the host does when it loads a family or binds a parameter).</summary>
        internal Parameter AddParameter(string name, StorageType storage, ParameterType type = ParameterType.Text, BuiltInParameter builtIn = BuiltInParameter.INVALID, Guid? guid = null)
        {
            var p = new Parameter(this, new InternalDefinition(name, type, builtIn), storage, guid);
            ParameterList.Add(p);
            return p;
        }

        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new ArgumentNullException(nameof(schema));
            return Entities.TryGetValue(schema.GUID, out var e) ? new Entity(e) : new Entity();
        }
        /// <summary>
        /// There is no check of the entity's validity or of the schema's write access here, while
        /// Revit checks both before storing.
        /// </summary>
        public void SetEntity(Entity entity)
        {
            Document?.RequireTransaction();
            Entities[entity.SchemaGUID] = new Entity(entity);
            Document?.MarkModified(Id);
        }
        /// <summary>
        /// A null schema ends in a NullReferenceException here, where Revit throws an argument
        /// exception.
        /// </summary>
        public bool DeleteEntity(Schema schema)
        {
            Document?.RequireTransaction();
            var removed = Entities.Remove(schema.GUID);
            if (removed) Document?.MarkModified(Id);
            return removed;
        }
        public IList<Guid> GetEntitySchemaGuids() => Entities.Keys.ToList();

        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
            returnPaintMaterials ? PaintedMaterialAreas.Keys.ToList() : MaterialQuantities.Keys.ToList();
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) =>
            usePaintMaterial ? (PaintedMaterialAreas.TryGetValue(materialId, out var a) ? a : 0)
                             : (MaterialQuantities.TryGetValue(materialId, out var q) ? q[0] : 0);
        public double GetMaterialVolume(ElementId materialId) => MaterialQuantities.TryGetValue(materialId, out var q) ? q[1] : 0;

        public static ChangeType GetChangeTypeAny() => ChangeType.Any;
        public static ChangeType GetChangeTypeElementAddition() => ChangeType.Addition;
        public static ChangeType GetChangeTypeElementDeletion() => ChangeType.Deletion;
        /// <summary>
        /// The parameter id is ignored and the same value as GetChangeTypeAny is returned, unlike
        /// Revit, whose result stands for changes to that parameter only.
        /// </summary>
        public static ChangeType GetChangeTypeParameter(ElementId id) => ChangeType.Any;
        public void Dispose() { }
    }

    public enum ChangeType { Any, Addition, Deletion }

    public class ElementType : Element
    {
        public ElementType(Document document) : base(document) { }
        public string FamilyName { get; set; } = string.Empty;
    }

    public class FamilySymbol : ElementType
    {
        public FamilySymbol(Document document) : base(document) { }
    }

    public class HostObjAttributes : ElementType
    {
        public HostObjAttributes(Document document) : base(document) { }
        internal CompoundStructure Structure { get; set; }
        public CompoundStructure GetCompoundStructure() => Structure;
    }

    public class WallType : HostObjAttributes { public WallType(Document d) : base(d) { } }
    public class FloorType : HostObjAttributes { public FloorType(Document d) : base(d) { } }
    public class RoofType : HostObjAttributes { public RoofType(Document d) : base(d) { } }
    public class CeilingType : HostObjAttributes { public CeilingType(Document d) : base(d) { } }

    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> _layers;
        internal CompoundStructure(IEnumerable<CompoundStructureLayer> layers) { _layers = layers.ToList(); }
        public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
        public int LayerCount => _layers.Count;
        public double GetLayerWidth(int layerIdx) => _layers[layerIdx].Width;
    }

    public class CompoundStructureLayer
    {
        internal CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        { Width = width; Function = function; MaterialId = materialId; }
        public int LayerId { get; set; }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }

    public class HostObject : Element { public HostObject(Document d) : base(d) { } }
    public class Wall : HostObject
    {
        public Wall(Document d) : base(d) { }
        public bool IsStackedWall { get; internal set; }
        internal List<ElementId> StackedWallMemberIds { get; } = new List<ElementId>();
        public IList<ElementId> GetStackedWallMemberIds() => StackedWallMemberIds.ToList();
        public WallType WallType => Document.GetElement(TypeId) as WallType;
    }
    public class Floor : HostObject { public Floor(Document d) : base(d) { } }
    public class RoofBase : HostObject { public RoofBase(Document d) : base(d) { } }
    public class Ceiling : HostObject { public Ceiling(Document d) : base(d) { } }

    public class FamilyInstance : Element
    {
        public FamilyInstance(Document d) : base(d) { }
        public FamilySymbol Symbol => Document.GetElement(TypeId) as FamilySymbol;
        public Element Host { get; internal set; }
        public FamilyInstance SuperComponent { get; internal set; }
        internal ICollection<ElementId> SubComponentIds { get; } = new List<ElementId>();
        public ICollection<ElementId> GetSubComponentIds() => SubComponentIds.ToList();
        public Architecture.Room Room { get; internal set; }
        public Architecture.Room FromRoom { get; internal set; }
        public Architecture.Room ToRoom { get; internal set; }
        /// <summary>
        /// The phase argument is ignored here and in the two getters below, while Revit gives the
        /// room the instance belongs to in that phase.
        /// </summary>
        public Architecture.Room get_Room(Phase phase) => Room;
        public Architecture.Room get_FromRoom(Phase phase) => FromRoom;
        public Architecture.Room get_ToRoom(Phase phase) => ToRoom;
    }

    public class Material : Element
    {
        public Material(Document d) : base(d) { }
        public string MaterialClass { get; set; } = string.Empty;
    }

    public class Level : Element
    {
        public Level(Document d) : base(d) { }
        public double Elevation { get; set; }
    }

    public class Phase : Element { public Phase(Document d) : base(d) { } }

    public class SharedParameterElement : Element
    {
        public SharedParameterElement(Document d) : base(d) { }
        public Guid GuidValue { get; internal set; }
        /// <summary>
        /// This always gives a text definition named after the element, whereas Revit returns the
        /// parameter's own definition with its real type.
        /// </summary>
        public InternalDefinition GetDefinition() => new InternalDefinition(Name, ParameterType.Text, BuiltInParameter.INVALID);
    }

    public class ParameterElement : Element { public ParameterElement(Document d) : base(d) { } }

    public class AssemblyInstance : Element
    {
        public AssemblyInstance(Document d) : base(d) { }
        public ICollection<ElementId> GetMemberIds() => Document.Elements.Where(e => e.AssemblyInstanceId == Id).Select(e => e.Id).ToList();
    }
    public class Group : Element
    {
        public Group(Document d) : base(d) { }
        public ICollection<ElementId> GetMemberIds() => Document.Elements.Where(e => e.GroupId == Id).Select(e => e.Id).ToList();
    }
    public class WallFoundation : Element { public WallFoundation(Document d) : base(d) { } public ElementId WallId { get; set; } = ElementId.InvalidElementId; }

    public class ElementLevelFilter : ElementFilter
    {
        private readonly ElementId _levelId;
        public ElementLevelFilter(ElementId levelId) { _levelId = levelId; }
        public override bool PassesFilter(Element element) => element != null && element.LevelId == _levelId;
    }
    public enum TemporaryViewMode { TemporaryHideIsolate, RevealHiddenElements, WorksharingDisplay }

    public class View : Element
    {
        public View(Document d) : base(d) { }
        /// <summary>Elements the view shows alone for now; empty when nothing is isolated.</summary>
        internal ICollection<ElementId> IsolatedElementIds { get; private set; } = new List<ElementId>();
        public bool IsTemplate { get; internal set; }
        /// <summary>Templates, schedules and sheets take no temporary hide or isolate.</summary>
        public bool CanUseTemporaryVisibilityModes() => !IsTemplate && !(this is ViewSchedule) && !(this is ViewSheet);
        public void IsolateElementsTemporary(ICollection<ElementId> ids) { RequireTemporaryModes(); IsolatedElementIds = ids.ToList(); }
        /// <summary>
        /// Only TemporaryHideIsolate clears anything here, because the other modes keep no state,
        /// so disabling them changes nothing, unlike Revit.
        /// </summary>
        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            RequireTemporaryModes();
            if (mode == TemporaryViewMode.TemporaryHideIsolate) IsolatedElementIds = new List<ElementId>();
        }
        private void RequireTemporaryModes()
        {
            if (!CanUseTemporaryVisibilityModes())
                throw new Exceptions.InvalidOperationException("The view cannot use temporary visibility modes.");
        }
    }

    public class ViewSheet : View { public ViewSheet(Document d) : base(d) { } }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public abstract class Definition
    {
        public string Name { get; protected set; }
        public ParameterType ParameterType { get; protected set; }
        public UnitType UnitType => ParameterType.ToUnitType();
        public BuiltInParameterGroup ParameterGroup { get; set; } = BuiltInParameterGroup.PG_DATA;
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ParameterType type, BuiltInParameter builtIn)
        { Name = name; ParameterType = type; BuiltInParameter = builtIn; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ParameterType type, Guid guid) { Name = name; ParameterType = type; GUID = guid; }
        public Guid GUID { get; }
    }

    public class Parameter
    {
        private object _value;
        internal Parameter(Element element, Definition definition, StorageType storage, Guid? guid)
        {
            Element = element; Definition = definition; StorageType = storage;
            IsShared = guid.HasValue; GUID = guid ?? Guid.Empty;
            _value = storage == StorageType.String ? null : storage == StorageType.ElementId ? (object)ElementId.InvalidElementId
                   : storage == StorageType.Double ? (object)0.0 : 0;
        }
        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsShared { get; }
        public Guid GUID { get; }
        public bool IsReadOnly { get; internal set; }
        public bool HasValue { get; private set; }
        /// <summary>
        /// This is the default display unit for the parameter's type, not the unit chosen in the
        /// project's settings as in Revit.
        /// </summary>
        public DisplayUnitType DisplayUnitType => ParameterType.ToUnitType().DefaultDisplayUnit();
        public bool HasDisplayUnitType() => StorageType == StorageType.Double && ParameterType.ToUnitType() != UnitType.UT_Undefined;
        /// <summary>
        /// For a parameter that is not built in, the id comes from a hash of its name here, while
        /// in Revit it is the id of the parameter's own element.
        /// </summary>
        public ElementId Id => BuiltIn != BuiltInParameter.INVALID ? new ElementId(BuiltIn) : new ElementId(Math.Abs(Definition.Name.GetHashCode() % 100000) + 1000000);
        internal BuiltInParameter BuiltIn => (Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;

        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public double AsDouble() => StorageType == StorageType.Double ? (double)_value : 0;
        public int AsInteger() => StorageType == StorageType.Integer ? (int)_value : 0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (ElementId)_value : ElementId.InvalidElementId;
        public string AsValueString()
        {
            switch (StorageType)
            {
                // Doubles come out as a bare number in the type's default display unit with up to
                // three decimals and invariant culture, while Revit formats them by the document's
                // unit settings.
                case StorageType.Double: return UnitUtils.ConvertFromInternalUnits(AsDouble(), ParameterType.ToUnitType().DefaultDisplayUnit()).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.Integer: return AsInteger().ToString();
                case StorageType.ElementId: return Element?.Document?.GetElement(AsElementId())?.Name;
                default: return AsString();
            }
        }

        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);
        private ParameterType ParameterType => Definition.ParameterType;

        private bool SetValue(StorageType storage, object value)
        {
            if (storage != StorageType || IsReadOnly)
                throw new InvalidOperationException($"Parameter '{Definition.Name}' cannot take this value.");
            Element?.Document?.RequireTransaction();
            _value = value;
            HasValue = true;
            Element?.Document?.MarkModified(Element.Id);
            return true;
        }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Definitions of a shared parameter file, kept in memory while it is open.</summary>
    public class DefinitionFile
    {
        public string Filename { get; internal set; }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }

    public class DefinitionGroups : IEnumerable
    {
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();
        public DefinitionGroup get_Item(string name) => _groups.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null) throw new Exceptions.ArgumentException($"Group '{name}' already exists.");
            var group = new DefinitionGroup(name);
            _groups.Add(group);
            return group;
        }
        public IEnumerator GetEnumerator() => _groups.GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class Definitions : IEnumerable
    {
        private readonly List<Definition> _definitions = new List<Definition>();
        public Definition get_Item(string name) => _definitions.FirstOrDefault(d => d.Name == name);
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (get_Item(options.Name) != null) throw new Exceptions.ArgumentException($"Definition '{options.Name}' already exists.");
            var definition = new ExternalDefinition(options.Name, options.Type, options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID);
            _definitions.Add(definition);
            return definition;
        }
        public IEnumerator GetEnumerator() => _definitions.GetEnumerator();
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ParameterType type) { Name = name; Type = type; }
        public string Name { get; set; }
        public ParameterType Type { get; set; }
        public Guid GUID { get; set; }
    }

    public abstract class Binding { }
    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; set; }
    }
    public class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet categories) : base(categories) { } }

    /// <summary>The document's project parameters: inserting one puts it on every element of the bound categories.</summary>
    public class BindingMap
    {
        private readonly Document _document;
        private readonly Dictionary<Definition, Binding> _bindings = new Dictionary<Definition, Binding>();
        internal BindingMap(Document document) { _document = document; }
        public int Size => _bindings.Count;
        public bool Contains(Definition definition) => _bindings.ContainsKey(definition);
        public bool Insert(Definition key, Binding item, BuiltInParameterGroup parameterGroup)
        {
            _document.RequireTransaction();
            if (_bindings.ContainsKey(key)) return false;
            _bindings[key] = item;
            key.ParameterGroup = parameterGroup;
            Guid? guid = (key as ExternalDefinition)?.GUID;
            if (guid.HasValue)
                _document.AddElement(new SharedParameterElement(_document) { Name = key.Name, GuidValue = guid.Value });
            var categories = ((ElementBinding)item).Categories;
            // Only elements already in the document when Insert runs get the parameter, whereas
            // Revit also puts a bound project parameter on elements created later.
            foreach (Element element in _document.Elements.Where(e => !(e is ElementType) && e.Category != null && categories.Contains(e.Category)).ToList())
            {
                // Each bound parameter is stored as a string here, whatever type its definition
                // has, while Revit stores it by the definition's type.
                element.ParameterList.Add(new Parameter(element, key, StorageType.String, guid));
                _document.MarkModified(element.Id);
            }
            return true;
        }
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();
        public void Insert(Element element) => _items.Add(element);
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Category
    {
        internal Category(BuiltInCategory builtIn, string name, CategoryType type = CategoryType.Model)
        { Id = new ElementId(builtIn); Name = name; CategoryType = type; }
        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }
        public bool AllowsBoundParameters { get; internal set; } = true;
        public Category Parent { get; internal set; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public Material Material { get; set; }
        public bool CanAddSubcategory { get; internal set; }
        public bool HasMaterialQuantities { get; internal set; }
        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);
        public static Category GetCategory(Document document, ElementId categoryId) => document.Settings.Categories.get_Item((BuiltInCategory)categoryId.IntegerValue);
    }

    /// <summary>
    /// It is always empty and lists no subcategories, unlike Revit's CategoryNameMap.
    /// </summary>
    public class CategoryNameMap : IEnumerable
    {
        public IEnumerator GetEnumerator() { yield break; }
        public int Size => 0;
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Categories : IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();
        internal void Add(Category category) => _items.Add(category);
        [System.Runtime.CompilerServices.IndexerName("Entry")]
        public Category this[string name] => _items.FirstOrDefault(c => c.Name == name);
        [System.Runtime.CompilerServices.IndexerName("Entry")]
        public Category this[BuiltInCategory id] => get_Item(id);
        public Category get_Item(BuiltInCategory id) => _items.FirstOrDefault(c => c.Id.IntegerValue == (int)id);
        public int Size => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();
        public bool Insert(Category category) { if (_items.Contains(category)) return false; _items.Add(category); return true; }
        public bool Contains(Category category) => _items.Contains(category);
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; } public double Y { get; } public double Z { get; }
    }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
    }

    public class Face
    {
        public double Area { get; internal set; }
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>Paint the user put on the face; InvalidElementId when unpainted.</summary>
        internal ElementId PaintMaterialId { get; set; } = ElementId.InvalidElementId;
        internal List<Face> Regions { get; } = new List<Face>();
        public bool HasRegions => Regions.Count > 0;
        public IList<Face> GetRegions() => Regions.ToList();
    }

    public class Options { }

    public abstract class GeometryObject { }

    public class Solid : GeometryObject
    {
        public List<Face> Faces { get; } = new List<Face>();
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AddInId
    {
        public AddInId(Guid id) { Guid = id; }
        public Guid Guid { get; }
        public Guid GetGUID() => Guid;
    }

    public class ProjectInfo : Element { public ProjectInfo(Document d) : base(d) { } }
}
