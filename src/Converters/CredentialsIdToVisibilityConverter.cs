/*
 * Multi-binding converter that makes an element visible only when the identifier resolves to a
 * Credentials entry with a non-blank name.
 */
using VelmeVex.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace VelmeVex.Converters
{
    public class CredentialsIdToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null && values.Length == 2)
            {
                Guid credentialId;

                if (Guid.TryParse(values[0].ToString(), out credentialId))
                {
                    if (values[1] is ICollection<Credentials> credentials)
                    {
                        // A missing entry and a null name both leave name null, and the blank
                        // check below treats null as hidden.
                        var name = credentials.FirstOrDefault(c => c.Id == credentialId)?.CredentialsName;

                        // Hidden, not Collapsed, so the element keeps its layout space; for
                        // example, a name of three spaces gives Hidden.
                        return string.IsNullOrWhiteSpace(name) ? Visibility.Hidden : Visibility.Visible;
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
