/*
 * Adapts one coordination model for grid display, exposing its name, path, positioning and a
 * loaded state fixed at construction. Only positioning is settable through the wrapper, and
 * setting it raises PropertyChanged so bound rows refresh.
 */
using System.ComponentModel;

namespace ZenteVel.RevitPlugin
{
    public class CoordinationModelWrapper : INotifyPropertyChanged
    {
        private CoordinationModel m_CoordinationModel;
        private LoadedEnum m_Loaded;

        public event PropertyChangedEventHandler PropertyChanged;

        public CoordinationModelWrapper(CoordinationModel coordinationModel, LoadedEnum loaded)
        {
            // Stores the result of Clone rather than the passed model. Owners therefore read the
            // edited model back through the CoordinationModel property.
            m_CoordinationModel = coordinationModel.Clone();
            m_Loaded = loaded;
        }

        public string ModelName
        {
            get
            {
                return m_CoordinationModel.ModelName;
            }
        }

        public string FilePath
        {
            get
            {
                return m_CoordinationModel.FilePath;
            }
        }

        public PositioningEnum Positioning
        {
            get
            {
                return m_CoordinationModel.Positioning;
            }
            set
            {
                m_CoordinationModel.Positioning = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Positioning"));
            }
        }

        public CoordinationModel CoordinationModel
        {
            get
            {
                return m_CoordinationModel;
            }
        }

        public LoadedEnum Loaded
        {
            get
            {
                return m_Loaded;
            }
        }

        /// <summary>
        /// Only the Positioning setter calls this, so changes to the other exposed values are not
        /// announced to bindings.
        /// </summary>
        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
