/*
 * Resolves a per-user folder for this plugin under the local application data folder, named by the
 * assembly's company and product attributes. It creates that folder and caches the path in a
 * lazily created single instance, so later calls reuse it.
 */
using System;
using System.IO;

namespace ZenteVel.RevitPlugin
{
  internal class AppDataUtil
  {
    private string m_ProductAppDataDirectory;
    public static AppDataUtil Instance => lazy.Value;

    private AppDataUtil() { }

    private static readonly Lazy<AppDataUtil> lazy =
      new Lazy<AppDataUtil>(() => new AppDataUtil());

    public string GetOrCreateProductAppDataDirectory()
    {
      if (m_ProductAppDataDirectory == null)
      {
        // The base is the local application data folder, not the roaming one, so the result has
        // the form base\Company\Product.
        string roamingUserDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string companyName = AssemblyUtil.Instance.Company;
        string productName = AssemblyUtil.Instance.Product;

        string fullProductDir = Path.Combine(roamingUserDir, companyName);
        fullProductDir = Path.Combine(fullProductDir, productName);
        // CreateDirectory also creates the company folder and does nothing when the path already
        // exists, so repeated first calls across runs do not fail.
        Directory.CreateDirectory(fullProductDir);
        m_ProductAppDataDirectory = fullProductDir;
      }
      return m_ProductAppDataDirectory;
    }
  }
}
