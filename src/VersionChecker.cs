/*
 * Checks at most once a day whether a newer plugin release is published and, if so, offers it in
 * an UpgradeVersionDialog. CheckForUpdatedVersion first asks upgradeCheckRequired, which compares
 * the time stored in the registry with now. It then downloads a small XML file, compares its four
 * version fields with the running assembly's version through newerVersionAvailable, and shows the
 * dialog. The check time is stored only after the dialog has been shown, so when no newer version
 * is found the next call fetches again. Download and parse failures end the check silently.
 */
using System.Net;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;
using System.Xml;
using System;

namespace ZenteVel.RevitPlugin
{
    public class VersionChecker
    {
        public VersionChecker()
        {

        }

        public void CheckForUpdatedVersion(Window parent)
        {
            if (upgradeCheckRequired())
            {
                XmlDocument xmlDoc = new XmlDocument();
                try
                {
                    var request = WebRequest.Create("https://downloads.example/revit_plugin/RevitPlugin_Version.xml") as HttpWebRequest;
                    // The 2000 ms timeout keeps a slow or unreachable server from holding up the
                    // caller for long.
                    request.Timeout = 2000;
                    using var response = request.GetResponse() as HttpWebResponse;
                    using XmlTextReader reader = new XmlTextReader(response.GetResponseStream());
                    // With no resolver, the reader does not fetch DTDs or other external resources
                    // named by the document.
                    reader.XmlResolver = null;
                    xmlDoc.Load(reader);
                }
                catch (WebException)
                {
                    //Timeout or page doesn't exist - don't message the user
                    return;
                }
                catch
                {
                    return;
                }

                XmlElement root = xmlDoc.DocumentElement;
                if (newerVersionAvailable(root))
                {
                    string downloadPageUrl = "";
                    // getValue leaves the empty default in place when a tag is missing or
                    // repeated.
                    getValue(root, "downloadPageUrl", ref downloadPageUrl);

                    string majorVersion = "", minorVersion = "", revisionVersion = "", buildVersion = "";
                    getValue(root, "majorVersion", ref majorVersion);
                    getValue(root, "minorVersion", ref minorVersion);
                    getValue(root, "revisionVersion", ref revisionVersion);
                    getValue(root, "buildVersion", ref buildVersion);

                    UpgradeVersionDialog upgradeDlog = new UpgradeVersionDialog(majorVersion + "." + minorVersion + "." + revisionVersion + "." + buildVersion, downloadPageUrl);
                    upgradeDlog.Owner = parent;
                    upgradeDlog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    upgradeDlog.ShowDialog();
                    updateUpgradeCheckTime();
                }
            }

        }

        public bool newerVersionAvailable(XmlElement root)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            int value = 0;
            if (getIntValue(root, "majorVersion", ref value))
            {
                if (value > version.Major)
                {
                    return true;
                }
                else if (value < version.Major)
                {
                    //latest version is older 
                    return false;
                }
            }
            else
            {
                return false;
            }

            //otherwise if it's equal - lets look at the minor version
            if (getIntValue(root, "minorVersion", ref value))
            {
                if (value > version.Minor)
                {
                    return true;
                }
                else if (value < version.Minor)
                {
                    //latest version is older 
                    return false;
                }
            }
            else
            {
                return false;
            }

            if (getIntValue(root, "revisionVersion", ref value))
            {
                if (value > version.Build)
                {
                    return true;
                }
                else if (value < version.Build)
                {
                    //latest version is older 
                    return false;
                }
            }
            else
            {
                return false;
            }

            if (getIntValue(root, "buildVersion", ref value))
            {
                if (value > version.Revision)
                {
                    return true;
                }
                else if (value < version.Revision)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return false;
        }

        public bool getValue(XmlElement element, string name, ref string value)
        {
            // GetElementsByTagName searches all descendants, so the tag must occur exactly once
            // anywhere under the root; the value is the text of the element's first child node.
            XmlNodeList nodes = element.GetElementsByTagName(name);
            if (nodes.Count != 1)
            {
                return false;
            }
            XmlNode node = nodes.Item(0);
            if (node == null)
            {
                return false;
            }
            value = node.FirstChild.Value;
            return true;
        }

        public bool getIntValue(XmlElement element, string name, ref int value)
        {
            string valueStr = "";
            if (getValue(element, name, ref valueStr))
            {
                // int.Parse throws on non-numeric text, and the exception is not caught here.
                value = int.Parse(valueStr);
                return true;
            }
            return false;
        }

        public bool upgradeCheckRequired()
        {
            // A missing key gives null, and a value not stored as a 64-bit integer fails the type
            // check; either way a check is due.
            object checkUpgradeTime = Registry.GetValue(RegistryUtil.Instance.ApplicationKeyPath, "CheckUpgradeTime", long.MinValue);
            if (checkUpgradeTime != null && checkUpgradeTime.GetType() == typeof(long))
            {
                DateTime checkupgrade = DateTime.FromBinary((long)checkUpgradeTime);
                double numDays = (DateTime.Now - checkupgrade).TotalDays;
                // Strictly more than one day: a check made 30 hours ago gives 1.25 and is due,
                // while one made 20 hours ago is not.
                return (numDays > 1);
            }
            return true;
        }

        public void updateUpgradeCheckTime()
        {
            DateTime now = DateTime.Now;
            // ToBinary keeps the DateTimeKind alongside the ticks, so FromBinary in
            // upgradeCheckRequired restores the same local time.
            long timeBinary = now.ToBinary();
            Microsoft.Win32.Registry.SetValue(RegistryUtil.Instance.ApplicationKeyPath, "CheckUpgradeTime", timeBinary, RegistryValueKind.QWord);
        }
    }
}
