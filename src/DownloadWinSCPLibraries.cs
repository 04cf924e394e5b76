using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using VelmeVex.Model;

namespace VelmeVex
{
    /// <summary>
    /// Takes the user to where WinSCP is published and says where its two files go: the SCP, SFTP
    /// and FTP choices appear once WinSCP.exe and WinSCPnet.dll sit beside the program.
    /// </summary>
    static class DownloadWinSCPLibraries
    {
        /// <summary>
        /// args is the command parameter of the Download buttons and links; nothing in it changes
        /// what is opened.
        /// </summary>
        public static void DownloadWinSCP(object args, ILog log, MainWindow mainWindow)
        {
            var download = new Download
            {
                Product = "WinSCP",
                Url = ConfigurationManager.AppSettings["WinSCPDownloadURL"]
            };
            var programFolder = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).LocalPath;

            // Only a well-formed absolute https address is handed to the shell.
            Uri uri;
            if (Uri.IsWellFormedUriString(download.Url, UriKind.Absolute) &&
                Uri.TryCreate(download.Url, UriKind.Absolute, out uri) &&
                uri.Scheme == Uri.UriSchemeHttps)
            {
                try
                {
                    log.Info($"Opening {download.Product} download page {download.Url}");
                    Process.Start(download.Url);
                }
                catch (Exception ex)
                {
                    log.Error($"Cannot open {download.Url}", ex);
                }
            }
            else
            {
                log.Error($"WinSCPDownloadURL '{download.Url}' in App.config is not an https address");
            }

            var dialog = new ConfirmationDialog(mainWindow,
                $"Download {download.Product} and put WinSCP.exe and WinSCPnet.dll in {programFolder}, then restart the program." +
                $"{Environment.NewLine}{Environment.NewLine}Download page: {download.Url}")
            {
                Topmost = true
            };
            dialog.ShowDialog();
        }
    }
}
