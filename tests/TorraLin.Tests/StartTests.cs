/*
 * Starts the app through AppRun with no user stored and checks that the rendered screen text is
 * the login page, with its settings toolbar, two input fields and reset button.
 */
using Xunit;

namespace TorraLin.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsFromSplashActivityOnTheLoginPageWhenNoUserIsStored()
        {
            using (var app = new AppRun())
            {
                var screen = app.Start("<Login>");
                Assert.Contains("toolbar: Settings", screen);
                Assert.Contains("[Type user name here: ]", screen);
                Assert.Contains("[Type password here: ]", screen);
                Assert.Contains("<Reset Password>", screen);
            }
        }
    }
}
