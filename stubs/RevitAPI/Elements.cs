// Stand-in for the Revit API (RevitAPI.dll): documents, elements and transactions. Only the members the
// plug-in calls, plus public constructors with which a host (the example or a test) plays Revit's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id)
        {
            Value = id;
        }

        public ElementId(BuiltInCategory builtInCategory) : this((long)builtInCategory) { }

        public static ElementId InvalidElementId => new ElementId(-1);
        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public class ElementSet
    {
    }

    public class Category
    {
        internal Category(BuiltInCategory builtInCategory)
        {
            BuiltInCategory = builtInCategory;
            Id = new ElementId(builtInCategory);
            Name = builtInCategory.ToString().Substring("OST_".Length);
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
    }

    public class Categories
    {
        public Category get_Item(BuiltInCategory builtInCategory) => new Category(builtInCategory);

        internal Category get_Item(ElementId id) => Enum.IsDefined(typeof(BuiltInCategory), (int)id.Value) ? new Category((BuiltInCategory)(int)id.Value) : null;
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Parameter
    {
        private readonly Element m_Element;
        private string m_Value;

        internal Parameter(Element element, BuiltInParameter builtInParameter)
        {
            m_Element = element;
            Id = builtInParameter;
        }

        internal BuiltInParameter Id { get; }

        /// <summary>
        /// The name parameter is the element's name, as in the host.
        /// </summary>
        public bool Set(string value)
        {
            m_Element.Document.CheckModifiable();
            if (Id == BuiltInParameter.ELEM_NAME_PARAM)
                m_Element.Name = value;
            else
                m_Value = value;
            return true;
        }

        public string AsString() => Id == BuiltInParameter.ELEM_NAME_PARAM ? m_Element.Name : m_Value;
    }

    /// <summary>
    /// What an updater trigger watches; two change types are equal when they watch the same thing.
    /// </summary>
    public class ChangeType
    {
        private readonly string m_Key;

        internal ChangeType(string key)
        {
            m_Key = key;
        }

        public override bool Equals(object obj) => obj is ChangeType other && other.m_Key == m_Key;
        public override int GetHashCode() => m_Key.GetHashCode();
    }

    public class Element
    {
        private readonly Dictionary<BuiltInParameter, Parameter> m_Parameters = new Dictionary<BuiltInParameter, Parameter>();
        private string m_Name;
        private string m_ApplicationId;
        private string m_ApplicationDataId;

        protected Element(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public ElementId Id { get; internal set; }
        internal ElementId CategoryId { get; set; }
        internal ElementId TypeId { get; set; }

        public virtual string Name
        {
            get { return m_Name; }
            set { Document.CheckModifiable(); m_Name = value; }
        }

        public Category Category => CategoryId == null ? null : Document.Settings.Categories.get_Item(CategoryId);

        public string ApplicationId
        {
            get { return m_ApplicationId; }
            set { Document.CheckModifiable(); m_ApplicationId = value; }
        }

        public string ApplicationDataId
        {
            get { return m_ApplicationDataId; }
            set { Document.CheckModifiable(); m_ApplicationDataId = value; }
        }

        public ElementId GetTypeId() => TypeId ?? ElementId.InvalidElementId;

        public Parameter get_Parameter(BuiltInParameter builtInParameter)
        {
            if (!m_Parameters.TryGetValue(builtInParameter, out Parameter parameter))
            {
                parameter = new Parameter(this, builtInParameter);
                m_Parameters[builtInParameter] = parameter;
            }
            return parameter;
        }

        public virtual GeometryElement get_Geometry(Options options) => new GeometryElement(new GeometryObject[0]);

        public static ChangeType GetChangeTypeElementAddition() => new ChangeType("Addition");
        public static ChangeType GetChangeTypeElementDeletion() => new ChangeType("Deletion");
        public static ChangeType GetChangeTypeGeometry() => new ChangeType("Geometry");
        public static ChangeType GetChangeTypeParameter(Parameter parameter) => new ChangeType("Parameter:" + parameter.Id);
    }

    public class ElementType : Element
    {
        protected ElementType(Document document) : base(document) { }
    }

    public class View : Element
    {
        public View(Document document) : base(document) { }
    }

    public class Level : Element
    {
        private Level(Document document, double elevation) : base(document)
        {
            Elevation = elevation;
        }

        public double Elevation { get; }

        public static Level Create(Document document, double elevation)
        {
            Level level = new Level(document, elevation);
            document.AddElement(level);
            return level;
        }
    }

    public class ProjectLocation
    {
        private readonly Transform m_Transform;

        public ProjectLocation(Transform transform)
        {
            m_Transform = transform;
        }

        public Transform GetTransform() => m_Transform;
    }

    public class Family : Element
    {
        internal Family(Document document) : base(document) { }

        public Category FamilyCategory
        {
            get { return Category; }
            set { Document.CheckModifiable(); CategoryId = value.Id; }
        }

        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public class FamilySymbol : ElementType
    {
        private readonly List<GeometryObject> m_Geometry;

        internal FamilySymbol(Document document, Family family, IEnumerable<GeometryObject> geometry) : base(document)
        {
            Family = family;
            m_Geometry = new List<GeometryObject>(geometry);
        }

        public Family Family { get; }
        public bool IsActive { get; private set; }

        public void Activate()
        {
            Document.CheckModifiable();
            IsActive = true;
        }

        public override GeometryElement get_Geometry(Options options) => new GeometryElement(m_Geometry);
    }

    public class FamilyInstance : Element
    {
        internal FamilyInstance(Document document, FamilySymbol symbol, XYZ location, Level level) : base(document)
        {
            Symbol = symbol;
            Location = location;
            LevelId = level == null ? ElementId.InvalidElementId : level.Id;
            TypeId = symbol.Id;
            CategoryId = symbol.Family.CategoryId;
        }

        public FamilySymbol Symbol { get; }
        public XYZ Location { get; }
        public ElementId LevelId { get; }
    }

    public class GlobalParameter : Element
    {
        private GlobalParameter(Document document) : base(document) { }

        public static GlobalParameter Create(Document document, string name, ForgeTypeId specTypeId)
        {
            GlobalParameter globalParameter = new GlobalParameter(document);
            document.AddElement(globalParameter);
            globalParameter.Name = name;
            return globalParameter;
        }
    }

    public class ForgeTypeId
    {
        internal ForgeTypeId(string typeId)
        {
            TypeId = typeId;
        }

        public string TypeId { get; }
    }

    public static class SpecTypeId
    {
        public static class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }
    }

    public class DirectShapeType : ElementType
    {
        private List<GeometryObject> m_Shape = new List<GeometryObject>();

        private DirectShapeType(Document document) : base(document) { }

        public static DirectShapeType Create(Document document, string name, ElementId categoryId)
        {
            DirectShapeType directShapeType = new DirectShapeType(document);
            directShapeType.CategoryId = categoryId;
            document.AddElement(directShapeType);
            directShapeType.Name = name;
            return directShapeType;
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Document.CheckModifiable();
            m_Shape = new List<GeometryObject>(shape);
        }

        public override GeometryElement get_Geometry(Options options) => new GeometryElement(m_Shape);
    }

    public class DirectShape : Element
    {
        private List<GeometryObject> m_Shape = new List<GeometryObject>();

        private DirectShape(Document document, ElementId categoryId) : base(document)
        {
            CategoryId = categoryId;
        }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            DirectShape directShape = new DirectShape(document, categoryId);
            document.AddElement(directShape);
            return directShape;
        }

        public static DirectShape CreateElementInstance(Document document, ElementId typeId, ElementId categoryId, string definitionId, Transform transform)
        {
            DirectShapeType directShapeType = document.GetElement(typeId) as DirectShapeType;
            if (directShapeType == null)
                throw new Exceptions.ArgumentException("typeId is not a DirectShapeType.");
            DirectShape directShape = CreateElement(document, categoryId);
            directShape.TypeId = typeId;
            directShape.m_Shape.Add(new GeometryInstance(transform));
            return directShape;
        }

        public static IList<GeometryObject> CreateGeometryInstance(Document document, string definitionId, Transform transform)
        {
            ElementId typeId = DirectShapeLibrary.GetDirectShapeLibrary(document).FindDefinitionType(definitionId);
            DirectShapeType directShapeType = document.GetElement(typeId) as DirectShapeType;
            if (directShapeType == null)
                throw new Exceptions.ArgumentException("No definition type is registered for " + definitionId + ".");
            return new List<GeometryObject> { new GeometryInstance(transform) };
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Document.CheckModifiable();
            m_Shape = new List<GeometryObject>(shape);
        }

        public override GeometryElement get_Geometry(Options options) => new GeometryElement(m_Shape);
    }

    public class DirectShapeLibrary
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, DirectShapeLibrary> s_Libraries = new System.Runtime.CompilerServices.ConditionalWeakTable<Document, DirectShapeLibrary>();
        private readonly Dictionary<string, ElementId> m_DefinitionTypes = new Dictionary<string, ElementId>();

        public static DirectShapeLibrary GetDirectShapeLibrary(Document document) => s_Libraries.GetValue(document, d => new DirectShapeLibrary());

        public void AddDefinitionType(string id, ElementId typeId)
        {
            m_DefinitionTypes[id] = typeId;
        }

        public ElementId FindDefinitionType(string id) => m_DefinitionTypes.TryGetValue(id, out ElementId typeId) ? typeId : ElementId.InvalidElementId;
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type m_Type;

        public ElementClassFilter(Type type)
        {
            m_Type = type;
        }

        internal override bool Passes(Element element) => m_Type.IsInstanceOfType(element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory m_Category;

        public ElementCategoryFilter(BuiltInCategory category)
        {
            m_Category = category;
        }

        internal override bool Passes(Element element) => element.Category != null && element.Category.BuiltInCategory == m_Category;
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly ElementFilter m_First;
        private readonly ElementFilter m_Second;

        public LogicalAndFilter(ElementFilter first, ElementFilter second)
        {
            m_First = first;
            m_Second = second;
        }

        internal override bool Passes(Element element) => m_First.Passes(element) && m_Second.Passes(element);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> m_Elements;

        public FilteredElementCollector(Document document)
        {
            m_Elements = document.Elements;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            m_Elements = m_Elements.Where(filter.Passes).ToList();
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));

        public IList<Element> ToElements() => m_Elements.ToList();

        public IEnumerator<Element> GetEnumerator() => m_Elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Transaction : IDisposable
    {
        private readonly Document m_Document;
        private Dictionary<ElementId, Element> m_Snapshot;

        public Transaction(Document document, string name)
        {
            m_Document = document;
        }

        public void Start()
        {
            if (m_Document.ActiveTransaction != null)
                throw new Exceptions.InvalidOperationException("A transaction is already open in this document.");
            m_Snapshot = new Dictionary<ElementId, Element>(m_Document.ElementsById);
            m_Document.ActiveTransaction = this;
        }

        public void Commit()
        {
            end();
        }

        /// <summary>
        /// Undoes the elements added and deleted since Start.
        /// </summary>
        public void RollBack()
        {
            m_Document.ElementsById = m_Snapshot;
            end();
        }

        private void end()
        {
            if (m_Document.ActiveTransaction != this)
                throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            m_Document.ActiveTransaction = null;
        }

        public void Dispose()
        {
            if (m_Document.ActiveTransaction == this)
                RollBack();
        }
    }

    public class Document
    {
        private long m_NextId = 1;

        public Document(Application application, string pathName, bool isFamilyDocument = false)
        {
            Application = application;
            PathName = pathName;
            IsFamilyDocument = isFamilyDocument;
            if (isFamilyDocument)
            {
                OwnerFamily = new Family(this);
                OwnerFamily.Id = new ElementId(0L);
                // The stand-in can't read a template, so every family starts as a Generic Model.
                OwnerFamily.CategoryId = new ElementId(BuiltInCategory.OST_GenericModel);
            }
            Create = new Creation.Document(this);
        }

        public Application Application { get; }
        public string PathName { get; set; }
        public bool IsModelInCloud => false;
        public bool IsFamilyDocument { get; }
        public Family OwnerFamily { get; }
        public Settings Settings { get; } = new Settings();
        public ProjectLocation ActiveProjectLocation { get; set; } = new ProjectLocation(Transform.Identity);
        public Creation.Document Create { get; }
        public bool IsModifiable => ActiveTransaction != null;

        /// <summary>
        /// The failures posted to this document, in the order posted; the host shows them to the user.
        /// </summary>
        public IList<FailureMessage> PostedFailures { get; } = new List<FailureMessage>();

        internal Transaction ActiveTransaction { get; set; }
        internal Dictionary<ElementId, Element> ElementsById { get; set; } = new Dictionary<ElementId, Element>();
        internal IEnumerable<Element> Elements => ElementsById.Values;

        internal void CheckModifiable()
        {
            if (!IsModifiable)
                throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        internal void AddElement(Element element)
        {
            CheckModifiable();
            element.Id = new ElementId(m_NextId++);
            ElementsById[element.Id] = element;
        }

        public Element GetElement(ElementId id) => id != null && ElementsById.TryGetValue(id, out Element element) ? element : null;

        public ICollection<ElementId> Delete(ElementId id)
        {
            CheckModifiable();
            if (!ElementsById.Remove(id))
                throw new Exceptions.ArgumentException("The element does not exist in the document.");
            return new List<ElementId> { id };
        }

        public void PostFailure(FailureMessage failure)
        {
            PostedFailures.Add(failure);
        }

        /// <summary>
        /// Loads this family document into targetDocument as a family with one type that holds this
        /// document's geometry. Revit opens its own transaction for it, so the target must have none.
        /// </summary>
        public Family LoadFamily(Document targetDocument)
        {
            if (!IsFamilyDocument)
                throw new Exceptions.InvalidOperationException("This document is not a family document.");
            if (targetDocument.IsModifiable)
                throw new Exceptions.InvalidOperationException("The target document is in a transaction.");
            List<GeometryObject> geometry = Elements.SelectMany(e => e.get_Geometry(new Options())).ToList();
            Transaction transaction = new Transaction(targetDocument, "LoadFamily");
            transaction.Start();
            Family family = new Family(targetDocument);
            family.CategoryId = OwnerFamily.CategoryId;
            targetDocument.AddElement(family);
            family.Name = "Family" + family.Id;
            FamilySymbol symbol = new FamilySymbol(targetDocument, family, geometry);
            targetDocument.AddElement(symbol);
            symbol.Name = family.Name;
            transaction.Commit();
            return family;
        }

        public bool Close(bool saveModified)
        {
            return true;
        }
    }

    public enum DisplayStyle
    {
        Wireframe,
        HLR,
        Shading,
        ShadingWithEdges,
        Rendering,
        Realistic,
        FlatColors
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public class Document
    {
        private readonly DB.Document m_Document;

        internal Document(DB.Document document)
        {
            m_Document = document;
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (!symbol.IsActive)
                throw new Exceptions.ArgumentException("The symbol is not active.");
            FamilyInstance familyInstance = new FamilyInstance(m_Document, symbol, location, level);
            m_Document.AddElement(familyInstance);
            return familyInstance;
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) => NewFamilyInstance(location, symbol, null, structuralType);
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural,
        Beam,
        Brace,
        Column,
        Footing,
        UnknownFraming
    }
}
