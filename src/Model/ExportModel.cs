using System.Collections.Generic;

namespace VelmeVex.Model
{
    /// <summary>
    /// What the autosave file and an export hold, as JSON.
    /// </summary>
    public class ExportModel
    {
        public List<Session> Sessions { get; set; }
        public List<Credentials> Credentials { get; set; }
        public List<AuthenticateScript> AuthScript { get; set; }
        public List<Group> Groups { get; set; }
        public List<Tunnel> Tunnels { get; set; }
        public string LogsFolderDestination { get; set; }
    }
}
