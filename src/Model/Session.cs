using System;
using System.Windows.Media;

namespace VelmeVex.Model
{
    /// <summary>
    /// A saved connection. It is serialized to JSON with Newtonsoft; the colour goes through the
    /// brush's own type converter as text such as "#FF176998".
    /// </summary>
    public class Session
    {
        public Session()
        {
            Id = Guid.NewGuid();
            SessionName = string.Empty;
            ConnectionType = ConnectionTypeEnum.SSHv2;
            Port = 22;
            TelnetConnectionWaitSeconds = 2;
            Color = (SolidColorBrush)new BrushConverter().ConvertFrom("#176998");
        }

        /// <summary>
        /// Takes over what PuTTY stored under the session key named <paramref name="name"/>;
        /// PuTTY keeps key names URL-escaped, e.g. "My%20server".
        /// </summary>
        public Session(PuttyRegistry putty, Credentials credentials, string name) : this()
        {
            SessionName = Uri.UnescapeDataString(name);
            Ip = putty.HostName;
            Port = putty.PortNumber;
            SerialLine = putty.SerialLine;
            Speed = putty.SerialSpeed;
            CredentialsID = credentials?.Id ?? Guid.Empty;

            switch (putty.Protocol)
            {
                case "telnet":
                    ConnectionType = ConnectionTypeEnum.Telnet;
                    break;
                default:
                    // PuTTY's SshProt: 0 and 1 prefer SSH-1, 2 and 3 prefer SSH-2.
                    ConnectionType = putty.SshProt < 2 ? ConnectionTypeEnum.SSHv1 : ConnectionTypeEnum.SSHv2;
                    break;
            }
        }

        public Guid Id { get; set; }
        public string SessionName { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public ConnectionTypeEnum ConnectionType { get; set; }
        public AuthenticationEnum Authentication { get; set; }
        public Guid CredentialsID { get; set; }
        public Guid AuthenticateScript { get; set; }
        public Brush Color { get; set; }
        public int OpenCounter { get; set; }
        public DateTime LastTimeOpen { get; set; }
        public string SerialLine { get; set; }
        public int Speed { get; set; }
        public int TelnetConnectionWaitSeconds { get; set; }
        public bool LoggingEnabled { get; set; }
        public string RemoteDirectory { get; set; }
    }
}
