using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// The Revit model categories a layer can be mapped to, by the name the user sees.
    /// </summary>
    internal class BuiltInCategoryMapper
    {
        private static readonly Lazy<BuiltInCategoryMapper> lazy =
            new Lazy<BuiltInCategoryMapper>(() => new BuiltInCategoryMapper());

        public static BuiltInCategoryMapper Instance
        {
            get { return lazy.Value; }
        }

        private SortedDictionary<string, BuiltInCategory> m_Categories = new SortedDictionary<string, BuiltInCategory>
        {
            { "Casework", BuiltInCategory.OST_Casework },
            { "Ceilings", BuiltInCategory.OST_Ceilings },
            { "Columns", BuiltInCategory.OST_Columns },
            { "Curtain Panels", BuiltInCategory.OST_CurtainWallPanels },
            { "Curtain Wall Mullions", BuiltInCategory.OST_CurtainWallMullions },
            { "Doors", BuiltInCategory.OST_Doors },
            { "Electrical Equipment", BuiltInCategory.OST_ElectricalEquipment },
            { "Electrical Fixtures", BuiltInCategory.OST_ElectricalFixtures },
            { "Floors", BuiltInCategory.OST_Floors },
            { "Furniture", BuiltInCategory.OST_Furniture },
            { "Generic Models", BuiltInCategory.OST_GenericModel },
            { "Lighting Fixtures", BuiltInCategory.OST_LightingFixtures },
            { "Mass", BuiltInCategory.OST_Mass },
            { "Mechanical Equipment", BuiltInCategory.OST_MechanicalEquipment },
            { "Parking", BuiltInCategory.OST_Parking },
            { "Planting", BuiltInCategory.OST_Planting },
            { "Plumbing Fixtures", BuiltInCategory.OST_PlumbingFixtures },
            { "Railings", BuiltInCategory.OST_StairsRailing },
            { "Ramps", BuiltInCategory.OST_Ramps },
            { "Roofs", BuiltInCategory.OST_Roofs },
            { "Site", BuiltInCategory.OST_Site },
            { "Specialty Equipment", BuiltInCategory.OST_SpecialityEquipment },
            { "Stairs", BuiltInCategory.OST_Stairs },
            { "Structural Columns", BuiltInCategory.OST_StructuralColumns },
            { "Structural Foundations", BuiltInCategory.OST_StructuralFoundation },
            { "Structural Framing", BuiltInCategory.OST_StructuralFraming },
            { "Topography", BuiltInCategory.OST_Topography },
            { "Walls", BuiltInCategory.OST_Walls },
            { "Windows", BuiltInCategory.OST_Windows }
        };

        private BuiltInCategoryMapper() { }

        public ICollection<string> RevitCategories
        {
            get { return m_Categories.Keys; }
        }

        /// <summary>
        /// False for a null name or one that is not offered.
        /// </summary>
        internal bool TryGetBuiltInCategory(string revitCategory, out BuiltInCategory builtInCategory)
        {
            builtInCategory = BuiltInCategory.OST_GenericModel;
            return revitCategory != null && m_Categories.TryGetValue(revitCategory, out builtInCategory);
        }
    }
}
