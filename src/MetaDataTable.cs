/*
 * Keeps named metadata values as MetaProperty objects keyed by name. Typed setProperty overloads
 * wrap a value and store it under its name. getProperty looks one up and returns null when the
 * name is null or not present.
 */
using System;
using System.Collections.Generic;

namespace ZenteVel.RevitPlugin
{
  public class MetaDataTable
  {

    public MetaDataTable()
    {
      m_Properties = new Dictionary<String, MetaProperty>();
    }

    internal void setProperty(string propName, int val)
    {
      // Indexer assignment replaces any existing entry, so setting a name twice keeps only the
      // last value, even if its type differs; a null name makes the dictionary throw.
      m_Properties[propName] = new MetaProperty(propName, val);
    }
    internal void setProperty(string propName, uint val)
    {
      m_Properties[propName] = new MetaProperty(propName, val);
    }
    internal void setProperty(string propName, long val)
    {
      m_Properties[propName] = new MetaProperty(propName, val);
    }
    internal void setProperty(string propName, bool val)
    {
      m_Properties[propName] = new MetaProperty(propName, val);
    }
    internal void setProperty(string propName, string val)
    {
      m_Properties[propName] = new MetaProperty(propName, val);
    }
    internal void setProperty(string propName, float val)
    {
      m_Properties[propName] = new MetaProperty(propName, val);
    }
    internal void setProperty(string propName, double val)
    {
      m_Properties[propName] = new MetaProperty(propName, val);
    }
    internal void setProperty(string propName, Vector3d val)
    {
      m_Properties[propName] = new MetaProperty(propName, val);
    }
    internal void setProperty(string propName, Matrix4d val)
    {
      m_Properties[propName] = new MetaProperty(propName, val);
    }
    internal void setProperty(string propName, Vector2d val)
    {
      m_Properties[propName] = new MetaProperty(propName, val);
    }
    internal void setProperty(string propName, Guid val)
    {
      m_Properties[propName] = new MetaProperty(propName, val);
    }

    /// <summary>
    /// The null check avoids the ArgumentNullException that TryGetValue would throw for a null key.
    /// </summary>
    public MetaProperty getProperty(string propName)
    {
      MetaProperty prop = null;
      if (propName != null)
      {
        m_Properties.TryGetValue(propName, out prop);
      }
      return prop;
    }

    /// <summary>
    /// Protected so that derived tables such as ZentevelMetaData use the same storage; keys compare
    /// with the default ordinal, case-sensitive string comparer.
    /// </summary>
    protected Dictionary<String, MetaProperty> m_Properties = null;
  }
}
