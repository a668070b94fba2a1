using System;
using System.IO;
using System.Linq;
using SkiaSharp;
using Xunit;

namespace TorraLin.Tests
{
    /// <summary>The image field: camera, gallery, drawing, entries, drafts and upload.</summary>
    public class PhotoTests
    {
        /// <summary>
        /// Starts the app with the server, logs in and opens a new Site inspection form at its
        /// second section, where the image field is. The caller owns the returned AppRun and
        /// disposes it.
        /// </summary>
        static AppRun OpenPhotos()
        {
            var app = new AppRun(withServer: true);
            app.LogIn();
            app.OpenNewForm("Site inspection");
            app.Do("tap Next Section");
            return app;
        }

        /// <summary>
        /// Mean of the three channels, from 0 to 255. MakeJpeg's colour (200, 220, 240) gives 220,
        /// which stays above 180, while a dark stroke gives less than 60.
        /// </summary>
        static int Brightness(SKBitmap bitmap, int x, int y)
        {
            var pixel = bitmap.GetPixel(x, y);
            return (pixel.Red + pixel.Green + pixel.Blue) / 3;
        }

        [Fact]
        public void TakePhotoShowsThePictureAndKeepsItsBase64ForTheDraft()
        {
            using (var app = OpenPhotos())
            {
                var photo = app.MakeJpeg("camera.jpg");
                app.Do("photo " + photo);
                var screen = app.Do("tap Take");
                var taken = Directory.GetFiles(app.Home, "torralin_img_*.jpg").Single();
                Assert.Contains("<Draw >\n{" + Path.GetFileName(taken) + "}", screen);
                Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(taken));
                app.Do("tap Save draft");
                app.WaitFor("The form was saved as draft");
                // The draft keeps the picture as base64 inside the JSON of its main-form image
                // row.
                var stored = app.Scalar<string>("select JsonControlsListWithData from DraftTypes where isMainFormImage = 1");
                Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(photo)), stored);
            }
        }

        [Fact]
        public void PickPhotoCopiesTheGallerysPictureToTheDownloadFolder()
        {
            using (var app = OpenPhotos())
            {
                // Pick has the gallery return the file itself, and the app writes its own copy
                // into HOME/Download.
                var photo = app.MakeJpeg("gallery.jpg");
                app.Do("photo " + photo);
                var screen = app.Do("tap Pick");
                var copy = Directory.GetFiles(Path.Combine(app.Home, "Download"), "torralin_img_*.jpg").Single();
                Assert.Contains("{" + Path.GetFileName(copy) + "}", screen);
                Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(copy));
            }
        }

        [Fact]
        public void DrawingSavesTheStrokesOverThePhotoAndCancelLeavesIt()
        {
            using (var app = OpenPhotos())
            {
                var photo = app.MakeJpeg("camera.jpg");
                // The original bytes are kept to prove at the end that drawing never alters the
                // device's file.
                var device = File.ReadAllBytes(photo);
                app.Do("photo " + photo);
                app.Do("tap Take");
                var taken = Directory.GetFiles(app.Home, "torralin_img_*.jpg").Single();
                app.Do("tap Draw");
                app.WaitFor("<Cancel>");
                // The draw command makes a stroke from (10,100) to (300,100). Cancel must leave
                // the taken file as it was, still 400 pixels wide.
                app.Do("draw 10,100 300,100");
                app.Do("tap Cancel");
                app.WaitFor("<Take >\n<Draw >\n{torralin_img_");
                using (var untouched = SKBitmap.Decode(taken))
                    Assert.Equal(400, untouched.Width);

                app.Do("tap Draw");
                app.WaitFor("<Cancel>");
                app.Do("draw 10,100 300,100");
                // Save rewrites the taken file itself: it comes back 360 pixels wide, dark on the
                // stroke row at (150,100) and still light at (150,200).
                app.Do("tap Save");
                app.WaitFor("<Take >\n<Draw >\n{torralin_img_");
                using (var drawn = SKBitmap.Decode(taken))
                {
                    Assert.Equal(360, drawn.Width);
                    Assert.True(Brightness(drawn, 150, 100) < 60);
                    Assert.True(Brightness(drawn, 150, 200) > 180);
                }
                Assert.Equal(device, File.ReadAllBytes(photo));
            }
        }

        [Fact]
        public void AnotherImageEntryIsAddedAndTheLastRemovedAfterConfirming()
        {
            using (var app = OpenPhotos())
            {
                // Add New adds entry 2 with its own numbered buttons. Remove Last asks for
                // confirmation first, and WaitGone polls until entry 2 no longer renders.
                app.Do("tap Add New");
                app.WaitFor("<Pick 2>\n<Take 2>\n<Draw 2>");
                app.Do("tap Remove Last");
                app.WaitFor("Are you sure you want to remove the last image control?");
                app.Do("tap Yes");
                app.WaitGone("<Take 2>");
            }
        }

        [Fact]
        public void ARequiredImageFieldWithoutAPhotoFailsTheSubmitCheck()
        {
            using (var app = OpenPhotos())
            {
                // The site name on the first section is filled so that only the required image
                // field fails the check. Once a photo is taken, the same submit goes through.
                app.Do("tap Previous Section");
                app.Do("type Site name=Main yard");
                app.Do("tap Submit form");
                app.WaitFor("Details has controls that did not pass validation.");
                app.Do("tap Ok");
                app.Do("photo " + app.MakeJpeg("camera.jpg"));
                app.Do("tap Take");
                app.Do("tap Submit form");
                app.WaitFor("has been submitted");
            }
        }

        [Fact]
        public void ADraftKeepsItsPhotosInTheirOwnEntriesAndReopeningShowsThem()
        {
            using (var app = OpenPhotos())
            {
                // Two taps add entries 2 and 3. Photos go into entries 1 and 3, leaving 2 empty,
                // and the reopened draft must show each photo under its own entry.
                app.Do("tap Add New");
                app.Do("tap Add New");
                app.Do("photo " + app.MakeJpeg("camera.jpg"));
                app.Do("tap Take");
                var first = Directory.GetFiles(app.Home, "torralin_img_*.jpg").Single();
                app.Do("photo " + app.MakeJpeg("third.jpg"));
                app.Do("tap Take 3");
                // The second camera copy is the one file that differs from the first.
                var third = Directory.GetFiles(app.Home, "torralin_img_*.jpg").Single(f => f != first);
                app.Do("tap Save draft");
                app.WaitFor("The form was saved as draft");
                app.Do("tap OK");
                app.Do("back");
                app.WaitFor("- Autosaved Draft");
                app.Do("tap Autosaved Draft");
                app.WaitFor("Next Section>");
                Assert.Contains("<Draw >\n{" + Path.GetFileName(first) + "}\nPhotos 2 *\n<Pick 2>\n<Take 2>\n<Draw 2>\nPhotos 3 *\n<Pick 3>\n<Take 3>\n<Draw 3>\n{" + Path.GetFileName(third) + "}\n<Add New>",
                    app.Do("tap Next Section"));

                app.Do("tap Previous Section");
                app.Do("type Site name=Main yard");
                app.Do("tap Submit form");
                app.WaitFor("has been submitted");
                // Nodes come back as JSON, and each is told apart by type[0].target_id. Only the
                // two taken photos reach the server, so the empty entry sends nothing.
                var form = app.Server.Site.SubmittedNodes().Single(n => (string)n["type"][0]["target_id"] == "site_inspection");
                Assert.Equal(2, form["field_photos"].AsArray().Count);
                Assert.Equal(2, app.Server.Site.StoredFiles().Count);
            }
        }

        [Fact]
        public void APhotoTheServerRefusesStopsTheSubmitAndKeepsTheFormReadyToSend()
        {
            using (var app = OpenPhotos())
            {
                app.Do("photo " + app.MakeJpeg("camera.jpg"));
                app.Do("tap Take");
                var webp = Path.Combine(app.Home, "item.webp");
                // A blank 40×30 bitmap is encoded as WebP for the item's photo. The server's
                // refusal must leave no submitted node, and the form is kept as a main draft
                // marked ready for submission.
                using (var bitmap = new SKBitmap(40, 30))
                    File.WriteAllBytes(webp, bitmap.Encode(SKEncodedImageFormat.Webp, 90).ToArray());
                app.FillFirstItem("Ladder", webp);
                app.Do("tap Previous Section");
                app.Do("type Site name=Main yard");
                app.Do("tap Submit form");
                app.WaitFor("There were errors when trying to submit the form. The form will be saved as draft");
                app.Do("tap OK");
                app.WaitFor("The form was saved as draft");
                app.Do("tap OK");
                Assert.Empty(app.Server.Site.SubmittedNodes());
                Assert.Equal(1, app.Scalar<int>("select count(*) from DraftTypes where isMainForm = 1 and isReadyForSubmision = 1"));
            }
        }

        [Fact]
        public void SubmitUploadsEachPhotoWithItsStrokesAndTheNodesReferToThem()
        {
            using (var app = OpenPhotos())
            {
                // The form's photo gets a stroke, while the item's photo is left plain.
                app.Do("photo " + app.MakeJpeg("camera.jpg"));
                app.Do("tap Take");
                app.Do("tap Draw");
                app.WaitFor("<Cancel>");
                app.Do("draw 10,100 300,100");
                app.Do("tap Save");
                app.WaitFor("<Take >\n<Draw >\n{torralin_img_");
                // The second item is filled and the first never opened.
                app.Do("tap Show All");
                app.Do("tap Add New Inspected item");
                app.Do("type Item name=Ladder");
                app.Do("photo " + app.MakeJpeg("item.jpg"));
                app.Do("tap Take #2");
                app.Do("tap Save");
                app.WaitFor("The form was saved as draft");
                app.Do("tap OK");
                app.Do("tap Previous Section");
                app.Do("type Site name=Main yard");
                app.Do("tap Submit form");
                app.WaitFor("has been submitted");

                var files = app.Server.Site.StoredFiles();
                var nodes = app.Server.Site.SubmittedNodes();
                var item = nodes.Single(n => (string)n["type"][0]["target_id"] == "inspection_item");
                var form = nodes.Single(n => (string)n["type"][0]["target_id"] == "site_inspection");
                // Each node refers to its file by fid, which is compared as a string with
                // Fid.ToString().
                var itemFile = files.Single(f => f.Fid.ToString() == (string)item["field_item_photo"][0]["target_id"]);
                var formFile = files.Single(f => f.Fid.ToString() == (string)form["field_photos"][0]["target_id"]);
                // The uploaded form photo is dark on the stroke row, so it is the drawn version,
                // and the item photo keeps the 400-pixel width of an undrawn picture.
                using (var drawn = SKBitmap.Decode(formFile.Path))
                    Assert.True(Brightness(drawn, 150, 100) < 60);
                using (var plain = SKBitmap.Decode(itemFile.Path))
                    Assert.Equal(400, plain.Width);
            }
        }
    }
}
