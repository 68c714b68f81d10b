/*
 * Associates a Guid with a list of Revit geometry objects; the list passed in is stored as given,
 * not copied, so later changes to it show through Geometries.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZenteVel.RevitPlugin
{
  internal class RevitSurface
  {
    public RevitSurface(Guid guid, IList<GeometryObject> geometries)
    {
      m_Guid = guid;
      m_Geometries = geometries;
    }

    public IList<GeometryObject> Geometries => m_Geometries;

    public Guid Guid => m_Guid;

    private IList<GeometryObject> m_Geometries;
    private Guid m_Guid;
  }
}
