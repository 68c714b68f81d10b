using System;

namespace ZenteVel.RevitPlugin.Prf
{
    class PrfType
    {
        //NOTE  m_name can not be seen as ID as there is no way of knowing that it is unique

        //Member variable declarations
        string m_Name;
        string m_FormattedName;

        // Construction
        public PrfType()
        {
            m_Name = null;
            m_FormattedName = null;
        }

        //Access
        public string Name
        {
            get { return m_Name; }
            set {m_Name = value; m_FormattedName = formatString(value);}
        }

        public string FormattedName { get { return m_FormattedName; } }

        // Member functions
        private string formatString(string rawString)
        {
            // Null and empty are returned unchanged.
            if (rawString == null || rawString.Length == 0)
                return rawString;

            // Remove Type at the end of a string
            if (rawString.EndsWith("Type"))
                return rawString.Substring(0, rawString.Length - 4);
            else
                return rawString;
        }
    }
}
