using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace QuickClipboard
{
    internal static class Program
    {
        private const string MutexName = "Local\\QuickClipboard.6F2A31E8-5D74-4F32-B749-09297A7E783A";
        private const string ActivationEventName = "Local\\QuickClipboard.Show.6F2A31E8-5D74-4F32-B749-09297A7E783A";

        [STAThread]
        private static void Main(string[] commandLineArgs)
        {
            if (UpdateInstaller.TryHandleCommandLine(commandLineArgs))
            {
                return;
            }
            WriteStartupDiagnostic();
            AppSettings settings = AppSettings.Load();
            UiTheme.ConfigureTheme(settings.Theme);
            UiTheme.ConfigureAppLogo(settings.CustomLogoFileName);
            AppStringSet strings = AppStrings.ForLanguage(settings.Language);

            bool createdNew;
            using (var activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName, out createdNew))
            using (var appMutex = new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    activationEvent.Set();
                    return;
                }

                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += delegate (object sender, ThreadExceptionEventArgs args)
                {
                    AppLog.Write("UI thread exception", args.Exception);
                    MessageBox.Show(
                        strings.UnexpectedError,
                        strings.ApplicationName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                };
                AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs args)
                {
                    AppLog.Write("Unhandled exception", args.ExceptionObject as Exception);
                };

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                try
                {
                    bool openDashboardOnStart = true;
                    bool exitForSmokeTest = false;
                    foreach (string commandLineArgument in commandLineArgs)
                    {
                        if (string.Equals(commandLineArgument, "--background", StringComparison.OrdinalIgnoreCase))
                        {
                            openDashboardOnStart = false;
                        }
                        else if (string.Equals(commandLineArgument, "--exit-smoke-test", StringComparison.OrdinalIgnoreCase))
                        {
                            openDashboardOnStart = false;
                            exitForSmokeTest = true;
                        }
                    }

                    var context = new QuickPasteContext(openDashboardOnStart, settings, activationEvent);
                    System.Windows.Forms.Timer exitTimer = null;
                    try
                    {
                        if (exitForSmokeTest)
                        {
                            exitTimer = new System.Windows.Forms.Timer();
                            exitTimer.Interval = 900;
                            exitTimer.Tick += delegate
                            {
                                exitTimer.Stop();
                                context.ExitThread();
                            };
                            exitTimer.Start();
                        }
                        Application.Run(context);
                    }
                    finally
                    {
                        if (exitTimer != null)
                        {
                            exitTimer.Dispose();
                        }
                    }
                }
                catch (Exception exception)
                {
                    AppLog.Write("Application startup failed", exception);
                    MessageBox.Show(
                        string.Format(strings.StartupFailedFormat, exception.Message),
                        strings.ApplicationName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }

        private static void WriteStartupDiagnostic()
        {
            try
            {
                using (Process currentProcess = Process.GetCurrentProcess())
                {
                    AppLog.WriteDiagnostic(string.Format(
                        "application start version={0} pid={1} session={2} processBits={3} clr={4} os={5}",
                        Assembly.GetExecutingAssembly().GetName().Version,
                        currentProcess.Id,
                        currentProcess.SessionId,
                        Environment.Is64BitProcess ? 64 : 32,
                        Environment.Version,
                        Environment.OSVersion.VersionString.Replace('\r', ' ').Replace('\n', ' ')));
                }
            }
            catch
            {
                // Diagnostics never influence application startup.
            }
        }
    }
}
