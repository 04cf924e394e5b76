/*
 * Holds display items for combo boxes: one pairs a connection type with its label, an optional
 * download value, a selectable flag and a text brush; the other pairs a credential Guid with its
 * label.
 */
using System;
using System.Windows;
using System.Windows.Media;

using VelmeVex.Model;


namespace VelmeVex.ViewModel
{
    public class ComboBoxConnectionType
    {
        public ComboBoxConnectionType(ConnectionTypeEnum _TypeEnum, string _TypeString, string _Download = "")
        {
            TypeEnum = _TypeEnum;
            TypeString = _TypeString;
            Download = _Download;
            // Starts true even when a download value is given, so only the brush marks such
            // entries.
            IsSelectable = true;

            // Null or empty download gives black text; any other value, gray.
            if (!string.IsNullOrEmpty(Download))
            {
                Color = new SolidColorBrush(Colors.Gray);
            }
            else
            {
                Color = new SolidColorBrush(Colors.Black);
            }
        }

        public ConnectionTypeEnum TypeEnum { get; set; }
        public string TypeString { get; set; }
        public SolidColorBrush Color { get; set; }
        public bool IsSelectable { get; set; }
        public string Download { get; set; }

    }

    public class ComboBoxCredentials
    {
        public ComboBoxCredentials(Guid _TypeGuid, string _TypeString)
        {
            TypeGuid = _TypeGuid;
            TypeString = _TypeString;
        }
        public Guid TypeGuid { get; set; }
        public string TypeString { get; set; }
    }
}
