using System.Xml.Serialization;
using System.Linq.Expressions;
using System.Windows;
using System.ComponentModel;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Value 0 is PROPTYPE_INTEGER32, so a default or uninitialised value of this enum reads as
    /// INTEGER32, not UNDEFINED.
    /// </summary>
    public enum MetaAttributeValueTypeEnum
    {
        /// <summary>
        /// Data type is 32-bit signed integer.
        /// </summary>
        PROPTYPE_INTEGER32 = 0,

        /// <summary>
        /// Data type is 64-bit signed integer.
        /// </summary>
        PROPTYPE_INTEGER64 = 1,

        /// <summary>
        /// Data type is a boolean.
        /// </summary>
        PROPTYPE_BOOL = 2,

        /// <summary>
        /// Data type is a null-terminated string.
        /// </summary>
        PROPTYPE_ASCII = 3,

        /// <summary>
        /// Data type is an IEEE single-precision floating point value (i.e. a float).
        /// </summary>
        PROPTYPE_SINGLE = 4,

        /// <summary>
        /// Data type is an IEEE double-precision floating point value.
        /// </summary>
        PROPTYPE_DOUBLE = 5,

        /// <summary>
        /// Data type is an array of three 32-bit IEEE single-precision floating point values.
        /// </summary>
        PROPTYPE_VECTOR3D = 6,

        /// <summary>
        /// Data type is 32-bit unsigned integer.
        /// </summary>
        PROPTYPE_UINTEGER32 = 7,

        /// <summary>
        /// Data type is a 32-bit unsigned RGBA color. Alpha component is the LSB so can
        /// be used with PROPTYPE_UINTEGER32 in cases where this would be appropriate.
        /// </summary>
        PROPTYPE_COLOR = 7,

        /// <summary>
        /// Data type is 64-bit unsigned integer.
        /// </summary>
        PROPTYPE_UINTEGER64 = 8,

        /// <summary>
        /// Data type is two Vector3Ds containing 3D translation and 3D scale.
        /// </summary>
        PROPTYPE_MATRIX4X4 = 9,

        /// <summary>
        /// Data type is an array of two 32-bit IEEE single-precision floating point values.
        /// </summary>
        PROPTYPE_VECTOR2D = 10,

        /// <summary>
        /// Data type is a Unicode null-terminated character string (i.e. a 16-bit wide null-terminated string).  For encoded data, stored in the form of Base64 text.
        /// </summary>
        PROPTYPE_UNICODE = 11,

        /// <summary>
        /// Data type is an ASCII null-terminated character string that is subject to encryption.  For encrypted data, stored in the form of Base64 text.
        /// </summary>
        PROPTYPE_ASCII_ENCRYPTED = 12,

        /// <summary>
        /// Data type is a 17-byte unique ID GUID.
        /// </summary>
        PROPTYPE_GUID = 13,

        /// <summary>
        /// Data type is undefined.
        /// </summary>
        PROPTYPE_UNDEFINED = -1
    }
    
    /// <summary>
    /// The converter shows each member's Description text in the UI, so editing that text changes
    /// what users see. Values are implicit (0, 1, 2), so reordering members changes any stored
    /// value.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum PositioningEnum
    {
        [Description("Center to Center")]
        CenterToCenter,
        [Description("Origin to Internal Origin")]
        OriginToInternalOrigin,
        [Description("By Shared Coordinates")]
        BySharedCoordinates
    }

    internal static class ExtensionMethods
    {
        /// <summary>
        /// The member's [Description] text, or its name when it has none.
        /// </summary>
        public static string GetDescription(this System.Enum value)
        {
            System.Reflection.FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute attribute = field == null ? null : (DescriptionAttribute)System.Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute == null ? value.ToString() : attribute.Description;
        }
    }
}
