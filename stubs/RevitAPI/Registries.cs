// Stand-in for the Revit API (RevitAPI.dll): enums, updaters, failures, document events and the
// application. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        /// <summary>
        /// Only the names match Revit; members after the first just count up by one from here, so
        /// their numbers are not Revit's and must not be stored or compared with real ids.
        /// </summary>
        OST_Coordination_Model = -2001000,
        OST_GenericModel,
        OST_Casework,
        OST_Ceilings,
        OST_Columns,
        OST_CurtainWallPanels,
        OST_CurtainWallMullions,
        OST_Doors,
        OST_ElectricalEquipment,
        OST_ElectricalFixtures,
        OST_Floors,
        OST_Furniture,
        OST_LightingFixtures,
        OST_Mass,
        OST_MechanicalEquipment,
        OST_Parking,
        OST_Planting,
        OST_PlumbingFixtures,
        OST_StairsRailing,
        OST_Ramps,
        OST_Roofs,
        OST_Site,
        OST_SpecialityEquipment,
        OST_Stairs,
        OST_StructuralColumns,
        OST_StructuralFoundation,
        OST_StructuralFraming,
        OST_Topography,
        OST_Walls,
        OST_Windows
    }

    public enum BuiltInParameter
    {
        ELEM_NAME_PARAM,
        ELEM_TYPE_PARAM,
        ALL_MODEL_MARK
    }

    public enum ChangePriority
    {
        Annotations,
        DoorsOpeningsWindows,
        FloorsRoofsStructuralWalls,
        GridsLevelsReferencePlanes,
        MEPAccessoriesFittingsSegmentsWires,
        MEPCalculations,
        MEPFixtures,
        MEPSystems,
        Rooms,
        RoomsSpacesZones,
        Structure,
        Views
    }

    public class AddInId : IEquatable<AddInId>
    {
        public AddInId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }

        public bool Equals(AddInId other) => other != null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as AddInId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public class UpdaterId : IEquatable<UpdaterId>
    {
        public UpdaterId(AddInId addInId, Guid guid)
        {
            AddInId = addInId;
            Guid = guid;
        }

        public AddInId AddInId { get; }
        public Guid Guid { get; }

        public bool Equals(UpdaterId other) => other != null && other.Guid == Guid && other.AddInId.Equals(AddInId);
        public override bool Equals(object obj) => Equals(obj as UpdaterId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        string GetAdditionalInformation();
        ChangePriority GetChangePriority();
        UpdaterId GetUpdaterId();
        string GetUpdaterName();
    }

    /// <summary>
    /// What the host hands an updater after a change: the ids added, deleted and modified, and which
    /// of the registered change types the modifications triggered.
    /// </summary>
    public class UpdaterData
    {
        private readonly Document m_Document;
        private readonly ICollection<ElementId> m_Added;
        private readonly ICollection<ElementId> m_Deleted;
        private readonly ICollection<ElementId> m_Modified;
        private readonly ICollection<ChangeType> m_Triggered;

        public UpdaterData(Document document, ICollection<ElementId> added, ICollection<ElementId> deleted, ICollection<ElementId> modified, params ChangeType[] triggered)
        {
            m_Document = document;
            m_Added = added;
            m_Deleted = deleted;
            m_Modified = modified;
            m_Triggered = triggered;
        }

        public Document GetDocument() => m_Document;
        public ICollection<ElementId> GetAddedElementIds() => m_Added;
        public ICollection<ElementId> GetDeletedElementIds() => m_Deleted;
        public ICollection<ElementId> GetModifiedElementIds() => m_Modified;
        /// <summary>
        /// The triggered change types apply to every modified id alike here, whereas Revit reports
        /// each change per element.
        /// </summary>
        public bool IsChangeTriggered(ElementId id, ChangeType changeType) => m_Modified.Contains(id) && m_Triggered.Contains(changeType);
    }

    public static class UpdaterRegistry
    {
        private static readonly Dictionary<UpdaterId, IUpdater> s_Updaters = new Dictionary<UpdaterId, IUpdater>();
        private static readonly Dictionary<UpdaterId, List<object>> s_Triggers = new Dictionary<UpdaterId, List<object>>();

        public static void RegisterUpdater(IUpdater updater)
        {
            if (s_Updaters.ContainsKey(updater.GetUpdaterId()))
                throw new Exceptions.ArgumentException("The updater is already registered.");
            s_Updaters[updater.GetUpdaterId()] = updater;
            s_Triggers[updater.GetUpdaterId()] = new List<object>();
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            s_Updaters.Remove(id);
            s_Triggers.Remove(id);
        }

        public static bool IsUpdaterRegistered(UpdaterId id) => s_Updaters.ContainsKey(id);

        /// <summary>
        /// Triggers are only recorded in this stub; nothing ever calls Execute on a registered
        /// updater, unlike Revit, which runs it when a matching change is committed.
        /// </summary>
        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            triggers(id).Add((filter, change));
        }

        public static void AddTrigger(UpdaterId id, Document document, ICollection<ElementId> elementIds, ChangeType change)
        {
            triggers(id).Add((document, new List<ElementId>(elementIds), change));
        }

        private static List<object> triggers(UpdaterId id)
        {
            if (!s_Triggers.TryGetValue(id, out List<object> list))
                throw new Exceptions.ArgumentException("The updater is not registered.");
            return list;
        }
    }

    public enum FailureSeverity
    {
        None,
        Warning,
        Error,
        DocumentCorruption
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }
    }

    public class FailureDefinition
    {
        private static readonly Dictionary<Guid, FailureDefinition> s_Definitions = new Dictionary<Guid, FailureDefinition>();

        private readonly FailureSeverity m_Severity;
        private readonly string m_Description;

        private FailureDefinition(FailureSeverity severity, string description)
        {
            m_Severity = severity;
            m_Description = description;
        }

        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string description)
        {
            FailureDefinition definition = new FailureDefinition(severity, description);
            // A second definition with the same id silently replaces the first in this stub; Revit
            // rejects a duplicate id.
            s_Definitions[id.Guid] = definition;
            return definition;
        }
    }

    public class FailureMessage
    {
        private readonly FailureDefinitionId m_Id;
        private readonly List<ElementId> m_FailingElements = new List<ElementId>();

        public FailureMessage(FailureDefinitionId id)
        {
            m_Id = id;
        }

        public FailureDefinitionId GetFailureDefinitionId() => m_Id;

        public ICollection<ElementId> GetFailingElements() => m_FailingElements;

        public FailureMessage SetFailingElement(ElementId id)
        {
            m_FailingElements.Clear();
            m_FailingElements.Add(id);
            return this;
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public enum UndoOperation
    {
        TransactionCommitted,
        TransactionUndone,
        TransactionRedone
    }

    public class RevitAPIEventArgs : EventArgs
    {
    }

    public class DocumentOpenedEventArgs : RevitAPIEventArgs
    {
        public DocumentOpenedEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class DocumentClosingEventArgs : RevitAPIEventArgs
    {
        public DocumentClosingEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class DocumentSavingAsEventArgs : RevitAPIEventArgs
    {
        public DocumentSavingAsEventArgs(Document document, string pathName)
        {
            Document = document;
            PathName = pathName;
        }

        public Document Document { get; }
        public string PathName { get; }
    }

    public class LinkedResourceOpeningEventArgs : RevitAPIEventArgs
    {
    }

    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document m_Document;
        private readonly ICollection<ElementId> m_Added;
        private readonly ICollection<ElementId> m_Deleted;
        private readonly ICollection<ElementId> m_Modified;

        public DocumentChangedEventArgs(Document document, UndoOperation operation, ICollection<ElementId> added, ICollection<ElementId> deleted, ICollection<ElementId> modified)
        {
            m_Document = document;
            Operation = operation;
            m_Added = added;
            m_Deleted = deleted;
            m_Modified = modified;
        }

        public UndoOperation Operation { get; }
        public Document GetDocument() => m_Document;
        public ICollection<ElementId> GetAddedElementIds() => m_Added;
        public ICollection<ElementId> GetDeletedElementIds() => m_Deleted;
        public ICollection<ElementId> GetModifiedElementIds() => m_Modified;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB.Events;

    public class Application
    {
        public Application(string username, string familyTemplatePath)
        {
            Username = username;
            FamilyTemplatePath = familyTemplatePath;
        }

        public string Username { get; }
        public string FamilyTemplatePath { get; }

        public Document NewFamilyDocument(string templateFileName)
        {
            if (!System.IO.File.Exists(templateFileName))
                throw new Exceptions.ArgumentException("The family template file does not exist: " + templateFileName);
            // The template is only checked for existence and never read, so the new family
            // document holds nothing from it.
            return new Document(this, "", true);
        }
    }

    /// <summary>
    /// The application as it is handed to an add-in at start-up.
    /// </summary>
    public class ControlledApplication
    {
        public ControlledApplication(string versionNumber)
        {
            VersionNumber = versionNumber;
        }

        public string VersionNumber { get; }
        public string VersionName => "Autodesk Revit " + VersionNumber;
        /// <summary>
        /// Revit's build string has its own build-specific form, not the version number followed by
        /// ".0".
        /// </summary>
        public string VersionBuild => VersionNumber + ".0";

        /// <summary>
        /// None of these events is ever raised by this stub, so handlers attached here run only
        /// when test code invokes them.
        /// </summary>
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
        public event EventHandler<LinkedResourceOpeningEventArgs> LinkedResourceOpening;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

    }
}

namespace Autodesk.Revit.Attributes
{
    using Autodesk.Revit.DB;

    public enum TransactionMode
    {
        Manual,
        ReadOnly
    }

    public enum RegenerationOption
    {
        Manual
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option)
        {
            Option = option;
        }

        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>
    /// Here it derives from System.ArgumentException, so a catch of System.ArgumentException also
    /// catches it; in Revit these exceptions derive from Revit's own ApplicationException and are
    /// not caught that way.
    /// </summary>
    public class ArgumentException : System.ArgumentException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class InvalidOperationException : System.InvalidOperationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }
}
