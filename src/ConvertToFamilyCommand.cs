using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Turns each selected object that Add To Document made into a loaded family with one placed
    /// instance.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ConvertToFamilyCommand : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApplication = commandData.Application;
            Document document = uiApplication.ActiveUIDocument.Document;
            foreach (DirectShape directShape in getAddedObjects(uiApplication.ActiveUIDocument))
            {
                ConvertToFamilyDialog convertToFamilyDialog = new ConvertToFamilyDialog();
                WindowInteropHelper helper = new WindowInteropHelper(convertToFamilyDialog);
                helper.Owner = uiApplication.MainWindowHandle;
                convertToFamilyDialog.Description = "Convert \"" + directShape.Name + "\" to a family.";
                convertToFamilyDialog.RevitCategory = directShape.Category.Name;
                convertToFamilyDialog.DefaultFamilyTemplatePath = uiApplication.Application.FamilyTemplatePath;
                convertToFamilyDialog.AllFamilyNames = new FilteredElementCollector(document).OfClass(typeof(Family)).Select(family => family.Name).ToList();
                convertToFamilyDialog.Levels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy(level => level.Elevation);
                convertToFamilyDialog.FamilyName = directShape.Name;
                bool? result = convertToFamilyDialog.ShowDialog();
                if (result != true)
                    continue;

                ConvertToFamily(document, directShape, convertToFamilyDialog.FamilyTemplateFile, convertToFamilyDialog.FamilyName, convertToFamilyDialog.SelectedLevel, convertToFamilyDialog.UseDirectShapeCategory, convertToFamilyDialog.ReplaceElement);
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// The family holds the object's geometry as it stands in the document, so its instance is
        /// placed at the origin to stand where the object was.
        /// </summary>
        internal static FamilyInstance ConvertToFamily(Document document, DirectShape directShape, string familyTemplateFile, string familyName, Level level, bool useDirectShapeCategory, bool replaceElement)
        {
            Document familyDocument = document.Application.NewFamilyDocument(familyTemplateFile);
            using (Transaction transaction = new Transaction(familyDocument, "ConvertToFamily"))
            {
                transaction.Start();
                if (useDirectShapeCategory)
                    familyDocument.OwnerFamily.FamilyCategory = familyDocument.Settings.Categories.get_Item(directShape.Category.BuiltInCategory);
                DirectShape familyShape = DirectShape.CreateElement(familyDocument, familyDocument.OwnerFamily.FamilyCategory.Id);
                familyShape.SetShape(directShape.get_Geometry(new Options()).ToList());
                transaction.Commit();
            }
            Family family = familyDocument.LoadFamily(document);
            familyDocument.Close(false);

            FamilyInstance familyInstance;
            using (Transaction transaction = new Transaction(document, "ConvertToFamily"))
            {
                transaction.Start();
                family.Name = familyName;
                FamilySymbol familySymbol = document.GetElement(family.GetFamilySymbolIds().First()) as FamilySymbol;
                familySymbol.Activate();
                if (level == null)
                    familyInstance = document.Create.NewFamilyInstance(XYZ.Zero, familySymbol, StructuralType.NonStructural);
                else
                    familyInstance = document.Create.NewFamilyInstance(XYZ.Zero, familySymbol, level, StructuralType.NonStructural);
                if (replaceElement)
                    document.Delete(directShape.Id);
                transaction.Commit();
            }
            return familyInstance;
        }

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return applicationData.ActiveUIDocument != null && getAddedObjects(applicationData.ActiveUIDocument).Count > 0;
        }

        /// <summary>
        /// Objects added by Add To Document carry the product name as their ApplicationId.
        /// </summary>
        private static List<DirectShape> getAddedObjects(UIDocument uiDocument)
        {
            List<DirectShape> addedObjects = new List<DirectShape>();
            foreach (ElementId id in uiDocument.Selection.GetElementIds())
            {
                DirectShape directShape = uiDocument.Document.GetElement(id) as DirectShape;
                if (directShape != null && directShape.ApplicationId == AssemblyUtil.Instance.Product)
                    addedObjects.Add(directShape);
            }
            return addedObjects;
        }
    }
}
