/*
 * Returns the bound collection's default collection view with an ascending sort added on the
 * property named by the converter parameter; converting back is not supported.
 */
using System;
using System.ComponentModel;
using System.Windows.Data;

namespace IxvaBex
{
    public class SortConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(value);
            // The default view is shared for each collection, so each conversion adds another
            // SortDescription to that same view.
            view.SortDescriptions.Add(new SortDescription((string)parameter, ListSortDirection.Ascending));
            return view;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
