/*
 * Runs the desktop client's start-up and shutdown as a single instance per Windows user. Main
 * takes a named global mutex, and a second start that cannot take it forwards its command-line
 * arguments over a named-pipe WCF channel and exits. The first instance parses the arguments,
 * shows the EULA and opt-in dialogs, and launches the helper executable. It then opens the pipe
 * host on a background task and runs the WPF application with its first main window. The static
 * mutex, its ownership flag and the hot-key object are shared through the run, and Cleanup frees
 * them on normal exit or after an unhandled exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using ChromeTabs;
using CommandLine;
using CommandLine.Text;
using log4net;
using log4net.Config;
using VelmeVex.Utilities;
using VelmeVex.ViewModel;
using VelmeVex.View;
using VelmeVex.OptIn;

namespace VelmeVex
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static string CurDir = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).LocalPath;
		private static string PageantExe = Path.Combine(CurDir, "pageant.exe");
		private static Mutex mutex;
		private static bool hasMutexHandle;
		public static List<MainWindow> mainWindows = new List<MainWindow>();
		private static EulaWindow eula2Window;
		public static HotKeys hotKeys;
		private static OptInManager optInManager = new OptInManager(new OptInRegistry());
		public static bool DarkTheme = false;

		[STAThread]
		public static void Main(string[] args)
		{
			// setup logging
			XmlConfigurator.Configure();
			// Stores the process id in the log4net global context, where log layouts can read it
			// as "pid".
			GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id;

			// start single instance
			if (!SingleGlobalInstance(1000))
			{
				// A false here means another instance holds the mutex, so the arguments go to it
				// and this process ends before any UI is built.
				log.Info(PassParameters(args) ? "Successfully passed parameters to another window, exiting." : "Unable to pass parameters to another window, exiting.");
				return;
			}

			// log current version
			string curVersion = GetCurrentVersion();
			log.Info("VERSION: " + curVersion);

            // receive commandline args
			if (args == null || args.Length == 0)
			{
				// Logs the arguments even when they are empty.
				log.Info("Program started without arguments: " + string.Join(", ", args));
			}
			else
			{
				log.Info("Program started with following arguments: " + string.Join(" ", args));
			}

			Parser.Default.ParseArguments<Options>(args)
				.WithParsed(RunApplicationWithOptions)
				.WithNotParsed(errs => HandleParseError(errs, args));
		}

		// initialize mutex used to find another instance of Solar-PuTTY
		private static void InitMutex()
		{
			// The name joins the Global namespace with the domain and user name, so each Windows
			// user has a separate mutex across sessions.
			string mutexId = "Global\\D1AA3A08-C432-4D78-9E60-205C4FA0962C-" + Environment.UserDomainName + Environment.UserName;

			// The mutex is created unowned, and ownership comes only from WaitOne in
			// SingleGlobalInstance.
			mutex = new Mutex(false, mutexId);
			MutexAccessRule allowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
			MutexSecurity securitySettings = new MutexSecurity();
			securitySettings.AddAccessRule(allowEveryoneRule);
			mutex.SetAccessControl(securitySettings);
		}

		private static bool SingleGlobalInstance(int timeOut)
		{
			InitMutex();

			try
			{
				// A negative timeout waits without limit, while Main passes 1000, so a second
				// start waits at most one second.
				if (timeOut < 0)
				{
					hasMutexHandle = mutex.WaitOne(Timeout.Infinite, false);
				}
				else
				{
					hasMutexHandle = mutex.WaitOne(timeOut, false);
				}
					
			}
			catch (AbandonedMutexException)
			{
				// An abandoned mutex is still acquired by this thread, so it counts as owned and a
				// crashed earlier instance does not block start-up.
				hasMutexHandle = true;
			}
			return hasMutexHandle;
		}

		private static bool PassParameters(string[] args)
		{
			try
			{
				NetNamedPipeBinding pipeBind = new NetNamedPipeBinding();
				// The address is the host's base address plus the endpoint's relative name, which
				// is the user name with '\' replaced by '-', giving that name twice.
				string sLocalPipeWCFUrl = @"net.pipe://localhost/Solar-PuTTY-WCF/" + WindowsIdentity.GetCurrent().Name.Replace('\\', '-') + "/" + WindowsIdentity.GetCurrent().Name.Replace('\\', '-');
				using (ChannelFactory<IWcfService> pipeFactory = new ChannelFactory<IWcfService>(pipeBind, sLocalPipeWCFUrl))
				{
					var pipeProxy = pipeFactory.CreateChannel();

					pipeProxy.PassArguments(args);
				}
				return true;
			}
			catch (Exception)
			{
			}

			// Any failure to build or call the channel ends here, and Main logs which outcome
			// occurred.
			return false;
		}

		private static void HostWCF()
		{
			// Retries until Open succeeds, building a fresh ServiceHost each time because an
			// aborted host cannot be reopened.
			while (true)
			{
				ServiceHost host = new ServiceHost(
					typeof(WcfService),
					new Uri("net.pipe://localhost/Solar-PuTTY-WCF/" + WindowsIdentity.GetCurrent().Name.Replace('\\', '-'))
				);

				try
				{
					// Exposes metadata exchange over a named pipe, with HTTP and HTTPS metadata
					// retrieval switched off.
					ServiceMetadataBehavior smd = host.Description.Behaviors.Find<ServiceMetadataBehavior>()
						?? new ServiceMetadataBehavior();
					smd.HttpsGetEnabled = false;
					smd.HttpGetEnabled = false;
					smd.MetadataExporter.PolicyVersion = PolicyVersion.Policy15;
					host.Description.Behaviors.Add(smd);

					host.AddServiceEndpoint(
						ServiceMetadataBehavior.MexContractName,
						MetadataExchangeBindings.CreateMexNamedPipeBinding(),
						"mex"
					);

					host.AddServiceEndpoint(
						typeof(IWcfService),
						new NetNamedPipeBinding(),
						WindowsIdentity.GetCurrent().Name.Replace('\\', '-')
					);

					host.Open();
				}
				catch (Exception)
				{
					host.Abort();
					// Waits five seconds before the next attempt, for example while the pipe
					// address is still in use.
					Thread.Sleep(5000);
					continue;
				}

				break;
			}
		}

		private static void ShowOptInIfNeeded()
		{
			if (optInManager.IsOptInEnabled && optInManager.ShouldShowOptInDialog)
			{
				Window optInDialog;
				// The dialog is shown only when opt-in is enabled and due; the required variant is
				// used when opt-in is mandatory.
				if (optInManager.IsOptInRequired)
				{
					optInDialog = new RequiredOptInDialog(optInManager);
				}
				else
				{
					optInDialog = new OptionalOptInDialog(optInManager);
				}
				optInDialog.ShowDialog();
			}                                                 
		}
		
		private static void RunApplicationWithOptions(Options options)
		{
			if (!RegistryHelper.GetEulaAccepted())
			{
				log.Info("Displaying EULA dialog");
				eula2Window = new EulaWindow();
				eula2Window.ShowDialog();
			}

			ShowOptInIfNeeded();

			if (options.OnlyAsk)
			{
				// OnlyAsk ends the process with code 0 after the dialogs, before the helper
				// process, pipe host or window start.
				Environment.Exit(0);
			}

			//check to see if pagent is running, if not, start it.
			try
			{
				// Starts the helper only if no process with that name runs, and a failure is only
				// logged.
				if (!Process.GetProcessesByName("pageant").Any())
				{
					Process.Start(PageantExe, "");
				}																	  
			}
			catch (Exception ex)
			{
				log.Error(string.Format("Can't start pageant, {0}", ex));
			}
			// Runs on a pool thread so the host's retry loop cannot hold up the UI.
			new Task(App.HostWCF).Start();
			RunOptionsAndReturnExitCode(options);
		}
		
		private static void RunOptionsAndReturnExitCode(Options opts)
		{
			// Kept in a static field and set before the application and window are constructed.
			DarkTheme = opts.DarkTheme;
			App app = new App();
			app.InitializeComponent();

			// The handler logs the exception and runs Cleanup, so child processes and the mutex
			// are freed on a crash too.
			AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

			// The window's menu reads the hot-key labels as it is built, before Startup runs;
			// App_OnStartup then applies the stored switch, and the window follows the change.
			hotKeys = new HotKeys();
			
			var w = new MainWindow(new AppViewModel(), opts);
			mainWindows.Add(w);

			// If the EULA is still not accepted after the dialog, the window is never shown, Run
			// is not called, and the method falls through to the end log.
			if (RegistryHelper.GetEulaAccepted())
			{
				w.Show();
				app.Run();
			}

			log.Info("Program end");
		}

		/// <summary>
		/// Shows the parser's help text, with what was wrong, for a bad command line; called at
		/// start-up and, on a pipe thread, for the arguments of a second start; that call returns
		/// without waiting for the dialog.
		/// </summary>
		public static void HandleParseError(IEnumerable<Error> errs, string[] args)
		{
			log.Info("Unable to parse arguments: " + string.Join(", ", errs.Select(e => e.Tag)));
			var result = new Parser(settings => settings.HelpWriter = null).ParseArguments<Options>(args);
			string helpText = HelpText.AutoBuild(result);

			// With no Application yet, as at start-up, the dialog is shown modally here; otherwise
			// it is queued on the UI dispatcher.
			if (Application.Current == null)
			{
				new HelpCommandLineDialog(helpText).ShowDialog();
			}
			else
			{
				Application.Current.Dispatcher.BeginInvoke(new Action(() => new HelpCommandLineDialog(helpText).ShowDialog()));
			}
		}

		private static string GetCurrentVersion()
		{
			// Returns null if no loaded assembly has that name, so the log line then shows no
			// version.
			return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName()).FirstOrDefault(a => a.Name == "Solar-PuTTY")?.Version.ToString();
		}
		private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
		{
			log.FatalFormat("Ex: {0}", e.ExceptionObject);
			Cleanup();
		}

		private void App_OnStartup(object sender, StartupEventArgs e)
		{
			// Creates the hot-key object only if start-up reached here without one, then applies
			// the stored disabled setting.
			if(hotKeys == null) 
				hotKeys = new HotKeys();

			hotKeys.HotKeysDisabled = RegistryHelper.GetHotKeysDisabled();
		}

		private void App_OnExit(object sender, ExitEventArgs e)
		{
			Cleanup();
		}

		private static void Cleanup()
		{
			hotKeys?.Dispose();
			KillRemainingPuttyProcesses();

			if (mutex == null)
			{
				return;
			}

			// Only a mutex this process owns is released, then the handle is closed either way.
			if (hasMutexHandle)
			{
				try
				{
					mutex.ReleaseMutex();
				}
				catch (ApplicationException)
				{
					// A crash on another thread: the mutex is abandoned at exit, which the next
					// start accepts.
				}
			}
			mutex.Close();
		}

		private static void KillRemainingPuttyProcesses()
		{
			int currentPid = Process.GetCurrentProcess().Id;
			log.Debug($"Killing remaining putty processes for PID {currentPid}");
			// Passes the current process id as both arguments.
			ProcessHelper.KillProcessChildren(currentPid, currentPid);
		}
	}
}
