/*
 * A metadata table with fixed key names for software and file details, stored under dotted names
 * such as File.Version; getFileVersion reads that key and returns its value as text.
 */
namespace ZenteVel.RevitPlugin
{
  public class ZentevelMetaData : MetaDataTable
  {
    internal string getFileVersion()
    {
      // File.Version must have been set first, because getProperty returns null for a missing key.
      return getProperty(KEY_FILE_VERSION).ToString();
    }

    private const string KEY_SOFTWARE_NAME = "Software.Name";
    private const string KEY_SOFTWARE_VERSION = "Software.Version";
    private const string KEY_SOFTWARE_BUILDDATE = "Software.BuildDate";
    private const string KEY_SOFTWARE_COMPANY = "Software.Company";
    private const string KEY_SOFTWARE_LICENSE_VERSION = "Software.LicenseVersion";
    private const string KEY_SOFTWARE_LICENSE_SERIAL = "Software.LicenseSerial";
    private const string KEY_FILE_UUID = "File.UUID";
    private const string KEY_FILE_VERSION = "File.Version";
    private const string KEY_FILE_DATE_CREATED = "File.DateCreated";
    private const string KEY_FILE_DATE_LAST_MODIFIED = "File.DateLastModified";
  }
}
