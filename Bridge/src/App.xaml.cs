using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Shell;
namespace Bridge
{
    /// <summary>
    /// Application Class
    /// </summary>
    public partial class App : Application,ISingleInstanceApp
    {
        public static string RadioArg = string.Empty;

        /// <summary>
        /// The name that identifies the single-instance lock; a second launch with the same name is
        /// handed to the running copy.
        /// </summary>
        private const string Unique = "SdrBridge unique string";
 
        [STAThread]
        public static void Main()
        {
            if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
            {
                var application = new App();

                application.InitializeComponent();
                application.Run();

                // Allow single instance code to perform cleanup operations
                SingleInstance<App>.Cleanup();
            }
        }
        /// <summary>
        /// Called in the running instance when another launch is attempted; it restores and raises
        /// the main window and ignores the arguments.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            if (Current.MainWindow.WindowState == WindowState.Minimized)
                Current.MainWindow.WindowState = WindowState.Normal;
            Current.MainWindow.Activate();
            Current.MainWindow.BringIntoView();

            return true;
        }

        // only for the first instance of the program
        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args.Length>0)
            {
                // Only the first argument is taken, and it is appended to any value already
                // present.
                RadioArg += e.Args[0]; // file association or command line arguments to this app is received here
            }
        }
    }
}
