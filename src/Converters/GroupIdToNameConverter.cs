/*
 * Multi-binding converter that resolves a group identifier against a Group collection to that
 * group's name; converting back throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using VelmeVex.Model;

namespace VelmeVex.Converters
{
    class GroupIdToNameConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null && values.Length == 2)
            {
                Guid groupId;

                // Works on the string form, so a Guid value and Guid text both parse; a wrong
                // value count, an unparseable id or another collection type returns null.
                if (Guid.TryParse(values[0].ToString(), out groupId))
                {
                    if (values[1] is ICollection<Group> groups)
                    {
                        // If several groups share the Id, the first match wins.
                        return groups.FirstOrDefault(g => g.Id == groupId)?.Name;
                    }
                }
            }

            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

}
