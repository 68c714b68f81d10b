/*
 * Encodes and decodes a coordination model's settings in a DirectShape's ApplicationDataId string
 * as four fields split by '|': a file path that may be followed by '*' and a path relative to the
 * Revit document's folder, a file type enum name, a positioning enum name, and a '?'-separated
 * list of visible node ids. Each Persist method reads the current string, replaces its own part,
 * carries the other fields over and returns the new string without writing it to the element. The
 * Restore methods split the same layout back apart and fill in defaults for missing or unparsable
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using ZenteVel.RevitPlugin.Prf;
using System.IO;

namespace ZenteVel.RevitPlugin
{
    class DirectShapeDataPersistor
    {
        #region Singleton.
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the single instance once, on the first read of
        /// Instance, even when several threads read it at the same time.
        /// </summary>
        private static readonly Lazy<DirectShapeDataPersistor> lazy =
            new Lazy<DirectShapeDataPersistor>(() => new DirectShapeDataPersistor());

        public static DirectShapeDataPersistor Instance
        {
            get { return lazy.Value; }
        }

        #endregion

        /// <summary>
        /// None of these three characters may appear in a stored path or node id, because splitting
        /// on them would then yield extra fields and shift every field after it.
        /// </summary>
        char PARAMETER_SPLITTER = '|';
        char VISIBILITY_SPLITTER = '?';
        char PATH_SPLITTER = '*';

        private DirectShapeDataPersistor() { }

        /// <summary>
        /// Returns only the absolute path from the first field. For
        /// "C:\p\a.prf*.\p\|Prf|BySharedCoordinates|12" it returns "C:\p\a.prf". It returns null
        /// when ApplicationDataId is null, has no '|', or starts with '|' (an empty first field).
        /// </summary>
        public string GetFilePath(DirectShape boundingBox)
        {
            string fp = null;
            string appdata = boundingBox.ApplicationDataId;
            if (appdata == null) {
                return fp;
            }
            int endOfPath = appdata.IndexOf(PARAMETER_SPLITTER);
            if (endOfPath > 0 ) {
                fp = appdata.Substring(0, endOfPath);
                if (fp != null) {
                    // Split always returns at least one element, so index 0 is the part before
                    // '*', or the whole field when there is no relative part.
                    String[] pathAndRelativePath = fp.Split(PATH_SPLITTER);

                    if (pathAndRelativePath.Length > 0)
                    {
                        fp = pathAndRelativePath[0];
                    }
                }
            }
            return fp;
        }

        /// <summary>
        /// Serialize the visibility of the render graph nodes into the ApplicationDataId of the DirectShape.
        /// </summary>
        /// <param name="boundingBox">The Zentevel bounding box.</param>
        /// <returns>The serialized application data.</returns>
        internal String PersistNodeVisibility(DirectShape boundingBox, IList<String> visibleNodeIds)
        {
            // Start by pulling out the file path, file type and positioning parameters.

            String appData = boundingBox.ApplicationDataId;
            // Split always returns at least one element, so the first field exists even for an
            // empty string. The '*' relative part is not separated here, so it is carried over
            // unchanged inside the first field.
            String[] parameters = appData.Split(PARAMETER_SPLITTER);

            String filePath = parameters.Length > 0 ? parameters[0] : "";

            // field1: File type constructed from FileType enum.
            String fileType = parameters.Length > 1 ? parameters[1] : "" + FileTypeEnum.Prf;

            // field2: Positioning constructed from Positioning enum.
            String positioning = parameters.Length > 2 ? parameters[2] : "" + PositioningEnum.BySharedCoordinates;

            StringBuilder sb = new StringBuilder();

            // Joins the ids with '?' and adds no trailing separator: ["12","40"] gives "12?40". An
            // empty list gives an empty fourth field.
            for (int j = 0; j < visibleNodeIds.Count; j++)
            {
                sb.Append(visibleNodeIds[j]);
                if (j < visibleNodeIds.Count - 1)
                {
                    sb.Append(VISIBILITY_SPLITTER);
                }
            }

            // field3: Visibility Ids.
            String visibilityIdsList = sb.ToString();

            // The three existing fields come from Split, so they contain no '|' and the visibility
            // list always lands in the fourth field, e.g.
            // "C:\p\a.prf|Prf|BySharedCoordinates|12?40".
            return "" + filePath + PARAMETER_SPLITTER + fileType + PARAMETER_SPLITTER + positioning + PARAMETER_SPLITTER + visibilityIdsList;
        }

        /// <summary>
        /// Deserialize the visibility of the render graph nodes from the ApplicationDataId of the DirectShape.
        /// </summary>
        /// <param name="boundingBox">The Zentevel bounding box.</param>
        /// <returns>The ids of the visible nodes.</returns>
        internal IList<String> RestoreNodeVisibility(DirectShape boundingBox)
        {
            // Returns an empty list when the string has fewer than four fields.
            IList<String> visibleNodeIds = new List<String>();

            String appData = boundingBox.ApplicationDataId;

            String[] parameters = appData.Split(PARAMETER_SPLITTER);

            if (parameters.Length > 3)
            {
                foreach (String id in parameters[3].Split(VISIBILITY_SPLITTER))
                {
                    // Skips empty pieces, so an empty fourth field or a doubled "??" adds no ids.
                    if (id.Length > 0)
                    {
                        visibleNodeIds.Add(id);
                    }
                }
            }

            return visibleNodeIds;
        }

        /// <summary>
        /// Recomputes the relative part of the stored absolute path against documentPath, drops any
        /// old relative part, and keeps the type, positioning and visibility fields.
        /// </summary>
        internal String PersistRelativePath(DirectShape boundingBox, String documentPath)
        {
            // Start by pulling out the file path, file type and positioning parameters.

            String appData = boundingBox.ApplicationDataId;
            String[] parameters = appData.Split(PARAMETER_SPLITTER);

            String filePath = parameters.Length > 0 ? parameters[0] : "";

            // field1: File type constructed from FileType enum.
            String fileType = parameters.Length > 1 ? parameters[1] : "" + FileTypeEnum.Prf;

            // field2: Positioning constructed from Positioning enum.
            String positioning = parameters.Length > 2 ? parameters[2] : "" + PositioningEnum.BySharedCoordinates;

            // field3: Visibility Ids.
            String visibilityIdsList = parameters.Length > 3 ? parameters[3] : null;

            StringBuilder sb = new StringBuilder();

            String relativePath = null;
            if (filePath != null)
            {
                String[] pathAndRelativePath = filePath.Split(PATH_SPLITTER);

                if (pathAndRelativePath.Length > 0)
                {
                    filePath = pathAndRelativePath[0];
                    // getRelativePath returns null for an empty document path, for paths on
                    // different drives, or when the path cannot be parsed. In those cases no '*'
                    // part is written.
                    relativePath = getRelativePath(documentPath, filePath);
                }
            }

            if (filePath != null)
            {
                sb.Append(filePath);
            }
            if (relativePath != null)
            {
                sb.Append(PATH_SPLITTER);
                sb.Append(relativePath);
            }
            // The three '|' separators are written in every case, so the result keeps four fields
            // even when the visibility list is absent.
            sb.Append(PARAMETER_SPLITTER);

            sb.Append(fileType);
            sb.Append(PARAMETER_SPLITTER);

            sb.Append(positioning);
            sb.Append(PARAMETER_SPLITTER);

            if (visibilityIdsList != null)
            {
                sb.Append(visibilityIdsList);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds the first three fields from the model. The old visibility list is kept only when
        /// the old string splits into exactly four parts; otherwise the fourth field is empty.
        /// </summary>
        internal String PersistCoordinationModel(DirectShape boundingBox, CoordinationModel coordinationModel)
        {
            String appData = boundingBox.ApplicationDataId;

            String visibilityIdsList = null;
            // Check if there is any visibility data already.
            if (appData != null && appData.Length > 0)
            {
                String[] parameters = appData.Split(PARAMETER_SPLITTER);
                if (parameters.Length == 4)
                {
                    visibilityIdsList = parameters[3];
                }
            }

            StringBuilder sb = new StringBuilder();

            String filePath = coordinationModel.FilePath;
            sb.Append(filePath);

            // Example: a document at C:\proj\site.rvt and a model at C:\proj\models\a.prf give
            // ".\models\", so the first field becomes "C:\proj\models\a.prf*.\models\". An empty
            // document path gives no relative part.
            String relativePath = getRelativePath(boundingBox.Document.PathName, filePath);
            if (relativePath != null)
            {
                sb.Append(PATH_SPLITTER);
                sb.Append(relativePath);
            }

            sb.Append(PARAMETER_SPLITTER);

            // Enum ToString writes the member name, which Enum.Parse in RestoreCoordinationModel
            // reads back.
            sb.Append(coordinationModel.FileType.ToString());
            sb.Append(PARAMETER_SPLITTER);

            sb.Append(coordinationModel.Positioning.ToString());
            sb.Append(PARAMETER_SPLITTER);

            if (visibilityIdsList != null)
            {
                sb.Append(visibilityIdsList);
            }

            return sb.ToString();
        }

        internal CoordinationModel RestoreCoordinationModel(DirectShape boundingBox)
        {
            String[] parameters = boundingBox.ApplicationDataId.Split(PARAMETER_SPLITTER);

            String filePath = parameters[0];
            String relativePath = null;
            // The first field holds the absolute path, followed by the relative path only when a
            // '*' is present.
            String[] pathAndRelativePath = filePath.Split(PATH_SPLITTER);

            if (pathAndRelativePath.Length > 0)
            {
                filePath = pathAndRelativePath[0];
            }
            if (pathAndRelativePath.Length > 1)
            {
                relativePath = pathAndRelativePath[1];
            }

            // field1: File type constructed from FileType enum.
            FileTypeEnum fileType = FileTypeEnum.Prf;
            // A missing field, or a name Enum.Parse rejects by throwing, falls back to Prf.
            if (parameters.Length > 1)
            {
                try
                {
                    fileType = (FileTypeEnum)System.Enum.Parse(typeof(FileTypeEnum), parameters[1]);
                }
                catch
                {
                    fileType = FileTypeEnum.Prf;
                }
            }
            

            // field2: Positioning constructed from Positioning enum.
            PositioningEnum positioning = PositioningEnum.BySharedCoordinates;
            // The same fallback applies to positioning, defaulting to BySharedCoordinates.
            if (parameters.Length > 2)
            {
                try
                {
                    positioning = (PositioningEnum)System.Enum.Parse(typeof(PositioningEnum), parameters[2]);
                }
                catch
                {
                    positioning = PositioningEnum.BySharedCoordinates;
                }
            }

            CoordinationModel coordinationModel = new CoordinationModel(filePath, fileType);
            coordinationModel.Positioning = positioning;
            // RelativePath is assigned only when one was stored; otherwise the value set by the
            // CoordinationModel constructor stays.
            if (relativePath != null)
            {
                coordinationModel.RelativePath = relativePath;
            }
            return coordinationModel;
        }

        /// <summary>
        /// Compares the two folders segment by segment; segments are split on the directory
        /// separator after '/' is mapped to it, and empty entries are dropped. The comparison is
        /// ordinal and case-sensitive, so "C:" and "c:" count as different.
        /// </summary>
        private static String makeRelativePath(String documentDir, String pxfDir)
        {
            documentDir = documentDir.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            pxfDir = pxfDir.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            char[] splitters = { Path.DirectorySeparatorChar };
            string[] docFolders = documentDir.Split(splitters, StringSplitOptions.RemoveEmptyEntries);
            string[] pxfFolders = pxfDir.Split(splitters, StringSplitOptions.RemoveEmptyEntries);

            // Only the shared prefix length can be compared. If no segment differs within it, the
            // difference index is the shorter length.
            int endOfComparison = docFolders.Length < pxfFolders.Length ? docFolders.Length : pxfFolders.Length;

            int indexOfDifference = endOfComparison;
            for (int i = 0; i < endOfComparison; i++)
            {
                if (docFolders[i] != pxfFolders[i])
                {
                    indexOfDifference = i;
                    break;
                }
            }

            // 'drive:' of drives differ then cannot make relative path
            if (indexOfDifference == 0)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            // The document folder is a prefix of the model folder, so the path starts at ".\".
            if (indexOfDifference == docFolders.Length)
            {
                // 'same'
                sb.Append(".");
                sb.Append(Path.DirectorySeparatorChar);
            }
            else
            {
                // move 'up'
                for (int i = indexOfDifference; i < docFolders.Length; i++)
                {
                    sb.Append("..");
                    sb.Append(Path.DirectorySeparatorChar);
                }
            }

            // move 'down'
            for (int i = indexOfDifference; i < pxfFolders.Length; i++)
            {
                sb.Append(pxfFolders[i]);
                sb.Append(Path.DirectorySeparatorChar);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns null when either path is null or empty, or when building FileInfo throws, for
        /// example on invalid path characters. The document path and the model path are file paths,
        /// and only their folders are compared.
        /// </summary>
        private static String getRelativePath(String documentPath, String pxfPath)
        {
            String relativePath = null;

            if (documentPath == null || documentPath.Length == 0)
            {
                return relativePath;
            }

            if (pxfPath == null || pxfPath.Length == 0)
            {
                return relativePath;
            }

            try
            {
                FileInfo fi = new FileInfo(pxfPath);
                String pxfDir = fi.DirectoryName;

                FileInfo fid = new FileInfo(documentPath);
                relativePath = makeRelativePath(fid.DirectoryName, pxfDir);

                // if there is no path at all, add .path
                if (relativePath != null && !relativePath.Contains(Path.DirectorySeparatorChar.ToString()))
                {
                    relativePath = "." + Path.DirectorySeparatorChar + relativePath;
                }
            }
            catch
            {
                relativePath = null;
            }

            return relativePath;
        }
    }
}
