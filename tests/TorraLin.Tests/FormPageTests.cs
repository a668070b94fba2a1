/*
 * Drives the app through text commands and checks the screen text that comes back, covering the
 * form page: section navigation, each field type, conditions, drafts and submission. Each test
 * builds its own AppRun with a server, logs in and opens a new form by its title. Do sends one
 * command and returns the resulting screen, which the assertions search. WaitFor, WaitGone and
 * WaitForScalar hold the test until a delayed change appears, such as a lookup, a dialog or a log
 * row. Some tests then read what the server received, or query the local database through Scalar.
 */
using System;
using System.Linq;
using Xunit;

namespace TorraLin.Tests
{
    /// <summary>The form page: sections, each field type, validation, drafts and submit.</summary>
    public class FormPageTests
    {
        /// <summary>
        /// Each section must show only its own controls. The picker, Next and Previous must land on
        /// the expected section in the order General, Details, Other.
        /// </summary>
        [Fact]
        public void SectionsShowTheirOwnControlsAndTheOtherSectionHoldsTheRest()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                var general = app.OpenNewForm("Site inspection");
                Assert.Contains("Site name *", general);
                Assert.DoesNotContain("Overall score", general);
                app.Do("tap Select Section");
                Assert.Contains("<General>  <Details>  <Other>", app.Do("screen"));
                var details = app.Do("tap Details");
                Assert.Contains("Overall score", details);
                Assert.DoesNotContain("Site name *", details);
                // Next from Details reaches Other, the last section, and only that screen shows
                // the submit button here.
                var other = app.Do("tap Next Section");
                Assert.Contains("Site website", other);
                Assert.Contains("<Submit Form>", other);
                Assert.Contains("Overall score", app.Do("tap Previous Section"));
            }
        }

        [Fact]
        public void InputsAreCheckedAndASwitchShowsItsConditionedField()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                app.OpenNewForm("Site inspection");
                // A value that fails the email check is echoed with the "(!)" mark, and a valid
                // address clears the mark.
                Assert.Contains("[: bad] (!)", app.Do("type Contact email=bad"));
                Assert.DoesNotContain("(!)", app.Do("type Contact email=John@Example.com"));
                // The date is entered as year-month-day but shown as month/day/year, so 2026-12-01
                // renders as 12/01/2026.
                Assert.Contains("[date: 12/01/2026]", app.Do("pick Inspection date=2026-12-01"));
                Assert.DoesNotContain("What and where", app.Do("screen"));
                // The conditioned field stays hidden until the switch is on, and a second toggle
                // hides it again.
                var on = app.Do("toggle Hazards found");
                Assert.Contains("Yes\n[x] on\nHazard details", on);
                Assert.DoesNotContain("What and where", app.Do("toggle Hazards found"));

                app.Do("tap Next Section");
                Assert.Contains("[slider 0..10: 7]", app.Do("slide Overall score=7"));
                // A decimal comma is flagged while a point is accepted, so the number check
                // expects "." as the separator.
                Assert.Contains("[metres: 2,5] (!)", app.Do("type Width=2,5"));
                Assert.DoesNotContain("(!)", app.Do("type Width=2.5"));
            }
        }

        [Fact]
        public void AFieldShowsAtOnceWhenItsDependeesStartingValueMeetsItsConditionAndASliderSaysWhyItCannotBeBuilt()
        {
            using (var app = new AppRun(withServer: true))
            {
                // Blanks the max setting of the rating field in the audit_visit bundle before the
                // server restarts. The slider then cannot be built, and its error text appears
                // under Rating instead of the control.
                app.RestartServer(json => json["bundles"]["audit_visit"]["fields"]["field_rating"]["ConfigDetails"]["settings"]["max"] = "");
                app.LogIn("auditor", "secret2");
                var audit = app.OpenNewForm("Audit visit", "<Submit Form>");
                // The follow-up field is visible without any input because the dependee's starting
                // value already meets its condition. Toggling Audit passed hides it.
                Assert.Contains("Follow-up visit needed", audit);
                Assert.Contains("Rating\nValue is an invalid value for Minimum", audit);
                Assert.DoesNotContain("Follow-up visit needed", app.Do("toggle Audit passed"));
            }
        }

        [Fact]
        public void ASelectWithoutOptionsKeepsTheFieldsAfterItAndADateTakesItsConfiguredDefault()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                var report = app.OpenNewForm("Daily report", "<Submit Form>");
                // The Weather select has no options and renders as an empty "[ v ]", yet Summary
                // after it must still be rendered.
                Assert.Contains("Weather\n[ v ]", report);
                Assert.Contains("Summary", report);
                // The date and time show their configured defaults, 12/24/2026 and 14:30, although
                // nothing was entered.
                Assert.Contains("Next visit\n[date: 12/24/2026]\n[time: 14:30]", report);
            }
        }

        [Fact]
        public void SelectsListTheirOptionsAndACustomerNumberShowsTheCustomer()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                app.OpenNewForm("Site inspection");
                Assert.Contains("[ v Warehouse]", app.Do("pick Site type=Warehouse"));
                // The customer lookup finishes later than the typing, so the test waits for the
                // name instead of reading the screen Do returns. Here 101 gives Bakery Brown in
                // Shelbyville, and 102 gives Corner Shop in Ogdenville.
                app.Do("type Enter customer number=101");
                var customer = app.WaitFor("Bakery Brown");
                Assert.Contains("Shelbyville", customer);
                app.Do("type Enter customer number=102");
                Assert.Contains("Ogdenville", app.WaitFor("Corner Shop"));

                app.Do("tap Next Section");
                app.Do("pick Region=North");
                // Area options follow the chosen Region. An area from another region is not
                // offered, and picking it throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => app.Do("pick Area=South docks"));
                Assert.Contains("[ v North harbour]", app.Do("pick Area=North harbour"));
                app.Do("pick Region=South");
                Assert.Throws<InvalidOperationException>(() => app.Do("pick Area=North harbour"));
                Assert.Contains("[ v South market]", app.Do("pick Area=South market"));
            }
        }

        [Fact]
        public void CalculateShowsTheProductOrSaysThereAreNoVariables()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                app.OpenNewForm("Site inspection");
                app.Do("tap Next Section");
                app.Do("type Width=2.5");
                app.Do("type Length=4");
                // Width times length gives the surface, so 2.5 × 4 shows as 10. The screen is
                // passed as the message so a failure prints it.
                var calculated = app.Do("tap Calculate Result");
                Assert.True(calculated.Contains("Surface\n[: 10]"), calculated);
                // Two steps back return first to the list, which shows "<Add New>", and then to
                // the home screen, before another form is opened.
                app.Do("back");
                app.WaitFor("<Add New>");
                app.Do("back");
                app.WaitFor("Last updated on");

                app.OpenNewForm("Daily report", "<Submit Form>");
                app.Do("tap Calculate Result");
                // Daily report has nothing to multiply, so Calculate reports that no variables
                // were found.
                app.WaitFor("No valid variables were found");
            }
        }

        [Fact]
        public void RepeatedContentAddsClosesAndRemovesItemsAndAParagraphShowsItsQuestions()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                app.OpenNewForm("Site inspection");
                app.Do("tap Next Section");
                app.Do("tap Show All");
                app.Do("tap Add New Inspected item");
                // The new item opens as number 2 with its Save button. Saving stores a draft and
                // collapses the item to a Show button.
                Assert.Contains("Inspected item (2)\n<  Save  >\nItem location", app.Do("type Item name=Ladder"));
                app.Do("tap Save");
                app.WaitFor("The form was saved as draft");
                Assert.Contains("Inspected item (2)\n<  Show  >", app.Do("tap OK"));
                app.Do("tap Remove Last Inspected item");
                // Removing the last item asks for confirmation first. WaitGone holds the test
                // until the item's heading leaves the screen.
                app.WaitFor("Are you sure you want to remove the last repeated content?");
                app.Do("tap Yes");
                app.WaitGone("Inspected item (2)");

                // The Checklist choice decides which paragraph's questions are shown, and Safety
                // and Hygiene never show together.
                var safety = app.Do("pick Checklist=Safety");
                Assert.Contains("Fire exits free", safety);
                Assert.DoesNotContain("Hygiene notes", safety);
                var hygiene = app.Do("pick Checklist=Hygiene");
                Assert.Contains("Hygiene notes", hygiene);
                Assert.DoesNotContain("Fire exits free", hygiene);
                // After a Hygiene question is answered, switching back to Safety is refused with a
                // validation message. Dismissing it keeps Hygiene and the answer.
                app.Do("toggle Protective equipment worn");
                app.Do("pick Checklist=Safety");
                app.WaitFor("The controls that did not pass validation were marked");
                var kept = app.Do("tap Ok");
                Assert.Contains("[ v Hygiene]", kept);
                Assert.Contains("Protective equipment worn\nYes\n[x] on", kept);
                Assert.DoesNotContain("Fire exits free", kept);
            }
        }

        [Fact]
        public void SubmitWithARequiredFieldEmptyMarksItAndSendsNothing()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                app.OpenNewForm("Site inspection");
                // With the site name empty, submitting marks that field, and the server must have
                // received no nodes.
                app.Do("tap Submit form");
                var screen = app.WaitFor("has controls that did not pass validation.");
                Assert.Contains("[Name of the site: ] (!)", screen);
                app.Do("tap Ok");
                Assert.Empty(app.Server.Site.SubmittedNodes());
            }
        }

        [Fact]
        public void SaveDraftKeepsEveryValueAndReopeningRestoresThem()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                app.OpenNewForm("Site inspection");
                app.Do("type Site name=Main yard");
                app.Do("type Enter customer number=100");
                app.WaitFor("ACME Ltd");
                app.Do("tap Next Section");
                // Waits until the Logs table holds two rows whose message contains "saved as
                // draft", so the following picks start after those saves are recorded.
                app.WaitForScalar(2, "select count(*) from Logs where ActionMessage like ?", "%saved as draft%");
                app.Do("pick Region=South");
                app.Do("pick Area=South market");
                app.Do("tap Show All");
                app.Do("tap Show");
                app.Do("pick Item location=Building A");
                app.Do("pick Floor=Ground floor");
                app.Do("type Item name=Ladder");
                app.Do("tap Save");
                app.WaitFor("The form was saved as draft");
                app.Do("tap OK");
                app.Do("pick Checklist=Safety");
                app.Do("pick Exit location=Building A");
                app.Do("pick Floor=Ground floor");
                app.Do("type Extinguishers checked=all 4");
                app.Do("tap Save draft");
                app.WaitFor("The form was saved as draft");
                app.Do("tap OK");
                // Leaving the form lists it as an autosaved draft, which is then reopened to check
                // that each value was restored.
                app.Do("back");
                app.WaitFor("- Autosaved Draft");

                app.Do("tap Autosaved Draft");
                // The restored customer number 100 brings back its looked-up name and city, ACME
                // Ltd in Springfield.
                var general = app.WaitFor("ACME Ltd");
                Assert.Contains("[Name of the site: Main yard]", general);
                Assert.Contains("Springfield", general);
                app.Do("tap Next Section");
                app.Do("tap Show All");
                app.Do("tap Show");
                var item = app.WaitFor("[Item: Ladder]");
                Assert.Contains("[ v South market]", item);
                Assert.Contains("Item location\nBuilding\n[ v Building A]\nFloor\n[ v Ground floor]", item);
                app.Do("tap Save");
                app.WaitFor("The form was saved as draft");
                var questions = app.Do("tap OK");
                Assert.Contains("Exit location\nBuilding\n[ v Building A]\nFloor\n[ v Ground floor]", questions);
                Assert.Contains("[: all 4]", questions);
            }
        }

        [Fact]
        public void SubmitSendsItemsFirstThenTheNodeWithEveryValueAndThePosition()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                // Sets the position and address before the form opens. The address later appears
                // on the last section and in the submitted title.
                app.Do("gps 51.5,-0.12 1 Harbour Road");
                app.OpenNewForm("Site inspection");
                app.Do("type Site name=Main yard");
                app.Do("type Enter customer number=100");
                app.WaitFor("ACME Ltd");
                app.Do("tap Next Section");
                app.Do("type Width=2.5");
                app.FillFirstItem("Ladder");
                app.Do("pick Checklist=Safety");
                app.Do("pick Exit location=Building A");
                app.Do("pick Floor=Ground floor");
                app.Do("type Extinguishers checked=all 4");
                app.Do("photo " + app.MakeJpeg("camera.jpg"));
                app.Do("tap Take");
                Assert.Contains("Address: 1 Harbour Road", app.Do("tap Next Section"));
                app.Do("type Site website=https://acme.example/yard");
                app.Do("tap Submit Form");
                app.WaitFor("has been submitted");

                var nodes = app.Server.Site.SubmittedNodes();
                // Items are sent before the form, and the form's field_items refers to the item by
                // the nid the server gave it.
                Assert.Equal(new[] { "inspection_item", "site_inspection" }, nodes.Select(n => (string)n["type"][0]["target_id"]));
                var item = nodes[0];
                var form = nodes[1];
                Assert.Equal("Ladder", (string)item["field_item_name"][0]["value"]);
                Assert.Equal(item["nid"][0]["value"].ToString(), (string)form["field_items"][0]["target_id"]);
                Assert.Equal("Main yard", (string)form["field_site_name"][0]["value"]);
                Assert.Equal("100", (string)form["field_customer"][0]["target_id"]);
                Assert.Equal("2.5", (string)form["field_width"][0]["value"]);
                // The position is sent as latitude and longitude joined by a comma and a space.
                Assert.Equal("51.5, -0.12", (string)form["field_gps"][0]["value"]);
                Assert.Equal("https://acme.example/yard", (string)form["field_website"][0]["uri"]);
                // The paragraph answers are sent as one text value, so they are checked by
                // substring.
                Assert.Contains("all 4", (string)form["field_questions_data"][0]["value"]);
                Assert.Contains("\"target_id\": \"51\"", (string)form["field_questions_data"][0]["value"]);
                Assert.Contains("1 Harbou", (string)form["title"][0]["value"]);
            }
        }

        [Fact]
        public void SubmitKeepsTheFormAsADraftWithoutTheServerOrAValidUser()
        {
            using (var app = new AppRun(withServer: true))
            {
                app.LogIn();
                app.OpenNewForm("Daily report", "<Submit Form>");
                app.Do("type Project leader=Paula");
                app.Do("type Summary=All fine");
                // Changing the password on the server makes the logged-in user invalid, so
                // submitting falls back to a draft marked ready for submission.
                app.RestartServerWithPassword("inspector", "changed-on-the-server");
                app.Do("tap Submit Form");
                app.WaitFor("The logged user is no longer valid on the server. The form will be saved as draft");
                app.Do("tap OK");
                app.WaitFor("The form was saved as draft");
                app.Do("tap OK");
                Assert.Equal(1, app.Scalar<int>("select count(*) from DraftTypes where isReadyForSubmision = 1"));

                // Disposing the server and clearing the reference leaves the app without a
                // connection. The count staying at 1 shows the same draft was kept, with no second
                // row.
                app.Server.DisposeAsync().AsTask().Wait();
                app.Server = null;
                app.Do("tap Submit Form");
                app.WaitFor("There is no connection with the server. The form will be saved as draft");
                app.Do("tap OK");
                app.WaitFor("The form was saved as draft");
                app.Do("tap OK");
                Assert.Equal(1, app.Scalar<int>("select count(*) from DraftTypes where isReadyForSubmision = 1"));
            }
        }
    }
}
