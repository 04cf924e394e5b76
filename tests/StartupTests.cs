/*
 * Each test starts and ends with the program's whole registry key deleted, so the licence flag and
 * every opt-in value begin unset. The command-line tests parse argument arrays into Options with
 * CommandLineParser. The SalesForce tests start a local HttpListener on the configured URL and
 * start SendAsync. The listener answers that one request with a chosen status while the test
 * inspects its header and JSON body. The last test sends with no listener to check that a
 * connection failure becomes a failed result instead of an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using CommandLine;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using VelmeVex;
using VelmeVex.OptIn;
using VelmeVex.OptIn.SalesForce;
using VelmeVex.Utilities;
using Xunit;

namespace VelmeVex.Tests
{
    /// <summary>
    /// What App.Main does before any window: the command line, the licence flag and the e-mail
    /// opt-in. Registry tests share one collection, so they never run at the same time.
    /// </summary>
    [Collection("Registry")]
    public class StartupTests : IDisposable
    {
        // The program's own registry key, the one private constant of RegistryHelper; the opt-in
        // values live below it.
        private static readonly string ProgramKey = (string)typeof(RegistryHelper)
            .GetFields(BindingFlags.NonPublic | BindingFlags.Static).Single(f => f.IsLiteral).GetValue(null);

        /// <summary>
        /// Removing the key up front undoes any earlier run, which the first asserts of the licence
        /// and opt-in tests depend on.
        /// </summary>
        public StartupTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(ProgramKey, false);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(ProgramKey, false);
        }

        [Fact]
        public void FullCommandLineParsesIntoOptions()
        {
            // -i takes every following value up to the next option, so "1 2" becomes two session
            // IDs. --only-ask has only a long name.
            var args = "-s -h host.example -o 2222 -u alice -p secret -k key.ppk -a phrase -r run.sh -e /srv -n Web -l -i 1 2 --only-ask".Split(' ');

            Options options = null;
            // WithParsed runs only when parsing succeeds, so options stays null after any error
            // and the NotNull check catches it.
            Parser.Default.ParseArguments<Options>(args).WithParsed(o => options = o);

            Assert.NotNull(options);
            Assert.True(options.Ssh);
            Assert.False(options.Telnet);
            Assert.Equal("host.example", options.Hostname);
            Assert.Equal(2222, options.Port);
            Assert.Equal("alice", options.Username);
            Assert.Equal("secret", options.Password);
            Assert.Equal("key.ppk", options.PrivKey);
            Assert.Equal("phrase", options.Passphrase);
            Assert.Equal("run.sh", options.Script);
            Assert.Equal("/srv", options.RemoteDirectory);
            Assert.Equal("Web", options.SessionName);
            Assert.True(options.LogEnabled);
            Assert.Equal(new[] { "1", "2" }, options.SessionIDs);
            Assert.True(options.OnlyAsk);
        }

        [Fact]
        public void NonNumericPortIsAParseError()
        {
            // A null HelpWriter keeps the parser from printing help and error text during the
            // test.
            var parser = new Parser(settings => settings.HelpWriter = null);
            var errors = parser.ParseArguments<Options>(new[] { "-o", "abc" }).Errors.ToList();

            // "abc" cannot convert to the numeric Port, so the error is a format conversion error
            // whose NameInfo names the short option o.
            Assert.Contains(errors, e => e is BadFormatConversionError && ((BadFormatConversionError)e).NameInfo.ShortName == "o");
        }

        [Fact]
        public void EulaFlagIsStoredOnlyWhenSet()
        {
            Assert.False(RegistryHelper.GetEulaAccepted());

            RegistryHelper.SetEulaAccepted();

            Assert.True(RegistryHelper.GetEulaAccepted());
        }

        [Fact]
        public void OptInDialogIsShownUntilTheUserOptsInOrSkips()
        {
            // With no stored values, opt-in is enabled but not required, so the dialog is due.
            var manager = new OptInManager(new OptInRegistry());
            Assert.True(manager.IsOptInEnabled);
            Assert.False(manager.IsOptInRequired);
            Assert.True(manager.ShouldShowOptInDialog);

            // The setter writes straight to the registry, which is why a second manager reading
            // fresh values sees it.
            manager.HasUserSkippedOptIn = true;
            var readBack = new OptInManager(new OptInRegistry());
            Assert.True(readBack.HasUserSkippedOptIn);
            Assert.False(readBack.HasUserOptedIn);
            Assert.False(readBack.ShouldShowOptInDialog);

            // Opting in also hides the dialog, even with the skip flag cleared.
            manager.HasUserSkippedOptIn = false;
            manager.HasUserOptedIn = true;
            Assert.False(new OptInManager(new OptInRegistry()).ShouldShowOptInDialog);
        }

        [Fact]
        public void OptInLocalStorageRoundTrip()
        {
            var storage = new OptInLocalStorage<Model.OptIn>(new OptInRegistry());
            // Reading when nothing is stored gives an empty address, not null.
            Assert.Equal(string.Empty, storage.Read().EmailAddress);

            storage.Save(new Model.OptIn { EmailAddress = "alice@example.com" });

            Assert.Equal("alice@example.com", storage.Read().EmailAddress);
        }

        private static SalesForceService NewService()
        {
            return new SalesForceService(new SalesForceConfigurationProvider(), new OptInToUserInformationConverter(), new OptInResultFactory());
        }

        private static async Task<IOptInResult> SendWhileAnswering(HttpStatusCode status, Action<HttpListenerRequest, string> inspect)
        {
            using (var listener = new HttpListener())
            {
                // The listener binds to the same URL the service posts to, so that URL must be one
                // this machine can listen on. It must also end with a slash, as HttpListener
                // prefixes require.
                listener.Prefixes.Add(new SalesForceConfigurationProvider().Url);
                listener.Start();
                // The answering task is started before SendAsync, so the request finds the
                // listener waiting. It handles exactly one request and replies with the given
                // status.
                var answer = Task.Run(async () =>
                {
                    var context = await listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        inspect(context.Request, reader.ReadToEnd());
                    }
                    context.Response.StatusCode = (int)status;
                    context.Response.Close();
                });

                var result = await NewService().SendAsync(new Model.OptIn { EmailAddress = "alice@example.com" });
                // Awaiting the answer also rethrows anything thrown inside inspect.
                await answer;
                return result;
            }
        }

        [Fact]
        public async Task OptInIsPostedAsJsonWithTheToken()
        {
            string token = null;
            JObject body = null;

            var result = await SendWhileAnswering(HttpStatusCode.OK, (request, text) =>
            {
                token = request.Headers["SecurityToken"];
                body = JObject.Parse(text);
            });

            Assert.True(result.Success);
            // The token and campaign values come from the configuration provider that the service
            // was built with.
            Assert.Equal("test-token", token);
            // The body is a Submission array whose first entry holds the Email and the CampaignID.
            Assert.Equal("alice@example.com", (string)body["Submission"][0]["Email"]);
            Assert.Equal("test-campaign", (string)body["Submission"][0]["CampaignID"]);
        }

        [Fact]
        public async Task ServerErrorIsReportedAsUnavailable()
        {
            // A 500 answer becomes a failed result with a fixed message, not an exception.
            var result = await SendWhileAnswering(HttpStatusCode.InternalServerError, (request, text) => { });

            Assert.False(result.Success);
            Assert.Equal("Remote service is not available.", result.ErrorMessage);
        }

        [Fact]
        public async Task ClosedPortIsAFailure()
        {
            // Nothing is listening at the URL, so the send fails to connect. This gives a failed
            // result with a non-empty message, provided no other program is using that URL.
            var result = await NewService().SendAsync(new Model.OptIn { EmailAddress = "alice@example.com" });

            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        }
    }
}
