/*
 * Type converter that turns a PositioningEnum value into the text from its GetDescription
 * extension when converting to string, and leaves every other conversion to the standard
 * EnumConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace ZenteVel.RevitPlugin
{
  internal class EnumDescriptionTypeConverter : EnumConverter
  {
    public EnumDescriptionTypeConverter(Type type)
        : base(type)
    {}

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {    
      if (destinationType == typeof(string))
      {
        // A null value converts to an empty string rather than a description.
        if (value != null)
        {
          Enum enumVal = (PositioningEnum)value;
          return enumVal.GetDescription();
        }
        else
          return string.Empty;
      }
      return base.ConvertTo(context, culture, value, destinationType);
    }
  }
}
