/*
 * Wraps the Revit ElementId of a material so it can be passed to GetRevitSurfaces; the id is fixed
 * at construction.
 */
using Autodesk.Revit.DB;

namespace ZenteVel.RevitPlugin
{
  internal class RevitMaterial
  {
    public RevitMaterial(ElementId materialId)
    {
      m_MaterialId = materialId;
    }

    public ElementId MaterialId
    {
      get { return m_MaterialId; }
    }

    private ElementId m_MaterialId;
  }
}
