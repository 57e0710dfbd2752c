/*
 * Sets up the WPF application object that hosts the add-in's views. The constructor prepares the
 * MVVM Light dispatcher helper and keeps the application alive until it is shut down explicitly,
 * and the OnStartup override hooks a handler that logs any unhandled exception and shows its
 * details.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight.Threading;
using CalteVel.RevitCommands.Legacy.Utilities;

namespace CalteVel
{
    public partial class App : Application
    {
        public App()
        {
            DispatcherHelper.Initialize();
            // With the default mode, closing the last WPF window would shut the application down
            // while Revit keeps running the add-in.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            base.OnStartup(e);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ISExceptionHandling.LogException(e.ExceptionObject as Exception, "Unhandled Execption");
            MessageBox.Show("Oops, something went wrong! Here are the details:" + Environment.NewLine + e.ExceptionObject.ToString(),
                            "Unhandled Exception!", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// The ICONAPI request helpers check this and return a default result, without contacting
        /// the server, while it is false.
        /// </summary>
        public static bool IsSignedIn { get; set; }
    }
}
