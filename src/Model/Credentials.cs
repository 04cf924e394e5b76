using System;

namespace VelmeVex.Model
{
    public class Credentials
    {
        public Credentials()
        {
            Id = Guid.NewGuid();
            CredentialsName = string.Empty;
        }

        /// <summary>
        /// Takes over the user name and key file that PuTTY stored; the name is user@host, or the
        /// host alone when PuTTY has no user name.
        /// </summary>
        public Credentials(PuttyRegistry putty) : this()
        {
            Username = putty.UserName;
            PrivateKeyPath = putty.PublicKeyFile;
            CredentialsName = string.IsNullOrEmpty(putty.UserName) ? putty.HostName : putty.UserName + "@" + putty.HostName;
        }

        public Guid Id { get; set; }
        public string CredentialsName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string PrivateKeyPath { get; set; }
        public string Passphrase { get; set; }
    }
}
