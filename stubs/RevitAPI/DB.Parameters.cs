// Part of the plain stand-in for Revit's API (Revit is the host program and is not rebuilt here).
// Parameters, shared parameter files and parameter bindings. A binding map keys definitions by
// name; a shared parameter bound to a category shows on that category's types (TypeBinding) or
// instances (InstanceBinding) as a string parameter holding one value per element.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Parameters hold one untyped value each: the public Set overloads go through Store, which
    /// first asks the owning document to be modifiable and then stores the value only when its kind
    /// matches StorageType, while Put writes without either check. DefinitionFile.Open turns lines
    /// into META values, numbered groups and PARAM definitions, finding each PARAM's group by an id
    /// from an earlier GROUP line, and Save writes groups and definitions back with the columns
    /// past VISIBLE as read, or as fixed defaults for created ones. BindingMap keeps its definition
    /// and binding pairs in insertion order; Insert also asks the document for a parameter id under
    /// the definition's name, and ReInsert and Remove then call Prune, which drops from each
    /// element's boundValues any name that DefinitionsBoundTo no longer yields for it. An iterator
    /// walks a copy of the pairs taken when ForwardIterator is called.
    /// </summary>
    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Parameter
    {
        readonly Element owner;
        object value;

        internal Parameter(Element owner, string name, ElementId id, StorageType storageType, bool isShared, BuiltInParameter? builtIn = null)
        {
            this.owner = owner; Definition = new InternalDefinition(name); Id = id;
            StorageType = storageType; IsShared = isShared; BuiltIn = builtIn;
        }

        internal BuiltInParameter? BuiltIn { get; }
        public Definition Definition { get; }
        public ElementId Id { get; }
        public bool IsShared { get; }
        public StorageType StorageType { get; }
        public bool HasValue => value != null;
        // Null for a non-string parameter or a string parameter without a value.
        public string AsString() => value as string;
        public double AsDouble() => value is double d ? d : 0;
        public int AsInteger() => value is int i ? i : 0;

        // Set needs an open transaction; false when the value's kind does not match StorageType.
        public bool Set(string value) => Store(StorageType.String, string.IsNullOrEmpty(value) ? null : value);
        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(int value) => Store(StorageType.Integer, value);

        bool Store(StorageType kind, object v)
        {
            owner.Document.EnsureModifiable();
            if (kind != StorageType) return false;
            value = v;
            return true;
        }

        internal void Put(object v) => value = v;
    }

    public class ParameterSet : List<Parameter>
    {
        internal ParameterSet(IEnumerable<Parameter> items) : base(items) { }
        public bool IsEmpty => Count == 0;
    }

    public abstract class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name) : base(name) { }
    }

    public class ExternalDefinition : Definition
    {
        internal readonly ForgeTypeId dataType;
        internal readonly string[] tail; // DESCRIPTION, USERMODIFIABLE, HIDEWHENNOVALUE columns as read
        internal ExternalDefinition(Guid guid, string name, ForgeTypeId dataType, bool visible, string[] tail) : base(name)
        {
            GUID = guid; this.dataType = dataType; Visible = visible; this.tail = tail;
        }
        public Guid GUID { get; }
        public bool Visible { get; }
        public ForgeTypeId GetDataType() => dataType;
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId o && o.TypeId == TypeId;
        public override int GetHashCode() => TypeId == null ? 0 : TypeId.GetHashCode();
    }

    public static class SpecTypeId
    {
        public static class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("spec:string.text");
        }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public bool Visible { get; set; } = true;
    }

    // A shared parameter file in Revit's tab-separated format; creating a group or a definition
    // writes the whole file back.
    public class DefinitionFile
    {
        const string TextType = "TEXT";
        string metaVersion = "2", metaMinVersion = "1";

        DefinitionFile(string filename) { Filename = filename; Groups = new DefinitionGroups(this); }
        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        // Null when the file is missing or not a shared parameter file.
        internal static DefinitionFile Open(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) return null;
            var file = new DefinitionFile(filename);
            var groupIds = new Dictionary<string, DefinitionGroup>();
            try
            {
                foreach (var line in File.ReadAllLines(filename))
                {
                    var f = line.Split('\t');
                    if (line.Trim().Length == 0 || line.StartsWith("#") || f[0].StartsWith("*")) continue;
                    if (f[0] == "META" && f.Length >= 3) { file.metaVersion = f[1]; file.metaMinVersion = f[2]; }
                    else if (f[0] == "GROUP" && f.Length >= 3)
                        file.Groups.groups.Add(groupIds[f[1]] = new DefinitionGroup(file, int.Parse(f[1]), f[2]));
                    else if (f[0] == "PARAM" && f.Length >= 6)
                    {
                        var group = groupIds[f[5]];
                        var type = f[3] == TextType ? SpecTypeId.String.Text : new ForgeTypeId(f[3]);
                        bool visible = f.Length < 7 || f[6] != "0";
                        group.Definitions.items.Add(new ExternalDefinition(Guid.Parse(f[1]), f[2], type, visible, f.Skip(7).ToArray()));
                    }
                    else return null;
                }
            }
            catch (Exception) { return null; }
            return file;
        }

        internal void Save()
        {
            var lines = new List<string>
            {
                "# Revit shared parameter file",
                "# written by the Revit API stand-in",
                "*META\tVERSION\tMINVERSION",
                "META\t" + metaVersion + "\t" + metaMinVersion,
                "*GROUP\tID\tNAME",
            };
            lines.AddRange(Groups.groups.Select(g => "GROUP\t" + g.id + "\t" + g.Name));
            lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            foreach (var g in Groups.groups)
                foreach (ExternalDefinition d in g.Definitions.items)
                {
                    string type = Equals(d.GetDataType(), SpecTypeId.String.Text) ? TextType : d.GetDataType()?.TypeId;
                    var cols = new List<string> { "PARAM", d.GUID.ToString("D"), d.Name, type, "", g.id.ToString(), d.Visible ? "1" : "0" };
                    cols.AddRange(d.tail);
                    lines.Add(string.Join("\t", cols));
                }
            File.WriteAllLines(Filename, lines);
        }
    }

    public class DefinitionGroups
    {
        readonly DefinitionFile file;
        internal readonly List<DefinitionGroup> groups = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile file) { this.file = file; }
        public DefinitionGroup this[string name] => groups.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrEmpty(name) || this[name] != null) throw new ArgumentException("A group named '" + name + "' cannot be created.");
            var g = new DefinitionGroup(file, groups.Count == 0 ? 1 : groups.Max(x => x.id) + 1, name);
            groups.Add(g);
            file.Save();
            return g;
        }
    }

    public class DefinitionGroup
    {
        internal readonly int id;
        internal DefinitionGroup(DefinitionFile file, int id, string name) { this.id = id; Name = name; Definitions = new Definitions(file); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions
    {
        readonly DefinitionFile file;
        internal readonly List<Definition> items = new List<Definition>();
        internal Definitions(DefinitionFile file) { this.file = file; }
        public Definition this[string name] => items.FirstOrDefault(d => d.Name == name);
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrEmpty(options.Name) || this[options.Name] != null)
                throw new ArgumentException("A definition named '" + options.Name + "' cannot be created in this group.");
            var d = new ExternalDefinition(Guid.NewGuid(), options.Name, options.Type, options.Visible, new[] { "", "1", "0" });
            items.Add(d);
            file.Save();
            return d;
        }
    }

    // Categories are told apart by id.
    public class CategorySet : IEnumerable<Category>
    {
        readonly List<Category> items = new List<Category>();
        public bool Insert(Category category)
        {
            if (Contains(category ?? throw new ArgumentNullException(nameof(category)))) return false;
            items.Add(category);
            return true;
        }
        public bool Contains(Category category) => category != null && items.Any(c => c.Id == category.Id);
        public bool IsEmpty => items.Count == 0;
        public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; }
    }

    public class TypeBinding : ElementBinding { internal TypeBinding(CategorySet categories) : base(categories) { } }

    public class InstanceBinding : ElementBinding { internal InstanceBinding(CategorySet categories) : base(categories) { } }

    // Every change needs an open transaction.
    public class BindingMap
    {
        readonly Document document;
        readonly List<KeyValuePair<Definition, Binding>> entries = new List<KeyValuePair<Definition, Binding>>();
        internal BindingMap(Document document) { this.document = document; }

        public bool Contains(Definition key) => IndexOf(key) >= 0;

        // False when the definition is bound already or the binding has no category.
        public bool Insert(Definition key, Binding item)
        {
            if (!Check(key, item)) return false;
            if (IndexOf(key) >= 0) return false;
            entries.Add(new KeyValuePair<Definition, Binding>(key, item));
            document.ParameterId(key.Name);
            return true;
        }

        // Replaces the definition's binding, or adds it when there is none.
        public bool ReInsert(Definition key, Binding item)
        {
            if (!Check(key, item)) return false;
            int i = IndexOf(key);
            if (i < 0) return Insert(key, item);
            entries[i] = new KeyValuePair<Definition, Binding>(entries[i].Key, item);
            Prune();
            return true;
        }

        public bool Remove(Definition key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            document.EnsureModifiable();
            int i = IndexOf(key);
            if (i < 0) return false;
            entries.RemoveAt(i);
            Prune();
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(entries.ToList());

        internal IEnumerable<Definition> DefinitionsBoundTo(Element e)
        {
            var category = e.Category;
            if (category == null) yield break;
            foreach (var entry in entries)
                if (entry.Value is ElementBinding b && b.Categories.Contains(category)
                    && (b is TypeBinding ? e is ElementType : !(e is ElementType)))
                    yield return entry.Key;
        }

        bool Check(Definition key, Binding item)
        {
            if (key == null || item == null) throw new ArgumentNullException(key == null ? "key" : "item");
            document.EnsureModifiable();
            return item is ElementBinding eb && !eb.Categories.IsEmpty;
        }

        int IndexOf(Definition key) => key == null ? -1 : entries.FindIndex(x => x.Key.Name == key.Name);

        // Values of parameters that are no longer bound to an element go with the binding.
        void Prune()
        {
            foreach (var e in document.Elements)
            {
                var bound = new HashSet<string>(DefinitionsBoundTo(e).Select(d => d.Name));
                foreach (var name in e.boundValues.Keys.Where(n => !bound.Contains(n)).ToList()) e.boundValues.Remove(name);
            }
        }
    }

    public class DefinitionBindingMapIterator
    {
        readonly List<KeyValuePair<Definition, Binding>> entries;
        int index = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> entries) { this.entries = entries; }
        public bool MoveNext() => ++index < entries.Count;
        public void Reset() => index = -1;
        public Definition Key => index >= 0 && index < entries.Count ? entries[index].Key : null;
        public Binding Current => index >= 0 && index < entries.Count ? entries[index].Value : null;
    }
}
