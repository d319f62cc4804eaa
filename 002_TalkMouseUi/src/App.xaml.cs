using Microsoft.Toolkit.Uwp.Notifications;
using PostSharp.Aspects;
using System;
using System.CodeDom.Compiler;
using System.Windows;
using Windows.Foundation.Collections;

using TalkMouseUiCore;

namespace TalkMouseUi
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    [HandleExceptions]
    public partial class App : Application
    {


        public App()
        {
            // Nothing weaves [HandleExceptions], so exceptions that reach the dispatcher are reported through it here.
            DispatcherUnhandledException += (sender, e) => new HandleExceptionsAttribute().OnException(new MethodExecutionArgs(e.Exception));
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            ConfigureNotificationOnActivated();

            AppDomain.CurrentDomain.ProcessExit += OnExit;
            // Passes true only when launched without command-line arguments.
            TalkMouseUiCore.Main.Start(e.Args.Length == 0);
        }

        void OnExit(object sender, EventArgs e)
        {
            TalkMouseUiCore.Main.AttemptMdnsClose();
        }

        private void ConfigureNotificationOnActivated()
        {
            // Registered before the core starts, so notification clicks are handled from launch.
            ToastNotificationManagerCompat.OnActivated += (toastArgs) =>
            {
                ToastArguments args = ToastArguments.Parse(toastArgs.Argument);
                ValueSet userinput = toastArgs.UserInput;
                // Toast activation arrives off the UI thread, so the tray window is shown through
                // the dispatcher.
                Current.Dispatcher.Invoke(() =>
                {
                    // Ignore clicks that arrive before the core has created its UI handler.
                    if (TalkMouseUiCore.Main.uiHandler is null) return;
                    // make sure we don't open a second window if the user clicks on notification
                    if (args.TryGetValue("skipTray", out string _) && args.GetBool("skipTray")) return;
                    TalkMouseUiCore.Main.uiHandler.trayRef.ShowWindow();
                });
            };
        }
    }

}
