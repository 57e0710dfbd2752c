/*
 * Exercises the web client and the main view model against the test server: sign-in and its
 * refusals, single-session tokens, search filtering, copying a shortlist, and fetching CAD block
 * thumbnails. View model changes go through TestSession.OnUi, followed by polling with Until,
 * because copying and image fetching finish after the command returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalteVel.Common;
using CalteVel.Model;
using CalteVel.Properties;
using CalteVel.Web;
using Xunit;

namespace CalteVel.Tests
{
    public class SiteTests
    {
        static SiteTests()
        {
            Assert.NotNull(TestSession.Site);
        }

        /// <summary>A web client of its own, signed in as ICONAPI.SignIn signs in.</summary>
        static async Task<WebServices> SignedInClient()
        {
            // The fetched salt is decoded from Base64 and appended to the password before hashing.
            // The credentials are Base64 of the account, a colon and that hash, and they form the
            // auth header together with the token.
            var ws = new WebServices();
            var salt = Encryption.Base64Decode(await ws.GetSalt(Queries.Authenticate.AddQuery(Queries.pFunction, "getSalt"), "bob.engineer@example.com"));
            var credentials = Encryption.Base64Encode("bob.engineer@example.com:" + Encryption.Sha256Encrypt("BobPass#42" + salt));
            ws.SetAuthHeader(await ws.GetAuthToken(Queries.Authenticate.AddQuery(Queries.pFunction, "CADAuth"), credentials), credentials);
            return ws;
        }

        static async Task<Items> Search(WebServices ws, string keyword)
        {
            return await ws.getFromUrl<Items>(Queries.FullSearch.AddQuery("Keyword", keyword), CancellationToken.None);
        }

        /// <summary>
        /// Polls up to 200 times at 50 ms, about 10 seconds, and stops once done is true. The final
        /// assert fails the test if done never became true.
        /// </summary>
        static async Task Until(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
                await Task.Delay(50);
            Assert.True(done());
        }

        [Fact]
        public async Task SignInChecksThePasswordAndTheRevitAccess()
        {
            ICONAPI.SignOut();
            // A wrong password and an unknown account both return false. The third account throws
            // an HttpException whose message is 403.
            Assert.False(await ICONAPI.SignIn("alice.architect@example.com", "wrong"));
            Assert.False(await ICONAPI.SignIn("nobody@example.com", "Alice-Revit-2024"));
            var refused = await Assert.ThrowsAsync<System.Web.HttpException>(() => ICONAPI.SignIn("carol.viewer@example.com", "CarolNoRevit1"));
            Assert.Equal("403", refused.Message);
            Assert.True(await ICONAPI.SignIn("alice.architect@example.com", "Alice-Revit-2024"));
        }

        [Fact]
        public async Task ASecondSignInEndsTheFirstSession()
        {
            var first = await SignedInClient();
            var second = await SignedInClient();

            // After the second sign-in, the first client's token fails through both the async and
            // the blocking call.
            await Assert.ThrowsAsync<WebServices.NotAuthenticatedException>(() => Search(first, "door"));
            Assert.Throws<WebServices.NotAuthenticatedException>(() => first.getFromUrlNonAsync<Items>(Queries.FullSearch.AddQuery("Keyword", "door")));
            Assert.NotEmpty((await Search(second, "door")).ItemsList);
        }

        [Fact]
        public async Task SearchAnswersOnlyTheItemsMatchingEveryCriterion()
        {
            var ws = await SignedInClient();
            // Both filters apply: supplier 11 leaves only ABC-1234, and supplier 12 with the same
            // keyword leaves nothing.
            var url = Queries.FullSearch.AddQuery("Keyword", "single").AddQuery("SupplierID", "11");

            var results = await ws.getFromUrl<Items>(url, CancellationToken.None);

            Assert.Equal(new[] { "ABC-1234" }, results.ItemsList.Select(x => x.classification));
            Assert.Empty((await ws.getFromUrl<Items>(Queries.FullSearch.AddQuery("Keyword", "single").AddQuery("SupplierID", "12"), CancellationToken.None)).ItemsList);
        }

        [Fact]
        public async Task CopyDownloadsNewFamiliesAndListsTheMissingOne()
        {
            TestSession.SignIn();
            // An empty keyword returns the whole catalogue, from which two items are picked by
            // classification.
            var all = await Search(await SignedInClient(), "");
            var door = all.ItemsList.Single(x => x.classification == "ABD-2041");
            var wc = all.ItemsList.Single(x => x.classification == "SAN-3105");
            var viewModel = TestSession.Main;
            TestSession.OnUi(() =>
            {
                viewModel.Shortlist.ItemsList.Clear();
                viewModel.Shortlist.ItemsList.Add(wc);
                viewModel.Shortlist.ItemsList.Add(door);
                // Blanked so that the wait below ends only when the copy sets the text to Close.
                viewModel.CancelCloseButtonText = "";
                // The shortlist outlives a search that came back with nothing.
                viewModel.Results = null;

                viewModel.CopyCommand.Execute(null);
            });
            await Until(() => viewModel.CancelCloseButtonText == "Close");

            Assert.True(File.Exists(Path.Combine(Settings.Default.LocalLibrary, door.classification, door.fullfilename)));
            Assert.True(File.Exists(Path.Combine(Settings.Default.SearchResults, door.filename)));
            // The door lands in both folders, while the WC is reported by its display name as the
            // item that could not be copied.
            Assert.Equal(new[] { wc.displayname }, viewModel.ErrorList);
        }

        [Fact]
        public async Task ShowingCadBlocksDownloadsEachResultsImage()
        {
            TestSession.SignIn();
            var viewModel = TestSession.Main;
            var results = await Search(await SignedInClient(), "door");
            TestSession.OnUi(() =>
            {
                viewModel.Site = TestSession.Site;
                // Starting from item images, the toggle switches to CAD blocks and fetches one
                // thumbnail per result.
                viewModel.CADBlockImageVisibility = false;
                viewModel.ItemImageVisibility = true;
                viewModel.Results = results;

                viewModel.ToggleResultsImageCommand.Execute(null);
            });
            await Until(() => viewModel.Results.ItemsList.All(x => x.cadBlockThumbnail != null));

            foreach (var item in viewModel.Results.ItemsList)
            {
                Assert.StartsWith(Settings.Default.SearchResults, item.cadBlockThumbnail);
                Assert.True(File.Exists(item.cadBlockThumbnail));
            }
        }
    }
}
