/*
 * Creates a text global parameter in a Revit document, choosing by the running Revit version
 * between a reflection call to the Create(Document, string, ParameterType) overload and the Create
 * overload that takes SpecTypeId.String.Text.
 */
using System;
using Autodesk.Revit.DB;

namespace ZenteVel.RevitPlugin
{
    class TextGlobalParameterFactory
    {
        internal static GlobalParameter Create(Document document, string name) {
            // This is a string comparison, which orders four-digit version numbers correctly:
            // "2022" sorts after "2021" and takes the newer path, while "2021" and "2020" take the
            // reflection path.
            if (string.Compare(ZenteVelExternalApp.RevitVersionNumber, "2021") > 0) {
                return TextGlobalParameterFactory_2022.Create(document, name);
            }
            else {
                return TextGlobalParameterFactory_2021.Create(document, name);
            }
        }
    }

    class TextGlobalParameterFactory_2021
    {
        internal static GlobalParameter Create(Document document, string name)
        {
            GlobalParameter globalParameter = null;

            // The ParameterType type and the matching overload are found at run time, so this
            // class does not bind to ParameterType when it is compiled.
            Type paramTypeType = Type.GetType("Autodesk.Revit.DB.ParameterType, RevitAPI");
            object textParamTypeObj = Enum.Parse(paramTypeType, "Text");
            Type[] parameterTypes =
            {
                typeof(Document),
                typeof(string),
                paramTypeType
            };
            var method = typeof(GlobalParameter).GetMethod("Create", parameterTypes);
            // Returns null when the overload is not found.
            if (method != null)
            {
                globalParameter = method.Invoke(
                    null,
                    new object[] { document, name, textParamTypeObj }
                    ) as GlobalParameter;
            }
            
            return globalParameter;
        }
    }

    class TextGlobalParameterFactory_2022 { 
        internal static GlobalParameter Create(Document document, string name) {
            return GlobalParameter.Create(document, name, SpecTypeId.String.Text);
        }
    }
}
