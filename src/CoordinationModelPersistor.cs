using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Forwards to DirectShapeDataPersistor. The Lazy instance is created once, on first access.
    /// </summary>
    class CoordinationModelPersistor
    {
       #region Singleton.
        private static readonly Lazy<CoordinationModelPersistor> lazy =
            new Lazy<CoordinationModelPersistor>(() => new CoordinationModelPersistor());

        public static CoordinationModelPersistor Instance
        {
            get { return lazy.Value; }
        }
        #endregion

        private CoordinationModelPersistor() { }

        /// <summary>
        /// Serialize the CoordinationModel object data into the ApplicationDataId of the DirectShape.
        /// </summary>
        /// <param name="boundingBox">The Zentevel bounding box which will be containing the rendergraph.</param>
        /// <returns>The serialized application data.</returns>
        internal String PersistCoordinationModel(DirectShape boundingBox, CoordinationModel coordinationModel)
        {
            // Only builds the string; the caller must assign it to ApplicationDataId itself.
            return DirectShapeDataPersistor.Instance.PersistCoordinationModel(boundingBox, coordinationModel);
        }

        /// <summary>
        /// Deserialize the application data and return a CoordinationModel object.
        ///
        /// WARNING ABOUT THREADING!!!!
        /// To use this method correctly you must ensure that the Revit Document passed in.
        /// this Document is 'activated' (activeDoc=this) or a transaction is being made.
        /// 
        /// It can't safely access the PrfSDK from another Document that isn't active at the current time.
        /// 
        /// If that occurs, you're likely to find yourself with a Nullpointer where you expected a render graph.
        /// </summary>
        /// <param name="boundingBox">The Zentevel bounding box which will be restored.</param>
        /// <returns>The Zentevel COordinationModel for the boundingbox.</returns>
        internal CoordinationModel RestoreCoordinationModel(DirectShape boundingBox)
        {
            // The shape must already carry application data; a null ApplicationDataId throws
            // during the split.
            return DirectShapeDataPersistor.Instance.RestoreCoordinationModel(boundingBox);
        }
    }

}
