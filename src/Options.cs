/*
 * Defines the command-line switches recognised by the CommandLineParser library. When arguments
 * are parsed, each attributed property is filled from its short or long option. Options left out
 * keep their defaults of null, false or 0. WcfService parses forwarded argument arrays into this
 * same type.
 */
using CommandLine;
using System.Collections.Generic;

namespace VelmeVex
{
    public class Options
    {
        [Option('a', "passphrase", Required = false, HelpText = "Passphrase to authenticate with")]
        public string Passphrase { get; set; }

        [Option('b', "ftp", Required = false, HelpText = "Starts a FTP Session")]
        public bool Ftp { get; set; }

        [Option('c', "scp", Required = false, HelpText = "Starts a SCP Session")]
        public bool Scp { get; set; }

        /// <summary>
        /// DarkTheme has no Option attribute, so the parser never sets it from the command line and
        /// it stays false unless code assigns it.
        /// </summary>
        public bool DarkTheme { get; set; }

        [Option('e', "remote", Required = false, HelpText = "SCP/SFTP/FTP Remote directory")]
        public string RemoteDirectory { get; set; }

        [Option('f', "sftp", Required = false, HelpText = "Starts a SFTP Session")]
        public bool Sftp { get; set; }

        [Option('h', "hostname", Required = false, HelpText = "Hostname to connect to")]
        public string Hostname { get; set; }

        /// <summary>
        /// A sequence lets one -i carry several IDs, e.g. "-i 3 7" yields two IDs. Jump list
        /// entries and shortcuts use this switch to pass a single ID.
        /// </summary>
        [Option('i', "sessionid", Required = false, HelpText = "Session ID to be opened")]
        public IEnumerable<string> SessionIDs { get; set; }

        [Option('k', "key", Required = false, HelpText = "Path to the file of a key to authenticate with")]
        public string PrivKey { get; set; }

        [Option('l', "log", Required = false, HelpText = "Enable session logging to the logging folder")]
        public bool LogEnabled { get; set; }

        /// <summary>
        /// Port stays 0 when -o is omitted, because int has no null state.
        /// </summary>
        [Option('o', "port", Required = false, HelpText = "A connection port number")]
        public int Port { get; set; }

        [Option('p', "password", Required = false, HelpText = "Password to authenticate with")]
        public string Password { get; set; }

        [Option('r', "script", Required = false, HelpText = "Path to the file of a script to run after authentication")]
        public string Script { get; set; }

        [Option('s', "ssh", Required = false, HelpText = "Starts a SSHv2 Session")]
        public bool Ssh { get; set; }

        [Option('t', "telnet", Required = false, HelpText = "Starts a Telnet Session")]
        public bool Telnet { get; set; }

        [Option('u', "username", Required = false, HelpText = "Username to authenticate with")]
        public string Username { get; set; }

        [Option('v', "ssh1", Required = false, HelpText = "Starts a SSHv1 Session")]
        public bool Ssh1 { get; set; }

        [Option('n', "name", Required = false, HelpText = "Session name visible as tab title.")]
        public string SessionName { get; set; }

        /// <summary>
        /// This option has only a long name, so it is given as --only-ask.
        /// </summary>
        [Option("only-ask", Required = false, HelpText = "Only ask for EULA/Opt-In")]
        public bool OnlyAsk { get; set; }
    }
}
