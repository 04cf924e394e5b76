/*
 * Multi-binding converter that resolves a script identifier against an AuthenticateScript
 * collection to that script's name; converting back throws.
 */
using VelmeVex.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace VelmeVex.Converters
{
    class ScriptIdToNameConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null && values.Length == 2)
            {
                Guid scriptId;

                if (Guid.TryParse(values[0].ToString(), out scriptId))
                {
                    // The second value must implement ICollection<AuthenticateScript>; a plain
                    // IEnumerable fails this test and yields null.
                    if (values[1] is ICollection<AuthenticateScript> scripts)
                    {
                        // Null if no script has the Id; when several do, the first match is used.
                        return scripts.FirstOrDefault(s => s.Id == scriptId)?.Name;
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
