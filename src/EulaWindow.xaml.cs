/*
 * Shows license text loaded as RTF from an embedded resource and requires the agreement box before
 * continuing: accepting records acceptance through RegistryHelper and closes, while declining ends
 * the whole process.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using VelmeVex.Utilities;

namespace VelmeVex
{
    /// <summary>
    /// Interaction logic for EulaWindow.xaml
    /// </summary>
    public partial class EulaWindow : Window
    {
        public EulaWindow()
        {
            InitializeComponent();

            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("VelmeVex.eula.rtf"))
            {
                RichEdit.Selection.Load(st, DataFormats.Rtf);
            }
        }

        private void ButtonDecline_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Environment.Exit(0);
        }

        private void ButtonAccept_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so only an explicit false shows the warning; a null
            // state falls through to acceptance.
            if (CheckAgree.IsChecked == false)
            {
                BorderWarning.Visibility = Visibility.Visible;
            }
            else
            {
                RegistryHelper.SetEulaAccepted();
                Close();
            }

        }

    }
}
