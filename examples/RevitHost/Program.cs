// Starts the add-in without Revit: this host does Revit's part with the stubs/RevitAPI stand-in and no more.
// It loads the add-in as Revit does, shows the ribbon panel's push buttons and the registered pane in one
// window, and runs a button's command as Revit does. Windows only, since WPF does not exist under Mono.
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace RevitHost
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var session = new RevitApplication();
            session.NewProjectDocument("Project1");
            var controlled = new UIControlledApplication(session);
            // As Revit does on load; the add-in creates its own WPF App while Application.Current is null.
            var addIn = new CalteVel.AppStart();
            addIn.OnStartup(controlled);

            var ribbon = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var button in controlled.GetRibbonPanels().SelectMany(p => p.GetItems()).OfType<PushButton>())
            {
                var item = new Button { Content = button.ItemText, Margin = new Thickness(2) };
                item.Click += (s, e) => RunCommand(button, session);
                ribbon.Children.Add(item);
            }
            var layout = new DockPanel();
            DockPanel.SetDock(ribbon, Dock.Top);
            layout.Children.Add(ribbon);
            layout.Children.Add((UIElement)new UIApplication(session).GetDockablePane(CalteVel.Global.dockablePaneId).FrameworkElement);

            var window = new Window { Title = "Revit stand-in", Content = layout, Width = 1000, Height = 800 };
            window.Closed += (s, e) =>
            {
                addIn.OnShutdown(controlled);
                Dispatcher.CurrentDispatcher.InvokeShutdown();
            };
            window.Show();
            Dispatcher.Run();
        }

        // The class named by the button, from its assembly, run over the session; a Failed result shows its message.
        static void RunCommand(PushButton button, RevitApplication session)
        {
            var type = Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName, true);
            var command = (IExternalCommand)Activator.CreateInstance(type);
            string message = "";
            if (command.Execute(new ExternalCommandData(new UIApplication(session)), ref message, new ElementSet()) == Result.Failed)
                MessageBox.Show(message, button.ItemText);
        }
    }
}
