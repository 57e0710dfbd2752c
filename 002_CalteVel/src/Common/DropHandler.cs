using Autodesk.Revit.UI;

namespace CalteVel.Common
{
    /// <summary>
    /// Runs when a family dragged from the pane is dropped on Revit; the load itself happens in
    /// DragDropExternalEventHandler, since Revit API calls must run inside Revit's API context.
    /// </summary>
    public class DropHandler : IDropHandler
    {
        public void Execute(UIDocument document, object data)
        {
            Global.evt.Raise();
        }
    }
}
