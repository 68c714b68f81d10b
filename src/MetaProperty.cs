/*
 * Pairs a property name with one value of a supported type, stored as an object. The constructor
 * overloads limit which types can be stored, and ToString renders the value.
 */
using System;

namespace ZenteVel.RevitPlugin
{
  public class MetaProperty
  {

    public MetaProperty(string propertyName, int val)
    {
      m_PropertyName = propertyName;
      // Value types are boxed here, so the stored object keeps its original type; 5u stays a uint
      // rather than becoming an int.
      m_Value = val;
    }

    public MetaProperty(string propertyName, uint val)
    {
      m_PropertyName = propertyName;
      m_Value = val;
    }

    public MetaProperty(string propertyName, long val)
    {
      m_PropertyName = propertyName;
      m_Value = val;
    }

    public MetaProperty(string propertyName, bool val)
    {
      m_PropertyName = propertyName;
      m_Value = val;
    }

    public MetaProperty(string propertyName, string val)
    {
      m_PropertyName = propertyName;
      m_Value = val;
    }

    public MetaProperty(string propertyName, float val)
    {
      m_PropertyName = propertyName;
      m_Value = val;
    }

    public MetaProperty(string propertyName, double val)
    {
      m_PropertyName = propertyName;
      m_Value = val;
    }

    public MetaProperty(string propertyName, Guid val)
    {
      m_PropertyName = propertyName;
      m_Value = val;
    }

    public MetaProperty(string propertyName, Vector3d val)
    {
      m_PropertyName = propertyName;
      m_Value = val;
    }

    public MetaProperty(string propertyName, Matrix4d val)
    {
      m_PropertyName = propertyName;
      m_Value = val;
    }

    public MetaProperty(string propertyName, Vector2d val)
    {
      m_PropertyName = propertyName;
      m_Value = val;
    }

    public string Name => m_PropertyName;

    public override string ToString()
    {
      // Delegates to the stored value's ToString, so numbers format with the current culture and
      // may print 1.5 as 1,5. Vector2d, Vector3d and Matrix4d define no ToString here, so they
      // render as their type name.
      return m_Value.ToString();
    }

    private string m_PropertyName;
    private Object m_Value;
  }
}
