namespace ZenteVel.RevitPlugin.Prf
{
    /// <summary>
    /// Holds a raw name and its display form, recomputed on every Name assignment.
    /// </summary>
    class PrfString
    {
        //NOTE  m_name can not be seen as ID as there is no way of knowing that it is unique

        //Member variable declarations
        string m_Name;
        string m_FormattedName;

        // Construction
        public PrfString()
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

            // Strip anything to the left of an upper case letter at the beginning of the string
            int index = -1;
            // Characters before the first upper-case letter are dropped, so "ifcWall" becomes
            // "Wall".
            for (int i = 0; i < rawString.Length; i++)
            {
                if (char.IsUpper((rawString[i])))
                {
                    index = i;
                    break;
                }
            }

            // With no upper-case letter the name is kept whole.
            if (index == -1)
                return rawString;
            else
                return rawString.Substring(index);
        }
    }
}
