using System.IO;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// One linked mesh file as the user chose it: its path, format and positioning, and the path
    /// relative to the document that was stored with it.
    /// </summary>
    public class CoordinationModel
    {
        private string m_FilePath;
        private FileTypeEnum m_FileType;
        private PositioningEnum m_Positioning;
        private string m_RelativePath;

        public CoordinationModel(string filePath, FileTypeEnum fileType)
        {
            m_FilePath = filePath;
            m_FileType = fileType;
        }

        public string FilePath
        {
            get { return m_FilePath; }
            set { m_FilePath = value; }
        }

        public FileTypeEnum FileType
        {
            get { return m_FileType; }
        }

        public PositioningEnum Positioning
        {
            get { return m_Positioning; }
            set { m_Positioning = value; }
        }

        public string RelativePath
        {
            get { return m_RelativePath; }
            set { m_RelativePath = value; }
        }

        public string ModelName
        {
            get { return Path.GetFileName(m_FilePath); }
        }

        public CoordinationModel Clone()
        {
            return (CoordinationModel)MemberwiseClone();
        }
    }
}
