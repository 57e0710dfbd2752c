/*
 * Drives the add-in against a fresh Revit project document in each test. The tests cover dropping
 * a library item so its family is loaded, placed and stamped, resetting colours on library
 * families only, and the shared-parameter binder's binding, updating and error logging. The drop
 * tests build the same door item, set Global.evt and Global.dragFamily, start the drag, and then
 * inspect the document with filtered element collectors.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CalteVel.Common;
using CalteVel.Model;
using CalteVel.Properties;
using CalteVel.RevitCommands;
using CalteVel.RevitCommands.Legacy.Utilities;
using Xunit;

namespace CalteVel.Tests
{
    public class RevitTests
    {
        /// <summary>
        /// Each call creates its own Application, so every test starts with a document holding no
        /// families or instances.
        /// </summary>
        static Document NewModel()
        {
            var app = new Application();
            return app.NewProjectDocument("Model");
        }

        /// <summary>
        /// Only the classification varies between tests. It names the local library subfolder,
        /// while the file names and version 2 stay fixed for the assertions.
        /// </summary>
        static Item DoorItem(string classification)
        {
            return new Item { classification = classification, displayname = "Door Single Leaf 926mm", fullfilename = "Door_Single(2).rfa",
                filelocation = "files/ABC-1234/Door_Single(2).rfa", familyversion = 2 };
        }

        static void DragAndDrop(Item item)
        {
            // As AppStart.OnStartup creates the event and ICONBIM's drag starts the drop.
            Global.evt = ExternalEvent.Create(new DragDropExternalEventHandler());
            Global.dragFamily = item;
            // The tests assert straight after this returns, so they rely on loading and placing
            // being complete by then.
            UIApplication.DoDragDrop(item, new DropHandler());
        }

        /// <summary>
        /// Single fails if more than one family was loaded. The family name is the file name
        /// without .rfa, e.g. Door_Single(2). Version 2 must appear as the text "2" on every type.
        /// </summary>
        static void AssertLoadedPlacedAndStamped(Document doc, string familyName, int version)
        {
            var family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Single();
            Assert.Equal(familyName, family.Name);
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)));
            foreach (var id in family.GetFamilySymbolIds())
                Assert.Equal(version.ToString(), doc.GetElement(id).LookupParameter("ICONFamilyVersion").AsString());
        }

        [Fact]
        public void DroppedFamilyFromTheLibraryIsLoadedPlacedAndStamped()
        {
            var doc = NewModel();
            var item = DoorItem("LOC-0001");
            // The drop finds the file at LocalLibrary/LOC-0001/Door_Single(2).rfa, so no download
            // is needed.
            var folder = Path.Combine(Settings.Default.LocalLibrary, item.classification);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, item.fullfilename), "family");

            DragAndDrop(item);

            AssertLoadedPlacedAndStamped(doc, "Door_Single(2)", 2);
        }

        [Fact]
        public void DroppedFamilyMissingLocallyIsDownloadedFirst()
        {
            // Signing in is needed because the file is removed below and has to be fetched from
            // the site.
            TestSession.SignIn();
            var doc = NewModel();
            var item = DoorItem("ABC-1234");
            var path = Path.Combine(Settings.Default.LocalLibrary, item.classification, item.fullfilename);
            // File.Delete raises no error when the file is already gone, as long as its folder
            // exists.
            File.Delete(path);

            DragAndDrop(item);

            // The file reappearing at the same path shows it was downloaded into the library
            // before being loaded.
            Assert.True(File.Exists(path));
            AssertLoadedPlacedAndStamped(doc, "Door_Single(2)", 2);
        }

        [Fact]
        public void ResetColoursClearsOnlyTheLibraryFamiliesOverrides()
        {
            var doc = NewModel();
            TestSession.OnUi(() => TestSession.Main.Site = "http://127.0.0.1/");
            var red = new OverrideGraphicSettings().SetProjectionLineColor(new Color(255, 0, 0));
            // Places one door instance and, in a single transaction, sets the type's model URL
            // (only when one is given) and a red line override. A null url gives a family named
            // Other with no URL.
            FamilyInstance Place(string url)
            {
                var symbol = new FamilySymbol(doc, new Family(doc, url ?? "Other", BuiltInCategory.OST_Doors), "Type");
                var instance = new FamilyInstance(doc, symbol);
                using (var t = new Transaction(doc, "Layout"))
                {
                    t.Start();
                    if (url != null) symbol.get_Parameter(BuiltInParameter.ALL_MODEL_URL).Set(url);
                    doc.ActiveView.SetElementOverrides(instance.Id, red);
                    t.Commit();
                }
                return instance;
            }
            var library = Place("http://127.0.0.1/items/ABC-1234");
            var other = Place(null);
            string message = null;

            var result = new ResetColourCommand().Execute(new ExternalCommandData(new UIApplication(doc.Application)), ref message, new ElementSet());

            Assert.Equal(Result.Succeeded, result);
            // An invalid colour means the override was cleared. The instance without a URL keeps
            // its red line.
            Assert.False(doc.ActiveView.GetElementOverrides(library.Id).ProjectionLineColor.IsValid);
            Assert.True(doc.ActiveView.GetElementOverrides(other.Id).ProjectionLineColor.IsValid);
        }

        [Fact]
        public void BindingASecondCategoryKeepsTheFirst()
        {
            var doc = NewModel();
            var uiApp = new UIApplication(doc.Application);
            var door = new Family(doc, "Door", BuiltInCategory.OST_Doors);
            var doorType = new FamilySymbol(doc, door, "Door");
            var window = new Family(doc, "Window", BuiltInCategory.OST_Windows);
            var windowType = new FamilySymbol(doc, window, "Window");

            // Versions 4 and 7 differ so each type's value can be traced. The window binding must
            // not drop the door category.
            Assert.True(SharedParamBinder.BindICONFamilyVersion(door, 4, uiApp, true));
            Assert.True(SharedParamBinder.BindICONFamilyVersion(window, 7, uiApp, true));

            Assert.Equal("4", doorType.LookupParameter("ICONFamilyVersion").AsString());
            Assert.Equal("7", windowType.LookupParameter("ICONFamilyVersion").AsString());
        }

        [Fact]
        public void AFamilyVersionBoundToInstancesIsNotTakenForATypeBinding()
        {
            var doc = NewModel();
            var uiApp = new UIApplication(doc.Application);
            var door = new Family(doc, "Door", BuiltInCategory.OST_Doors);
            new FamilySymbol(doc, door, "Door");
            // Binds the same ICONFamilyVersion definition to door instances beforehand, so the
            // binder finds a binding of the other kind.
            var categories = doc.Application.Create.NewCategorySet();
            categories.Insert(door.FamilyCategory);
            var definition = SharedParamBinder.GetOrCreateSharedParamDefinition(SharedParamBinder.GetOrCreateSharedParamsGroup(
                SharedParamBinder.GetOrCreateSharedParamsFile(doc.Application), "ICON"), SpecTypeId.String.Text, "ICONFamilyVersion", true);
            using (var t = new Transaction(doc, "Bind"))
            {
                t.Start();
                doc.ParameterBindings.Insert(definition, doc.Application.Create.NewInstanceBinding(categories));
                t.Commit();
            }

            Assert.False(SharedParamBinder.BindICONFamilyVersion(door, 4, uiApp, true));
        }

        [Fact]
        public void UpdateParameterRefusesAValueANumberCannotTake()
        {
            var doc = NewModel();
            // Thickness is stored as a double, so "thick" cannot be converted while "0.3" can.
            var type = new FloorType(doc, "Floor");
            type.AddParameter("Thickness", StorageType.Double, 0.2);
            using (var t = new Transaction(doc, "Update"))
            {
                t.Start();
                // With false, the updates run inside the transaction started here.
                Assert.False(SharedParamBinder.UpdateParameter(type, "Thickness", "thick", doc, false));
                Assert.True(SharedParamBinder.UpdateParameter(type, "Thickness", "0.3", doc, false));
                t.Commit();
            }

            // The refused value's own transaction is rolled back, so the next update can start one.
            Assert.False(SharedParamBinder.UpdateParameter(type, "Thickness", "thick", doc, true));
            Assert.True(SharedParamBinder.UpdateParameter(type, "Thickness", "0.4", doc, true));
            Assert.Equal(0.4, type.LookupParameter("Thickness").AsDouble());
        }

        [Fact]
        public void AGroupWithoutADefinitionFileIsLoggedAndNull()
        {
            // Counting lines first means exactly one new entry is expected, whether or not the log
            // existed.
            var before = File.Exists(ISExceptionHandling.LogFile) ? File.ReadAllLines(ISExceptionHandling.LogFile).Length : 0;

            Assert.Null(SharedParamBinder.GetOrCreateSharedParamsGroup(null, "ICON"));

            var lines = File.ReadAllLines(ISExceptionHandling.LogFile);
            Assert.Equal(before + 1, lines.Length);
            Assert.Contains("SharedParamBinder.GetOrCreateSharedParamsGroup", lines.Last());
        }
    }
}
