/*
 * Holds the element, type and type-instance values of a building element node and combines their
 * formatted names into DefinitionName. Each value is created empty with the node and can be
 * replaced through its property.
 */
using System;

namespace ZenteVel.RevitPlugin.Prf
{
    class PrfBuildingElementNode: PrfRenderGraphNode
    {
        private PrfElement m_Element;
        private PrfType m_Type;
        private PrfTypeInstance m_TypeInstance;

        #region Constructors
        internal PrfBuildingElementNode (RenderGraphNode parent, String id, RevitPluginSerialisation revitPluginSerialisation): base(parent, id, revitPluginSerialisation)
        {
            m_Element = new PrfElement();
            m_Type = new PrfType();
            m_TypeInstance = new PrfTypeInstance();
        }
        #endregion

        #region Properties
        public PrfElement Element
        {
            get { return m_Element; }
            set { m_Element = value; }
        }

        public PrfType Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public PrfTypeInstance TypeInstance
        {
            get { return m_TypeInstance; }
            set { m_TypeInstance = value; }
        }

        /// <summary>
        /// Uses the type name when the instance name is non-empty, adding the instance name in
        /// parentheses when the two differ; otherwise returns the element name. Example: type
        /// "Door" with instance "Door-2" gives "Door (Door-2)", instance "Door" gives "Door", and
        /// an empty or null instance name gives the element name.
        /// </summary>
        public string DefinitionName 
        {
            get
            {
                string definitionName = "";

                string strElementFormattedName = m_Element.FormattedName;
                string strTypeInstanceFormattedName = m_TypeInstance.FormattedName;

                if (strTypeInstanceFormattedName != null && strTypeInstanceFormattedName.Length > 0)
                {
                    string bestType = Type.FormattedName;
                    definitionName = bestType;
                    if (strTypeInstanceFormattedName != bestType)
                    {
                        definitionName += " (" + strTypeInstanceFormattedName +  ")" ;
                    }
                }
                else
                {
                    definitionName = strElementFormattedName;
                }


                return definitionName;
            }
        }
        #endregion
    }
}
