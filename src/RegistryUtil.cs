/*
 * Reads and writes the plugin's user settings as registry values under the current user hive,
 * through a single lazily created instance. Booleans are kept as DWORD 0 or 1 and text as strings.
 * Each getter checks the stored type and treats a missing or mistyped value as its default. The
 * defaults differ: UseDirectShapeCategory reads false when absent, while ReplaceElement and
 * ShowEmptyLayers read true. Each dialog's settings live in their own subkey, while
 * ShowEmptyLayers and VersionChecker's check time sit on the application key itself.
 */
using System;
using Microsoft.Win32;

namespace ZenteVel.RevitPlugin
{
    internal class RegistryUtil
    {
        //actually a boolean - but registry may not have one of those
        const int FALSE = 0;
        const int TRUE = 1;

        /// <summary>
        /// Lazy&lt;T&gt; creates the instance on the first use of Instance, and by default only
        /// once even when several threads ask at the same time.
        /// </summary>
        private static readonly Lazy<RegistryUtil> lazy = new Lazy<RegistryUtil>(() => new RegistryUtil());

        private RegistryUtil() { }

        public static RegistryUtil Instance
        {
            get
            {
                return lazy.Value;
            }
        }
        private const string applicationKeyPath = @"HKEY_CURRENT_USER\SOFTWARE\Zentevel Limited\ZenteVelRevitPlugin";
        public string ApplicationKeyPath
        {
            get
            {
                return applicationKeyPath;
            }
        }
        /// <summary>
        /// Registry.SetValue creates this subkey if it is missing, so the setters need no setup
        /// step.
        /// </summary>
        private const string convertToFamilyDialogKeyPath = applicationKeyPath + @"\ConvertToFamilyDialog";
        const string familyTemplateKey = "FamilyTemplateFile";
        const string useDirectShapeCategoryKey = "UseDirectShapeCategory";
        const string replaceElementKey = "ReplaceElement";

        public string FamilyTemplateFile
        {
            get
            {
                object familyTemplateFile = Registry.GetValue(convertToFamilyDialogKeyPath, familyTemplateKey, null);
                // Anything that is not a string, including a missing value, yields null.
                if (familyTemplateFile != null && familyTemplateFile.GetType() == typeof(string))
                {
                    return (familyTemplateFile as string);
                }
                return null;
            }
            set
            {
                Microsoft.Win32.Registry.SetValue(convertToFamilyDialogKeyPath, familyTemplateKey, value, RegistryValueKind.String);
            }
        }
        public bool UseDirectShapeCategory
        {
            get
            {
                object useDirectShapeCategory = Registry.GetValue(convertToFamilyDialogKeyPath, useDirectShapeCategoryKey, null);
                // True only for a stored DWORD that is non-zero; a missing or differently typed
                // value means false.
                return (useDirectShapeCategory != null && useDirectShapeCategory.GetType() == typeof(int) && (int)useDirectShapeCategory != FALSE);
            }
            set
            {
                Microsoft.Win32.Registry.SetValue(convertToFamilyDialogKeyPath, useDirectShapeCategoryKey, (value ? TRUE : FALSE), RegistryValueKind.DWord);
            }
        }

        public bool ReplaceElement
        {
            get
            {
                object replaceElement = Registry.GetValue(convertToFamilyDialogKeyPath, replaceElementKey, null);
                // The reverse default: only a stored DWORD of exactly 0 gives false, so a missing
                // value means true.
                return (replaceElement == null || replaceElement.GetType() != typeof(int) || (int)replaceElement != FALSE);
            }
            set
            {
                Microsoft.Win32.Registry.SetValue(convertToFamilyDialogKeyPath, replaceElementKey, (value ? TRUE : FALSE), RegistryValueKind.DWord);
            }
        }

        const string coordinationModelDialogKeyPath = applicationKeyPath + @"\CoordinationModelDialog";
        const string prfDirectoryKey = "PrfDirectory";
        const string positioningKey = "Positioning";

        public string PrfDirectory
        {
            get
            {
                object prfDirValue = Registry.GetValue(coordinationModelDialogKeyPath, prfDirectoryKey, null);
                if (prfDirValue != null && prfDirValue.GetType() == typeof(string))
                {
                    return prfDirValue as string;
                }
                return null;
            }
            set
            {
                Microsoft.Win32.Registry.SetValue(coordinationModelDialogKeyPath, prfDirectoryKey, value, RegistryValueKind.String);
            }
        }

        public PositioningEnum Positioning
        {
            get
            {
                // Returned when no string is stored. The stored text is the enum name, since a
                // value written as RegistryValueKind.String is stored in its string form, and
                // Enum.TryParse reads that name back.
                PositioningEnum positioningEnum = PositioningEnum.BySharedCoordinates;
                object positioningValue = Registry.GetValue(coordinationModelDialogKeyPath, positioningKey, null);
                if (positioningValue != null && positioningValue.GetType() == typeof(string))
                {
                    Enum.TryParse(positioningValue as string, out positioningEnum);
                }
                return positioningEnum;
            }
            set
            {
                Microsoft.Win32.Registry.SetValue(coordinationModelDialogKeyPath, positioningKey, value, RegistryValueKind.String);
            }
        }

        const string showEmptyLayersKey = "ShowEmptyLayers";
        public bool ShowEmptyLayers
        {
            get
            {
                // Uses the application key rather than a dialog subkey; like ReplaceElement, it
                // reads true unless a DWORD 0 is stored.
                object showEmptyLayers = Registry.GetValue(ApplicationKeyPath, showEmptyLayersKey, null);
                return (showEmptyLayers == null || showEmptyLayers.GetType() != typeof(int) || (int)showEmptyLayers != FALSE);
            }
            set
            {
                Microsoft.Win32.Registry.SetValue(ApplicationKeyPath, showEmptyLayersKey, (value ? TRUE : FALSE), RegistryValueKind.DWord);
            }
        }
    }
}
