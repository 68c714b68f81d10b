using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// The models linked into one document, in the order they were added, with the bounds that
    /// rebuildServers computes for them.
    /// </summary>
    public class CoordinationModelSet : IEnumerable<CoordinationModel>
    {
        private List<CoordinationModel> m_CoordinationModels = new List<CoordinationModel>();
        private XYZ m_LowerBound;
        private XYZ m_UpperBound;

        public int Count
        {
            get { return m_CoordinationModels.Count; }
        }

        public XYZ LowerBound
        {
            get { return m_LowerBound; }
            set { m_LowerBound = value; }
        }

        public XYZ UpperBound
        {
            get { return m_UpperBound; }
            set { m_UpperBound = value; }
        }

        public void AddCoordinationModel(CoordinationModel coordinationModel)
        {
            m_CoordinationModels.Add(coordinationModel);
        }

        public IEnumerator<CoordinationModel> GetEnumerator()
        {
            return m_CoordinationModels.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
