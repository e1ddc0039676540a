using System;
using System.ComponentModel.DataAnnotations;
using System.Windows.Data;
using System.Windows.Markup;

namespace IxvaBex
{
    // The AttributeConverter class will convert any selective enumerated type attributes, into a human readable text mapping.

    [ValueConversion(typeof(string), typeof(string))]
    public class AttributeConverter : MarkupExtension, IValueConverter
    {
        //For dispalying
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be an Enum whose member carries a DisplayAttribute; the shown text is
            // that attribute's Name.
            return EnumHelper.GetAttributeOfType<DisplayAttribute>((Enum)value).Name;
        }
        
        //For reverse (not used)
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returning itself lets XAML use the converter inline as a markup extension without
        /// declaring a resource.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
