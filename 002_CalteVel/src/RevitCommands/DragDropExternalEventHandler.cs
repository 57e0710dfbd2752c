using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CalteVel.Properties;
using CalteVel.RevitCommands.Legacy.Utilities;
using CalteVel.Web;

namespace CalteVel.RevitCommands
{
    /// <summary>
    /// Loads Global.dragFamily into the active document, downloading it into the local library
    /// first when it is not there yet, and lets the user place one of its types.
    /// </summary>
    public class DragDropExternalEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            var item = Global.dragFamily;
            if (item == null)
                return;

            string classFolder = Path.Combine(Settings.Default.LocalLibrary, item.classification);
            string familyPath = Path.Combine(classFolder, item.fullfilename);
            if (!File.Exists(familyPath))
            {
                // Run off this thread, so the download's continuations don't wait for it.
                Task.Run(() => FileHandler.DownloadFile(item.filelocation, classFolder, item.fullfilename, CancellationToken.None)).Wait();
            }

            Document doc = app.ActiveUIDocument.Document;
            Family family;
            using (Transaction trans = new Transaction(doc, "Load Family"))
            {
                trans.Start();
                if (!doc.LoadFamily(familyPath, out family))
                {
                    string familyName = Path.GetFileNameWithoutExtension(familyPath);
                    family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                        .First(f => f.Name == familyName);
                }
                trans.Commit();
            }

            SharedParamBinder.BindICONFamilyVersion(family, item.familyversion, app, true);

            var symbol = doc.GetElement(family.GetFamilySymbolIds().First()) as FamilySymbol;
            app.ActiveUIDocument.PromptForFamilyInstancePlacement(symbol);
        }

        public string GetName()
        {
            return "CalteVel drag and drop";
        }
    }
}
