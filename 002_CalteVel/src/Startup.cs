/*
 * Registers the add-in with Revit at startup. OnStartup forces TLS 1.2 for outgoing requests, and
 * then ICONBIMRevit makes sure a WPF application object exists and registers the ICONBIM view as a
 * dockable pane. After that the toolbar is built, and the external event, the controlled
 * application and the pane id are stored in Global for later use. When a WPF application is
 * already running, ICONBIMRevit reuses it; if that application is not this add-in's App,
 * ICONBIMRevit also supplies the dispatcher helper and the resources the views look up.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;

using CalteVel.Views;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

using System.IO;
using CalteVel.Model;
using CalteVel.RevitCommands.Legacy.Utilities;
using CalteVel.ViewModel;
using CalteVel.Web;
using System.Security.Cryptography;
using CalteVel.RevitCommands.Legacy;
using CalteVel.RevitCommands;
using GalaSoft.MvvmLight.Ioc;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Web;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using GalaSoft.MvvmLight.Threading;

namespace CalteVel
{
    public partial class AppStart : IExternalApplication
    {
        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        public Result OnStartup(UIControlledApplication application)
        {
            //Makes sure the server is actually communicated with as TLS 1.0 is disabled server side.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // All the work happens in the constructor, which registers the pane as a side effect,
            // so the instance is not kept.
            new ICONBIMRevit(ref application);
            CreateToolbar(ref application);
            // Revit API work triggered from the pane has to run inside a Revit API context, so it
            // goes through this external event.
            Global.evt = ExternalEvent.Create(new RevitCommands.DragDropExternalEventHandler());
            Global.controlledApplication = application.ControlledApplication;
            // This id must match the Guid that ICONBIMRevit uses to register the pane, or lookups
            // through Global will not find the pane.
            Global.dockablePaneId = new DockablePaneId(new Guid("{9e5b6e68-31b6-41f5-bb85-ab0425cadeef}"));

            return Result.Succeeded;
        }


    }

    public class ICONBIMRevit 
    {
        
        #region Variables
        Views.ICONBIM mainWindow;
        App app;
        #endregion
        #region Constructor
        public ICONBIMRevit(ref UIControlledApplication revitApp)
        {

            //Ensure there is only one App running
            if (System.Windows.Application.Current == null)
            {
                this.app = new App();
                this.app.InitializeComponent();
                this.mainWindow = new ICONBIM();
            }
            else
            {
                this.app = System.Windows.Application.Current as App;
                // The as cast gives null when the running application belongs to other code rather
                // than to this add-in.
                if (this.app == null)
                {
                    // Another add-in's application: give it what App() and App.xaml give the views.
                    DispatcherHelper.Initialize();
                    System.Windows.Application.Current.Resources["Locator"] = new ViewModelLocator();
                    System.Windows.Application.Current.Resources["BooleanToVisibilityConverter"] = new BooleanToVisibilityConverter();
                }
                this.mainWindow = new ICONBIM();
            }

            var paneId = new DockablePaneId(new Guid("{9e5b6e68-31b6-41f5-bb85-ab0425cadeef}"));
            revitApp.RegisterDockablePane(paneId, "IconBIM Family Library", mainWindow);

        }
        #endregion
    }
}
