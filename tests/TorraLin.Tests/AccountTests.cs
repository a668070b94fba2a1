/*
 * Tests of starting the app, logging in, resetting the password, saving settings and logging out.
 * Each test drives the app through an AppRun: text commands tap and type, then the test waits for
 * screen text or polls the app's SQLite file. Tests with the server run it in-process, and some
 * restart the app or the server mid-test to check what survives.
 */
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace TorraLin.Tests
{
    /// <summary>Start, login, settings, reset password and logout.</summary>
    public class AccountTests
    {
        /// <summary>
        /// Counts log rows whose ActionMessage matches a LIKE pattern; the patterns passed start
        /// with %, so only the end of the message has to match.
        /// </summary>
        const string LogCount = "select count(*) from Logs where ActionMessage like ?";

        [Fact]
        public void StartWithAStoredUserChecksItWithTheServerWhenReachable()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                // With a user stored by LogIn, the restart checks that user against the server.
                // The log row is written after the screen appears, so WaitForScalar polls the
                // database for up to 20 seconds instead of reading it once.
                app.Restart("Hello Inspector!");
                app.WaitForScalar(1, LogCount, "%validated with the server. Redirecting to Forms Page.");

                // This changes the password in the app's own Users table, so the stored user no
                // longer matches the server and the next start lands on the login page.
                app.Execute("update Users set Password = ?", "changed-on-the-server");
                app.Restart("<Login>");
                app.WaitForScalar(1, LogCount, "%no longer valid on the server. Redirecting to Login Page.");

                // The matching password is restored, then the server is stopped. Server is set to
                // null so that Dispose, which uses Server?., does not dispose it a second time.
                app.Execute("update Users set Password = ?", "secret1");
                app.Server.DisposeAsync().AsTask().Wait();
                app.Server = null;
                app.Restart("Hello Inspector!");
                app.WaitForScalar(1, LogCount, "%no connection with the server. Redirecting to Forms Page.");
            }
        }

        [Fact]
        public void LoginStoresTheUserAndDownloadsTheFormsOrSaysWhy()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.Start();
                // The first login goes to an address where the test expects the unreachable
                // message.
                app.SetServerUrl("http://127.0.0.1:9/");
                app.Do("type User name=inspector");
                app.Do("type Password=secret1");
                app.Do("tap Login");
                app.WaitFor("The server is unreachable. Check internet connection.");

                // Port 0 lets the OS choose a free port. The site answers every path with a plain
                // HTML page, which the app must also report as unreachable without crashing, as
                // Host.Crashes shows.
                using (var website = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" }))
                {
                    website.MapFallback(() => Results.Content("<html><body>Welcome</body></html>", "text/html"));
                    website.StartAsync().GetAwaiter().GetResult();
                    app.SetServerUrl(website.Urls.First() + "/");
                    app.Do("tap Login");
                    app.WaitFor("The server is unreachable. Check internet connection.");
                    Assert.Empty(Host.Crashes);
                }

                // Back on the real server, an empty password is refused with a prompt and a wrong
                // one by the server. Neither attempt stores a user.
                app.SetServerUrl(app.Server.BaseUrl);
                app.Do("type Password=");
                app.Do("tap Login");
                app.WaitFor("Enter a user name and a password");
                app.Do("type Password=wrong");
                app.Do("tap Login");
                app.WaitFor("Wrong user name or password");
                Assert.Equal(0, app.Scalar<int>("select count(*) from Users"));

                // The right password stores the user and downloads both form types, and the list
                // then shows both titles.
                app.Do("type Password=secret1");
                app.Do("tap Login");
                var list = app.WaitFor("Last updated on");
                Assert.Contains("Hello Inspector!", list);
                Assert.Contains("Site inspection", list);
                Assert.Contains("Daily report", list);
                Assert.Equal("inspector", app.Scalar<string>("select Username from Users"));
                Assert.Equal(2, app.Scalar<int>("select count(*) from FormTypes"));
            }
        }

        [Fact]
        public void ResetPasswordShowsTheServersPageUntilClosed()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.Start();
                app.SetServerUrl(app.Server.BaseUrl);
                app.Do("tap Reset Password");
                // The page line is expected to hold the server's status and the page title, with
                // the connecting message already gone. After Close, no web element may remain on
                // the screen.
                var page = app.WaitFor("200 OK | Reset your password");
                Assert.Contains("user/password", page);
                Assert.DoesNotContain("Connecting to server ...", page);
                Assert.DoesNotContain("[web:", app.Do("tap Close"));
            }
        }

        [Fact]
        public void SettingsAreSavedAndHoldAfterARestart()
        {
            // No server is needed here. The restart must bring back the saved URL and the debug
            // switch, which the screen renders as "[x] on".
            using (var app = new AppRun())
            {
                app.Start();
                app.Do("tap Settings");
                Assert.Contains("Mobile app version - 4.2.7", app.WaitFor("Save Settings"));
                app.Do("type Server URL=http://127.0.0.1:5080/");
                app.Do("toggle Debug Mode");
                app.Do("tap Save Settings");
                app.WaitFor("The settings were saved.");
                app.Do("tap OK");

                app.Restart();
                app.Do("tap Settings");
                var settings = app.WaitFor("Save Settings");
                Assert.Contains("[Type Server URL Here: http://127.0.0.1:5080/]", settings);
                Assert.Contains("[x] on", settings);
            }
        }

        [Fact]
        public void LogoutDeletesTheStoredUserAndTheNextStartShowsTheLoginPage()
        {
            using (var app = new AppRun(withServer: true))
            {
                // Logout deletes the stored user only after Yes, so the next start has to show the
                // login page.
                app.LogIn();
                app.Do("tap Logout");
                app.WaitFor("<Yes>");
                app.Do("tap Yes");
                app.WaitFor("<Login>");
                Assert.Equal(0, app.Scalar<int>("select count(*) from Users"));
                app.Restart("<Login>");
            }
        }
    }
}
