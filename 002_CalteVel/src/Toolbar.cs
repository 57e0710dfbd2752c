using System.Reflection;
using Autodesk.Revit.UI;

namespace CalteVel
{
    public partial class AppStart
    {
        /// <summary>
        /// One ribbon panel with a push button for each command.
        /// </summary>
        private void CreateToolbar(ref UIControlledApplication application)
        {
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            RibbonPanel panel = application.CreateRibbonPanel("CalteVel");
            panel.AddItem(new PushButtonData("ShowLibrary", "Family Library", assemblyPath, typeof(RevitCommands.ShowLibraryCommand).FullName));
            panel.AddItem(new PushButtonData("ImportSpecification", "Import Specification Data", assemblyPath, typeof(RevitCommands.ImportSpecificationCommand).FullName));
            panel.AddItem(new PushButtonData("ClearSpecification", "Clear Specification Data", assemblyPath, typeof(RevitCommands.ClearSpecificationCommand).FullName));
            panel.AddItem(new PushButtonData("ColourByItemStatus", "Colour by Item Status", assemblyPath, typeof(RevitCommands.ColourByItemStatusCommand).FullName));
            panel.AddItem(new PushButtonData("ColourByFamilyStatus", "Colour by Family Status", assemblyPath, typeof(RevitCommands.ColourByFamilyStatusCommand).FullName));
            panel.AddItem(new PushButtonData("ResetColours", "Reset Colours", assemblyPath, typeof(RevitCommands.ResetColourCommand).FullName));
        }
    }
}
