using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace AllaVia
{
    public partial class App : Application
    {
        // Diagnostic mode: `--selftest` runs the settings self-test and exits with its result
        // code, without showing a window.
        public const string SelfTestArgument = "--selftest";

        protected override void OnStartup(StartupEventArgs e)
        {
            // Matches in any position and in any letter case.
            if (e.Args.Any(a => string.Equals(a, SelfTestArgument, StringComparison.OrdinalIgnoreCase)))
            {
                // Exits before base.OnStartup runs, so the StartupUri main window is never created
                // and no last-chance handlers are attached.
                Environment.Exit(SettingsSelfTest.RunAndReport());
                return;
            }
            // Last-chance handlers: log exceptions that escape every other guard.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            // Handlers are attached first so exceptions thrown by Startup subscribers are also
            // logged.
            base.OnStartup(e);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogUnhandled("UI thread", e.Exception);
            // Keep running after logging.
            e.Handled = true;
        }

        private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Fires on worker threads; the CLR terminates the process right after this handler
            // returns, so this only logs.
            LogUnhandled("background thread", e.ExceptionObject as Exception);
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LogUnhandled("unobserved task", e.Exception);
            // Marking it observed keeps the runtime from escalating it on the finalizer thread
            // when the escalation policy is enabled.
            e.SetObserved();
        }

        private static void LogUnhandled(string origin, Exception exception)
        {
            // ExceptionObject may not be an Exception, leaving null here.
            string message = exception == null
                ? $"Unhandled exception on the {origin} (no exception object available)"
                : $"Unhandled exception on the {origin}: {exception}";
            try { Globals.WriteStatus(message); } catch { /* logging must never crash */ }
            try { Globals.Write2LogFile(string.Format("{0:yyyy/MM/dd HH:mm:ss}: {1}\n", DateTime.Now, message)); } catch { }
            SettingsDiagnostics.Write(message);
        }
    }
}
