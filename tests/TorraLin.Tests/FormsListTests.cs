/*
 * Tests of the forms list after login: refreshing all forms or one, what a failed refresh keeps,
 * the logs page, drafts and the json page. Each test drives the app through an AppRun and checks
 * the outcome in two ways, by polling the app's database for log rows and table counts, and by
 * reading the rendered screen text.
 */
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace TorraLin.Tests
{
    /// <summary>The forms list, the logs, the drafts list and the json page.</summary>
    public class FormsListTests
    {
        /// <summary>
        /// Counts log rows whose ActionMessage matches a LIKE pattern; each form type writes a "was
        /// saved" row whenever its definition is stored.
        /// </summary>
        const string Saved = "select count(*) from Logs where ActionMessage like ?";

        [Fact]
        public void RefreshDownloadsTheFormsAgainAndATitleOpensItsDrafts()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                // The test waits for the login's own save first, so that each count below starts
                // at 1.
                app.WaitForScalar(1, Saved, "%content type 'daily_report' was saved%");
                // Refresh All asks for confirmation. No leaves things as they are, and Yes saves
                // both types again, which brings each count to 2.
                app.Do("tap Refresh All");
                app.WaitFor("Do you wish to continue?");
                app.Do("tap No");
                app.Do("tap Refresh All");
                app.Do("tap Yes");
                app.WaitForScalar(2, Saved, "%content type 'daily_report' was saved%");
                app.WaitForScalar(2, Saved, "%content type 'site_inspection' was saved%");

                app.WaitFor("Last updated on");
                // After this refresh the daily_report count reaches 3 while site_inspection stays
                // at 2, so it stores only one type again.
                app.Do("tap Refresh.png");
                app.WaitFor("The local form definition will be deleted");
                app.Do("tap Yes");
                app.WaitForScalar(3, Saved, "%content type 'daily_report' was saved%");
                Assert.Equal(2, app.Scalar<int>(Saved, "%content type 'site_inspection' was saved%"));

                app.WaitFor("Last updated on");
                app.Do("tap Site inspection");
                Assert.Contains("<Add New>", app.WaitFor("Add New"));
            }
        }

        [Fact]
        public void ARefreshTheServerCannotAnswerKeepsTheStoredForms()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                app.WaitForScalar(1, Saved, "%content type 'daily_report' was saved%");
                // The stored definition is kept so it can be compared after a refresh that cannot
                // get it.
                string stored = app.Scalar<string>("select JsonControlsList from FormTypes where MachineName = 'daily_report'");
                // The server is restarted with the first user's uid changed, and after Refresh All
                // the app must still hold both form types.
                app.RestartServer(json => json["users"][0]["uid"] = 7);
                app.Do("tap Refresh All");
                app.Do("tap Yes");
                app.WaitFor("Last updated on");
                Assert.Equal(2, app.Scalar<int>("select count(*) from FormTypes"));

                // Without the daily_report bundle and the user's Reports entry, the server cannot
                // give that definition. The title must still be listed and its stored JSON must
                // stay unchanged.
                app.RestartServer(json =>
                {
                    json["bundles"].AsObject().Remove("daily_report");
                    json["users"][0]["content_types"].AsObject().Remove("Reports");
                });
                app.Do("tap Refresh.png");
                app.Do("tap Yes");
                Assert.Contains("Daily report", app.WaitFor("Last updated on"));
                Assert.Equal(stored, app.Scalar<string>("select JsonControlsList from FormTypes where MachineName = 'daily_report'"));
            }
        }

        [Fact]
        public void LogsShowNewestFirstAndClearEmptiesThem()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                app.Do("tap View logs");
                // Log rows render as lines starting with "- ". Because they are newest first, the
                // first row is the latest content-type save and the last row is the record count
                // written earlier.
                var rows = app.WaitFor("CLEAR LOGS").Split('\n').Where(l => l.StartsWith("- ")).ToList();
                Assert.Contains("content type", rows.First());
                Assert.Contains("Number of records in local db", rows.Last());
                app.Do("tap CLEAR LOGS");
                app.Do("tap Yes");
                // The test waits until the table is empty, then checks that no row lines are left
                // on the screen.
                app.WaitForScalar(0, "select count(*) from Logs");
                Assert.DoesNotContain("\n- ", app.Do("screen"));
            }
        }

        [Fact]
        public void DraftsAreListedReopenedAndDeleted()
        {
            using (var app = new AppRun(withServer: true))
            {
                // Add New stores a draft at once, before any Save. Going back lists it as the
                // Autosaved Draft, holding it brings up the delete icon, and Yes removes the row.
                app.LogIn();
                app.Do("tap Daily report");
                app.WaitFor("Add New");
                app.Do("tap Add New");
                app.WaitFor("Save draft");
                app.WaitForScalar(1, "select count(*) from DraftTypes");
                app.Do("back");
                app.WaitFor("- Autosaved Draft");
                app.Do("tap Autosaved Draft");
                app.WaitFor("Save draft");
                app.Do("back");
                app.WaitFor("- Autosaved Draft");
                app.Do("hold Autosaved Draft");
                app.Do("tap DeleteWhite.png");
                app.Do("tap Yes");
                app.WaitForScalar(0, "select count(*) from DraftTypes");
                Assert.DoesNotContain("- Autosaved Draft", app.Do("screen"));
            }
        }

        [Fact]
        public void SaveJsonPageWritesTheEditorsText()
        {
            using (var app = new AppRun())
            {
                app.Start();
                // The page is pushed straight onto the navigation stack, on the host's main
                // thread. Save then writes the editor's text to jsonControls.txt under HOME.
                Host.OnMainThread(() => Application.Current.MainPage.Navigation.PushAsync(new SaveJsonPage()));
                app.WaitFor("Save json file");
                app.Do("type Enter json text for controls={\"a\":1}");
                app.Do("tap Save json file");
                Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(app.Home, "jsonControls.txt")));
            }
        }
    }
}
