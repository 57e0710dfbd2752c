// Part of the plain stand-in for Revit's API (Revit is the host program and is not rebuilt here).
// Model: a Document holds its elements in memory and hands out ids as they are added. Test layout
// goes through the public constructors (Family, FamilySymbol, FamilyInstance, WallType, FloorType,
// RoofType) and Element.AddParameter, which need no transaction; the API's own model changes
// (LoadFamily, BindingMap, Parameter.Set, View.SetElementOverrides, Regenerate) need one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_Walls = -2000100, OST_Floors = -2000101, OST_Roofs = -2000102, OST_Doors = -2000103,
        OST_Windows = -2000104, OST_GenericModel = -2000105, OST_Furniture = -2000106
    }

    public enum BuiltInParameter { ALL_MODEL_URL = -1000500 }

    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Category
    {
        internal Category(BuiltInCategory bic, string name) { Id = new ElementId((int)bic); Name = name; }
        public ElementId Id { get; }
        public string Name { get; }
        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.GetCategory(categoryId);
    }

    public class Element
    {
        internal readonly List<Parameter> own = new List<Parameter>();
        internal readonly Dictionary<string, Parameter> boundValues = new Dictionary<string, Parameter>();

        internal Element(Document document, string name)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            Name = name;
            Id = document.Add(this);
        }

        public Document Document { get; }
        public ElementId Id { get; }
        public virtual string Name { get; set; }
        public virtual Category Category => null;
        public ParameterSet Parameters => new ParameterSet(AllParameters().ToList());
        public Parameter LookupParameter(string name) => AllParameters().FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameterId) => own.FirstOrDefault(p => p.BuiltIn == parameterId);

        // Test layout: gives this element its own parameter (no transaction needed). Parameters
        // of one name share one id across the document.
        public Parameter AddParameter(string name, StorageType storageType, object value = null, bool isShared = false)
        {
            if (AllParameters().Any(x => x.Definition.Name == name)) throw new ArgumentException("Duplicate parameter " + name);
            var p = new Parameter(this, name, Document.ParameterId(name), storageType, isShared);
            if (value != null) p.Put(storageType == StorageType.Double ? Convert.ToDouble(value)
                : storageType == StorageType.Integer ? Convert.ToInt32(value) : value is ElementId ? value : value.ToString());
            own.Add(p);
            return p;
        }

        // Own parameters (built-in first), then the shared parameters bound to this element's category.
        internal IEnumerable<Parameter> AllParameters()
        {
            foreach (var p in own) yield return p;
            foreach (var def in Document.ParameterBindings.DefinitionsBoundTo(this))
            {
                if (own.Any(x => x.Definition.Name == def.Name)) continue;
                if (!boundValues.TryGetValue(def.Name, out var p))
                    boundValues[def.Name] = p = new Parameter(this, def.Name, Document.ParameterId(def.Name), StorageType.String, true);
                yield return p;
            }
        }
    }

    public class ElementType : Element
    {
        readonly BuiltInCategory? category;
        internal ElementType(Document document, string name, BuiltInCategory? category) : base(document, name)
        {
            this.category = category;
            own.Add(new Parameter(this, "URL", new ElementId((int)BuiltInParameter.ALL_MODEL_URL), StorageType.String, false, BuiltInParameter.ALL_MODEL_URL));
        }
        public override Category Category => category.HasValue ? Document.GetCategory(category.Value) : null;
    }

    public class Family : Element
    {
        readonly BuiltInCategory category;
        internal readonly List<ElementId> symbolIds = new List<ElementId>();
        public Family(Document document, string name, BuiltInCategory category) : base(document, name) { this.category = category; }
        public Category FamilyCategory => Document.GetCategory(category);
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(symbolIds);
    }

    public class FamilySymbol : ElementType
    {
        public FamilySymbol(Document document, Family family, string name) : base(document, name, null)
        {
            Family = family ?? throw new ArgumentNullException(nameof(family));
            family.symbolIds.Add(Id);
        }
        public Family Family { get; }
        public override Category Category => Family.FamilyCategory;
    }

    public class FamilyInstance : Element
    {
        public FamilyInstance(Document document, FamilySymbol symbol) : base(document, symbol?.Name)
        {
            Symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
        }
        public FamilySymbol Symbol { get; }
        public override Category Category => Symbol.Category;
    }

    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }

    public class WallType : ElementType
    {
        public WallType(Document document, string name, WallKind kind) : base(document, name, BuiltInCategory.OST_Walls) { Kind = kind; }
        public WallKind Kind { get; }
    }

    public class FloorType : ElementType
    {
        public FloorType(Document document, string name) : base(document, name, BuiltInCategory.OST_Floors) { }
    }

    public class RoofType : ElementType
    {
        public RoofType(Document document, string name) : base(document, name, BuiltInCategory.OST_Roofs) { }
    }

    public class Color
    {
        readonly byte[] rgb;
        public Color(byte red, byte green, byte blue) { rgb = new[] { red, green, blue }; }
        Color() { }
        public static Color InvalidColorValue => new Color();
        public bool IsValid => rgb != null;
        public byte Red => Get(0);
        public byte Green => Get(1);
        public byte Blue => Get(2);
        byte Get(int i) => IsValid ? rgb[i] : throw new InvalidOperationException("The color is invalid.");
    }

    /// <summary>
    /// Holds only the projection line colour, and the copy constructor copies just that. Revit's
    /// class carries many more override settings.
    /// </summary>
    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other) { ProjectionLineColor = other.ProjectionLineColor; }
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public OverrideGraphicSettings SetProjectionLineColor(Color color)
        {
            ProjectionLineColor = color ?? throw new ArgumentNullException(nameof(color));
            return this;
        }
    }

    public class View : Element
    {
        readonly Dictionary<ElementId, OverrideGraphicSettings> overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        internal View(Document document, string name) : base(document, name) { }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            overrides.TryGetValue(elementId, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (elementId == null || overrideGraphicSettings == null) throw new ArgumentNullException();
            Document.EnsureModifiable();
            if (Document.GetElement(elementId) == null) throw new ArgumentException("The element id is not an element of this document.");
            if (overrideGraphicSettings.ProjectionLineColor.IsValid) overrides[elementId] = new OverrideGraphicSettings(overrideGraphicSettings);
            else overrides.Remove(elementId);
        }
    }

    public class ElementSet : List<Element>
    {
        public bool Insert(Element element) { if (Contains(element)) return false; Add(element); return true; }
    }

    public class Document
    {
        readonly List<Element> elements = new List<Element>();
        readonly Dictionary<ElementId, Element> byId = new Dictionary<ElementId, Element>();
        readonly Dictionary<BuiltInCategory, Category> categories = new Dictionary<BuiltInCategory, Category>();
        readonly Dictionary<string, ElementId> parameterIds = new Dictionary<string, ElementId>();
        int nextId = 1000;
        internal Transaction openTransaction;

        internal Document(Application application, string title)
        {
            Application = application;
            Title = title;
            ParameterBindings = new BindingMap(this);
            ActiveView = new View(this, "Level 1");
        }

        public Application Application { get; }
        public string Title { get; }
        public BindingMap ParameterBindings { get; }
        public View ActiveView { get; }
        public Element GetElement(ElementId id) => id != null && byId.TryGetValue(id, out var e) ? e : null;
        /// <summary>
        /// Only checks that a transaction is open and changes nothing. In Revit, this brings the
        /// model up to date.
        /// </summary>
        public void Regenerate() => EnsureModifiable();

        // A Family named after the file, with one FamilySymbol of that name, in Generic Models.
        // False when the file is missing or a family of that name is loaded already.
        public bool LoadFamily(string filename, out Family family)
        {
            EnsureModifiable();
            family = null;
            // The file's contents are never read, and the path existing is the only check. Revit
            // loads the family from the file with its own category and types.
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) return false;
            string name = Path.GetFileNameWithoutExtension(filename);
            if (elements.OfType<Family>().Any(f => f.Name == name)) return false;
            family = new Family(this, name, BuiltInCategory.OST_GenericModel);
            new FamilySymbol(this, family, name);
            return true;
        }

        internal IEnumerable<Element> Elements => elements;

        internal ElementId Add(Element e)
        {
            var id = new ElementId(nextId++);
            elements.Add(e);
            byId[id] = e;
            return id;
        }

        internal Category GetCategory(BuiltInCategory bic)
        {
            if (!categories.TryGetValue(bic, out var c))
            {
                string name = bic == BuiltInCategory.OST_GenericModel ? "Generic Models" : bic.ToString().Substring(4);
                categories[bic] = c = new Category(bic, name);
            }
            return c;
        }

        internal ElementId ParameterId(string name)
        {
            if (!parameterIds.TryGetValue(name, out var id)) parameterIds[name] = id = new ElementId(nextId++);
            return id;
        }

        internal void EnsureModifiable()
        {
            if (openTransaction == null)
                throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class Transaction : IDisposable
    {
        readonly Document document;
        string name;
        TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, null) { }
        public Transaction(Document document, string name)
        {
            this.document = document ?? throw new ArgumentNullException(nameof(document));
            this.name = name;
        }

        public TransactionStatus Start() => Start(name);
        public TransactionStatus Start(string transactionName)
        {
            if (status == TransactionStatus.Started) throw new InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(transactionName)) throw new InvalidOperationException("The transaction must have a name before it is started.");
            if (document.openTransaction != null) throw new InvalidOperationException("Another transaction is already open in this document.");
            name = transactionName;
            document.openTransaction = this;
            return status = TransactionStatus.Started;
        }
        public TransactionStatus Commit() => Close(TransactionStatus.Committed);
        /// <summary>
        /// Only closes the transaction: elements, parameters and overrides changed inside it stay
        /// as they are, and Dispose of a started transaction ends up here too. In Revit, a rollback
        /// undoes every change made since Start.
        /// </summary>
        public TransactionStatus RollBack() => Close(TransactionStatus.RolledBack);
        public TransactionStatus GetStatus() => status;
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }

        TransactionStatus Close(TransactionStatus to)
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            document.openTransaction = null;
            return status = to;
        }
    }
}
