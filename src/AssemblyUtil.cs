using System;
using System.Reflection;

namespace ZenteVel.RevitPlugin
{
  internal class AssemblyUtil
  {
    private static String GetAssemblyAttribute<T>(Func<T, string> value) where T : Attribute
    {
      // GetCustomAttribute returns null when the assembly lacks the attribute, and the selector
      // then reads a member of that null, so each property needs its attribute declared on the
      // assembly.
      T attr = (T)Attribute.GetCustomAttribute(
                  Assembly.GetExecutingAssembly(), typeof(T));
      return value.Invoke(attr);
    }

    public static AssemblyUtil Instance => lazy.Value;

    private AssemblyUtil() { }

    private static readonly Lazy<AssemblyUtil> lazy =
      new Lazy<AssemblyUtil>(() => new AssemblyUtil());

    public string Title
    {
      get
      {
        return GetAssemblyAttribute<AssemblyTitleAttribute>(a => a.Title);
      }
    }

    public string Company
    {
      get
      {
        return GetAssemblyAttribute<AssemblyCompanyAttribute>(a => a.Company);
      }
    }

    public string Product
    {
      get
      {
        return GetAssemblyAttribute<AssemblyProductAttribute>(a => a.Product);
      }
    }

    public string Copyright
    {
      get
      {
        return GetAssemblyAttribute<AssemblyCopyrightAttribute>(a => a.Copyright);
      }
    }
  }
}
