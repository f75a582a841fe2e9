using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace AllaVia
{
    /// <summary>
    /// Application entry point.  Unhandled exceptions from any thread are
    /// written to the status display and the log file.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Command line switch that runs the settings self test instead of
        /// the user interface.
        /// </summary>
        public const string SelfTestArgument = "--selftest";

        protected override void OnStartup(StartupEventArgs e)
        {
            // Checked before any handler is attached, and matched in any position and in any
            // letter case. Environment.Exit ends the process with the self test's result as the
            // exit code before base.OnStartup runs, so the StartupUri main window never opens.
            if (e.Args.Any(delegate(string a)
                {
                    return string.Equals(a, SelfTestArgument, StringComparison.OrdinalIgnoreCase);
                }))
            {
                Environment.Exit(SettingsSelfTest.RunAndReport());
                return;
            }

            this.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // Handlers are attached first so exceptions thrown by Startup subscribers are also
            // logged.
            base.OnStartup(e);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogUnhandled("UI thread", e.Exception);
            // Marking the exception handled keeps the application running after a UI-thread
            // exception.
            e.Handled = true;
        }

        private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Logging only; this event fires on worker threads and cannot stop the process from
            // ending. ExceptionObject may not be an Exception, leaving null here.
            LogUnhandled("background thread", e.ExceptionObject as Exception);
        }

        private void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LogUnhandled("unobserved task", e.Exception);
            // Marking the exception observed stops it from being raised again when the task is
            // collected.
            e.SetObserved();
        }

        private static void LogUnhandled(string origin, Exception exception)
        {
            string text = exception == null
                ? "Unhandled exception on the " + origin + " (no exception object available)"
                : string.Format("Unhandled exception on the {0}: {1}", origin, exception);
            // Never let the logging itself throw from here.
            try { Globals.WriteStatus(text); } catch { }
            try { Globals.Write2LogFile(string.Format("{0:yyyy/MM/dd HH:mm:ss}: {1}\n",
                      DateTime.Now, text)); } catch { }
            SettingsDiagnostics.Write(text);
        }
    }
}
