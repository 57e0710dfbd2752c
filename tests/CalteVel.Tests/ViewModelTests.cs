/*
 * Checks the settings and main view models without a server: saving folders, the cascading
 * classification dropdowns and their reset, and the shortlist. The catalogue is read from the
 * library server's default data folder, so the dropdown lists match the site. The view models are
 * shared, so each test first sets up the state it relies on through TestSession.OnUi.
 */
using System.IO;
using System.Linq;
using CalteVel.Model;
using CalteVel.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalteVel.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public void SavingSettingsStoresBothFoldersAndHidesTheOverlay()
        {
            var settings = TestSession.Locator.Settings;
            var library = Path.Combine(TestSession.Root, "Library");
            var results = Path.Combine(TestSession.Root, "Results");
            TestSession.OnUi(() =>
            {
                settings.SettingsVisibility = true;
                settings.LocalLibrary = library;
                settings.SearchResults = results;

                // Saving copies both paths into Settings.Default and hides the settings overlay.
                settings.SaveCommand.Execute(null);
            });

            Assert.Equal(library, Settings.Default.LocalLibrary);
            Assert.Equal(results, Settings.Default.SearchResults);
            Assert.False(settings.SettingsVisibility);
        }

        [Fact]
        public void ChoosingAPrimaryClassListsItsSecondariesAndResetReturnsToTheFirstEntries()
        {
            var catalogue = JObject.Parse(File.ReadAllText(Path.Combine(LibraryServer.Server.DefaultDataFolder(), "catalogue.json")));
            var fullSearch = catalogue["FullSearch"].ToObject<FullSearch>();
            var viewModel = TestSession.Main;
            // Entry 1 is used so the selection differs from entry 0, which the reset restores.
            var primary = fullSearch.Classifications.primary[1];
            TestSession.OnUi(() =>
            {
                viewModel.FullSearch = fullSearch;
                viewModel.ResetCriteria();
                viewModel.SelectedPrimaryClass = primary;
            });

            // SecondaryClasses becomes the default dropdown text followed by the chosen primary's
            // secondaries, with that leading entry selected.
            Assert.Equal(Resources.DefaultDropdownText, viewModel.SecondaryClasses[0].name);
            Assert.Equal(primary.secondary, viewModel.SecondaryClasses.Skip(1));
            Assert.Same(viewModel.SecondaryClasses[0], viewModel.SelectedSecondaryClass);

            TestSession.OnUi(() =>
            {
                viewModel.SelectedSupplier = fullSearch.SupplierSection.suppliers[1];
                viewModel.SelectedDepartmentCode = fullSearch.DepartmentSection.departmentcode[1];
                viewModel.SelectedSecondaryClass = viewModel.SecondaryClasses[1];
                viewModel.SelectedTertiaryClass = viewModel.TertiaryClasses[1];
                // Every criterion is first moved off entry 0, so each Same assert below shows the
                // reset restored it.
                viewModel.ResetCriteria();
            });

            Assert.Same(fullSearch.SupplierSection.suppliers[0], viewModel.SelectedSupplier);
            Assert.Same(fullSearch.DepartmentSection.departmentcode[0], viewModel.SelectedDepartmentCode);
            Assert.Same(fullSearch.Classifications.primary[0], viewModel.SelectedPrimaryClass);
            Assert.Same(viewModel.Departments[0], viewModel.SelectedDepartment);
            Assert.Same(viewModel.SecondaryClasses[0], viewModel.SelectedSecondaryClass);
            Assert.Same(viewModel.TertiaryClasses[0], viewModel.SelectedTertiaryClass);
            Assert.Same(viewModel.Series[0], viewModel.SelectedSeries);
            Assert.Same(viewModel.Disciplines[0], viewModel.SelectedDiscipline);
            Assert.False(viewModel.AdvancedFilterStatus);
        }

        [Fact]
        public void TheShortlistTakesEachResultOnceAndGivesThemBack()
        {
            var viewModel = TestSession.Main;
            var items = new Items();
            foreach (var name in new[] { "Door", "Basin", "WC" })
                items.ItemsList.Add(new Item { displayname = name, fullfilename = name + ".rfa" });
            TestSession.OnUi(() =>
            {
                viewModel.ClearShortlist();
                viewModel.Results = items;
                viewModel.SelectedResult = items.ItemsList[0];
                // Selecting the same result twice still adds it to the shortlist only once.
                viewModel.SelectedResult = items.ItemsList[0];
            });
            Assert.Equal(new[] { "Door" }, viewModel.Shortlist.ItemsList.Select(x => x.displayname));

            TestSession.OnUi(() => viewModel.SelectAllResultsCommand.Execute(null));
            Assert.Equal(new[] { "Door", "Basin", "WC" }, viewModel.Shortlist.ItemsList.Select(x => x.displayname));

            // Removing Basin also clears its isinshortlist flag; Door and WC keep theirs.
            TestSession.OnUi(() => viewModel.RemoveItem.Execute(items.ItemsList[1]));
            Assert.Equal(new[] { "Door", "WC" }, viewModel.Shortlist.ItemsList.Select(x => x.displayname));
            Assert.Equal(new[] { true, false, true }, viewModel.Results.ItemsList.Select(x => x.isinshortlist));

            TestSession.OnUi(() => viewModel.ClearShortlistCommand.Execute(null));
            Assert.Empty(viewModel.Shortlist.ItemsList);
            Assert.All(viewModel.Results.ItemsList, x => Assert.False(x.isinshortlist));

            // After a search that came back with nothing.
            TestSession.OnUi(() =>
            {
                // With Results null, removing a shortlisted item must still take it off the
                // shortlist.
                viewModel.SelectedResult = items.ItemsList[0];
                viewModel.Results = null;
                viewModel.RemoveItem.Execute(items.ItemsList[0]);
            });
            Assert.Empty(viewModel.Shortlist.ItemsList);
        }
    }
}
