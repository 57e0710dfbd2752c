using Autodesk.Revit.UI;

namespace CalteVel.RevitCommands.Legacy.Utilities
{
    public enum messageType
    {
        confirmation,
        warning,
        error
    }

    public static class NotificationManager
    {
        public static void Notify(string title, string message, messageType type)
        {
            TaskDialog.Show(title, message);
        }
    }
}
