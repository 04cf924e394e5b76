using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using VelmeVex.Model;

namespace VelmeVex.ViewModel
{
    /// <summary>
    /// The data that every main window shares: saved sessions, credentials, scripts, groups,
    /// tunnels, the colours a session can take and the folder for session logs.
    /// </summary>
    public class AppViewModel : ViewModelBase
    {
        private string logsFolderDestination = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        public AppViewModel()
        {
            Instance = this;
            Sessions = new ObservableCollection<Session>();
            Credentials = new ObservableCollection<Credentials>();
            AuthScripts = new ObservableCollection<AuthenticateScript>();
            Groups = new ObservableCollection<Group>();
            Tunnels = new ObservableCollection<Tunnel>();

            // The first colour is the default one of a new session.
            SessionColors = new ObservableCollection<Brush>();
            foreach (var color in new[] { "#176998", "#2E8B57", "#B8860B", "#C0392B", "#8E44AD", "#D35400", "#7F8C8D" })
            {
                SessionColors.Add((SolidColorBrush)new BrushConverter().ConvertFrom(color));
            }
        }

        public static AppViewModel Instance { get; private set; }

        public ObservableCollection<Session> Sessions { get; set; }
        public ObservableCollection<Credentials> Credentials { get; set; }
        public ObservableCollection<AuthenticateScript> AuthScripts { get; set; }
        public ObservableCollection<Brush> SessionColors { get; set; }
        public ObservableCollection<Group> Groups { get; set; }
        public ObservableCollection<Tunnel> Tunnels { get; set; }

        public string LogsFolderDestination
        {
            get => logsFolderDestination;
            set => Set(() => LogsFolderDestination, ref logsFolderDestination, value);
        }
    }
}
