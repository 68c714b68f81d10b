/*
 * Loads toolbar and tree icons from images embedded in the assembly and hands them out through a
 * lazily created single instance. The constructor decodes every image up front, and each property
 * just returns its stored bitmap. Four of the images are also keyed by element name, so
 * IconFromElement can pick one from a string. All bitmaps are built by loadBitmapImage, which
 * reads a manifest resource stream and can fix the decode size.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Collections.Generic;

namespace ZenteVel.RevitPlugin
{
    internal class IconProvider
    {
        /// <summary>
        /// The four element icons are loaded with resize off. Their 32 by 32 arguments are
        /// therefore ignored, and they decode at the image's own size.
        /// </summary>
        private BitmapImage siteIcon;
        private BitmapImage buildingIcon;
        private BitmapImage buildingStoryIcon;
        private BitmapImage spaceIcon;
        private BitmapImage linkMeshModelIcon;
        private BitmapImage showAllIcon;
        private BitmapImage hideAllIcon;
        private BitmapImage downloadSampleDataIcon;
        private BitmapImage downloadZenteVelIcon;
        private BitmapImage settingsIcon;
        private BitmapImage addToDocumentIcon;
        private BitmapImage convertToFamilyIcon;
        private BitmapImage refreshViewIcon;
        private BitmapImage showDockingPanelIcon;
        private BitmapImage hideDockingPanelIcon;
        private BitmapImage resetTransformIcon;
        private BitmapImage exportTransformIcon;
        private BitmapImage importTransformIcon;

        /// <summary>
        /// Prefix for manifest resource names; for example, "Site_2.png" is looked up as this
        /// prefix followed by "Site_2.png".
        /// </summary>
        private const string resourcePath = "ZenteVel.RevitPlugin.Resources.Images.";

        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so concurrent first reads of Instance
        /// build only one provider.
        /// </summary>
        private static readonly Lazy<IconProvider> lazy =
            new Lazy<IconProvider>(() => { return new IconProvider(); });
        public static IconProvider Instance { get { return lazy.Value; } }

        /// <summary>
        /// Maps element keys to bitmaps that the matching properties also return; both hand out the
        /// same objects.
        /// </summary>
        private Dictionary<string, BitmapImage> m_ElementBitmapImages = new Dictionary<string, BitmapImage>();

        private IconProvider()
        {
            siteIcon = loadBitmapImage("Site_2.png", false, 32, 32);
            buildingIcon = loadBitmapImage("Building_2.png", false, 32, 32);
            buildingStoryIcon = loadBitmapImage("Story_2.png", false, 32, 32);
            spaceIcon = loadBitmapImage("Space_2.png", false, 32, 32);
            // These four keys are the only strings IconFromElement recognises; any other key
            // yields null.
            m_ElementBitmapImages["setSite"] = siteIcon;
            m_ElementBitmapImages["setBuilding"] = buildingIcon;
            m_ElementBitmapImages["setBuildingStorey"] = buildingStoryIcon;
            m_ElementBitmapImages["setSpace"] = spaceIcon;

            linkMeshModelIcon = loadBitmapImage("LinkMeshModel.png", true, 24, 24);
            showAllIcon = loadBitmapImage("ShowAll.png", true, 24, 24);
            hideAllIcon = loadBitmapImage("HideAll.png", true, 24, 24);
            // No flag is passed, so resize defaults to false and this icon keeps its native pixel
            // size.
            downloadSampleDataIcon = loadBitmapImage("DownloadSampleData.png");
            // Decoded to 32 by 31 pixels, unlike the square sizes used elsewhere.
            downloadZenteVelIcon = loadBitmapImage("DownloadZenteVel.png", true, 32, 31);
            // Resize is on with the default sizes, so this icon is decoded to 32 by 32.
            settingsIcon = loadBitmapImage("Settings.png", true);
            addToDocumentIcon = loadBitmapImage("AddToDocument.png", true);
            convertToFamilyIcon = loadBitmapImage("ConvertToFamily.png", true, 24, 24);
            refreshViewIcon = loadBitmapImage("RefreshView.png", true);
            showDockingPanelIcon = loadBitmapImage("ShowPanel.png", true);
            hideDockingPanelIcon = loadBitmapImage("HidePanel.png", true);
            resetTransformIcon = loadBitmapImage("ResetTransform.png", true);
            importTransformIcon = loadBitmapImage("ImportTransform.png", true);
            exportTransformIcon = loadBitmapImage("ExportTransform.png", true);
        }

        public BitmapImage ResetTransformIcon
        {
            get
            {
                return resetTransformIcon;
            }
        }

        public BitmapImage ImportTransformIcon
        {
            get
            {
                return importTransformIcon;
            }
        }

        public BitmapImage ExportTransformIcon
        {
            get
            {
                return exportTransformIcon;
            }
        }

        public BitmapImage ShowDockingPanelIcon
        {
            get
            {
                return showDockingPanelIcon;
            }
        }

        public BitmapImage HideDockingPanelIcon
        {
            get
            {
                return hideDockingPanelIcon;
            }
        }

        public BitmapImage RefreshViewIcon
        {
            get
            {
                return refreshViewIcon;
            }
        }

        public BitmapImage ConvertToFamilyIcon
        {
            get
            {
                return convertToFamilyIcon;
            }
        }

        public BitmapImage AddToDocumentIcon
        {
            get
            {
                return addToDocumentIcon;
            }
        }

        public BitmapImage SettingsIcon
        {
            get
            {
                return settingsIcon;
            }
        }

        public BitmapImage SiteIcon
        {
            get
            {
                return siteIcon;
            }
        }

        public BitmapImage BuildingIcon
        {
            get
            {
                return buildingIcon;
            }
        }

        public BitmapImage BuildingStoryIcon
        {
            get
            {
                return buildingStoryIcon;
            }
        }

        public BitmapImage SpaceIcon
        {
            get
            {
                return spaceIcon;
            }
        }

        public BitmapImage LinkMeshModelIcon
        {
            get
            {
                return linkMeshModelIcon;
            }
        }

        public BitmapImage ShowAllIcon
        {
            get
            {
                return showAllIcon;
            }
        }

        public BitmapImage HideAllIcon
        {
            get
            {
                return hideAllIcon;
            }
        }

        public BitmapImage DownloadSampleDataIcon
        {
            get
            {
                return downloadSampleDataIcon;
            }
        }

        public BitmapImage DownloadZenteVelIcon
        {
            get
            {
                return downloadZenteVelIcon;
            }
        }

        /// <summary>
        /// A null element skips the lookup, and an unknown key leaves image null through
        /// TryGetValue, so callers must handle a null result.
        /// </summary>
        public BitmapImage IconFromElement(string element)
        {
            BitmapImage image = null;
            if (element != null)
            {
                m_ElementBitmapImages.TryGetValue(element, out image);
            }
            return image;
        }

        private BitmapImage loadBitmapImage(string filename, bool resize=false, int decodePixelWidth=32, int decodePixelHeight=32)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath + filename);
            BitmapImage bitmapImage = new BitmapImage();
            // The decode size and StreamSource have to be set between BeginInit and EndInit,
            // because a BitmapImage rejects these changes after initialization.
            bitmapImage.BeginInit();
            if (resize)
            {
                // Setting both width and height forces that exact decoded size, which can change
                // the aspect ratio.
                bitmapImage.DecodePixelWidth = decodePixelWidth;
                bitmapImage.DecodePixelHeight = decodePixelHeight;
            }
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();
            return bitmapImage;
        }
    }
}
