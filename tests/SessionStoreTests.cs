/*
 * Checks both forms of Crypto: the password-free form used for the autosave file and the password
 * form used for exports. Also checks that RegistryHelper lists, loads and saves PuTTY session
 * keys, and that Credentials copies user, key and host from a loaded session. Each test writes
 * only the four session names in its list. Those keys are removed before and after every test, so
 * keys left by an aborted run cannot change a result.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using VelmeVex.Model;
using VelmeVex.Utilities;
using Xunit;

namespace VelmeVex.Tests
{
    /// <summary>
    /// The saved-session store: encryption of the autosave file and of exports, and the import of
    /// PuTTY's sessions from the registry.
    /// </summary>
    [Collection("Registry")]
    public class SessionStoreTests : IDisposable
    {
        private const string PuttySessions = @"Software\SimonTatham\PuTTY\Sessions\";
        /// <summary>
        /// Session names are used exactly as they appear as registry key names, so the escaped
        /// space in test%20web stays escaped when listed and loaded.
        /// </summary>
        private readonly string[] names = { "test%20web", "test-db", "test-saved", "test-missing" };

        public SessionStoreTests()
        {
            // xUnit creates a new instance for every test and calls Dispose after it, so this call
            // clears leftovers before the test runs.
            Dispose();
        }

        public void Dispose()
        {
            foreach (var name in names)
            {
                Registry.CurrentUser.DeleteSubKeyTree(PuttySessions + name, false);
            }
        }

        [Fact]
        public void AutosaveTextRoundTrips()
        {
            string json = "{\"Sessions\":[{\"SessionName\":\"Web\"}]}";

            string cipher = Crypto.Encrypt(json);

            Assert.DoesNotContain("Web", cipher);
            // The cipher must be more than a Base64 encoding of the UTF-8 text.
            Assert.NotEqual(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)), cipher);
            Assert.Equal(json, Crypto.Decrypt(cipher));
        }

        [Fact]
        public void ExportRoundTripsUnderItsPasswordOnly()
        {
            string cipher = Crypto.Encrypt("pa55", "{\"LogsFolderDestination\":\"C:\\\\logs\"}");

            Assert.Equal("{\"LogsFolderDestination\":\"C:\\\\logs\"}", Crypto.Decrypt("pa55", cipher));
            // Encrypting the same text under the same password gives a different cipher each time,
            // so no test may compare a cipher with a fixed string.
            Assert.NotEqual(cipher, Crypto.Encrypt("pa55", "{\"LogsFolderDestination\":\"C:\\\\logs\"}"));
            // ThrowsAny also accepts exception types derived from CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => Crypto.Decrypt("wrong", cipher));
        }

        [Fact]
        public void DamagedTextIsAFormatError()
        {
            // Text that is not Base64 gives a FormatException.
            Assert.Throws<FormatException>(() => Crypto.Decrypt("pa55", "not the cipher's output"));
            // Ten bytes of well-formed Base64 must still give a FormatException rather than a
            // cryptographic error, so Decrypt has to reject input of that shape itself.
            Assert.Throws<FormatException>(() => Crypto.Decrypt("pa55", Convert.ToBase64String(new byte[10])));
            Assert.Throws<FormatException>(() => Crypto.Decrypt("not the cipher's output"));
        }

        /// <summary>
        /// Writes one session key as PuTTY lays it out: the port as a DWORD and every other value
        /// as a string.
        /// </summary>
        private static void WritePuttySession(string name, string host, int port, string protocol, string user, string key)
        {
            using (var sessionKey = Registry.CurrentUser.CreateSubKey(PuttySessions + name))
            {
                sessionKey.SetValue("HostName", host);
                sessionKey.SetValue("PortNumber", port, RegistryValueKind.DWord);
                sessionKey.SetValue("Protocol", protocol);
                sessionKey.SetValue("UserName", user);
                sessionKey.SetValue("PublicKeyFile", key);
            }
        }

        [Fact]
        public void PuttySessionsAreListedAndLoaded()
        {
            WritePuttySession("test%20web", "web.example", 2222, "ssh", "alice", @"C:\keys\alice.ppk");
            WritePuttySession("test-db", "db.example", 23, "telnet", "", "");
            // CreateSubKey here opens the key just written, and the next line replaces its DWORD
            // port with a string.
            using (var dbKey = Registry.CurrentUser.CreateSubKey(PuttySessions + "test-db"))
            {
                // A number stored as text still loads into the number property.
                dbKey.SetValue("PortNumber", "23");
            }

            // The real user's PuTTY sessions are listed as well, so the test checks membership
            // rather than the whole list.
            var listed = RegistryHelper.GetPuttySessions().ToList();
            Assert.Contains("test%20web", listed);
            Assert.Contains("test-db", listed);

            PuttyRegistry web = RegistryHelper.LoadSession("test%20web");
            Assert.Equal("web.example", web.HostName);
            Assert.Equal(2222, web.PortNumber);
            Assert.Equal("ssh", web.Protocol);
            Assert.Equal("alice", web.UserName);
            Assert.Equal(@"C:\keys\alice.ppk", web.PublicKeyFile);

            PuttyRegistry db = RegistryHelper.LoadSession("test-db");
            Assert.Equal("telnet", db.Protocol);
            Assert.Equal(23, db.PortNumber);
        }

        [Fact]
        public void SavedSessionLoadsBack()
        {
            // SshProt is a value that WritePuttySession never writes, so this round trip covers
            // it. PublicKeyFile is left unset.
            var saved = new PuttyRegistry { HostName = "saved.example", PortNumber = 2022, Protocol = "telnet", UserName = "bob", SshProt = 2 };

            // Saving needs an instance, while loading is static.
            new RegistryHelper().SaveSession("test-saved", saved);
            PuttyRegistry loaded = RegistryHelper.LoadSession("test-saved");

            Assert.Equal("saved.example", loaded.HostName);
            Assert.Equal(2022, loaded.PortNumber);
            Assert.Equal("telnet", loaded.Protocol);
            Assert.Equal("bob", loaded.UserName);
            Assert.Equal(2, loaded.SshProt);
        }

        [Fact]
        public void MissingSessionKeyLeavesTheDefaults()
        {
            // No key exists for this name, because the constructor deleted it, so the result shows
            // the defaults: an empty host, port 22 and ssh.
            PuttyRegistry loaded = RegistryHelper.LoadSession("test-missing");

            Assert.Equal("", loaded.HostName);
            Assert.Equal(22, loaded.PortNumber);
            Assert.Equal("ssh", loaded.Protocol);
        }

        [Fact]
        public void CredentialsTakeOverPuttysUserAndKey()
        {
            var credentials = new Credentials(new PuttyRegistry { HostName = "web.example", UserName = "alice", PublicKeyFile = @"C:\keys\alice.ppk" });

            Assert.Equal("alice", credentials.Username);
            Assert.Equal(@"C:\keys\alice.ppk", credentials.PrivateKeyPath);
            // CredentialsName joins the user and host as user@host.
            Assert.Equal("alice@web.example", credentials.CredentialsName);
        }
    }
}
