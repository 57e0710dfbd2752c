using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using CalteVel.Model;

namespace CalteVel
{
    /// <summary>
    /// State shared between Revit's start-up, the pane and the Revit API context.
    /// </summary>
    public static class Global
    {
        public static ExternalEvent evt;
        public static ControlledApplication controlledApplication;
        public static DockablePaneId dockablePaneId;
        public static Item dragFamily;
    }
}
