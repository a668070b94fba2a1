// Stand-in for the phone's screen, touch and sensors: it prints the visible page as text and
// takes the commands a person would give (see the README). Tests call the same operations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Views;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Hud;
using Plugin.Media;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Drives the Xamarin.Forms page tree directly instead of drawing it on a device. Render has
    /// Host run RenderNow on the main thread, which walks the visible elements into text lines. Do
    /// splits a command into a verb and an argument, waits up to 30 s for the progress overlay to
    /// clear, runs the command on the main thread through Host, sleeps 100 ms and renders again.
    /// Commands find their targets by the text that shows. An open alert, then an open picker, then
    /// a held row's actions are tried before anything on the page. heldRow is the only state kept
    /// between commands, and the next tap that reaches it clears it.
    /// </summary>
    public static class Screen
    {
        static Cell heldRow;

        /// <summary>The visible page as text.</summary>
        public static string Render() => Host.OnMainThread(RenderNow);

        /// <summary>Runs one command of the text screen and returns the screen after it.</summary>
        public static string Do(string command)
        {
            command = command.Trim();
            int space = command.IndexOf(' ');
            string verb = space < 0 ? command : command.Substring(0, space), argument = space < 0 ? "" : command.Substring(space + 1).Trim();
            if (verb == "wait")
            {
                int last = argument.LastIndexOf(' ');
                if (last > 0 && double.TryParse(argument.Substring(last + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                    return WaitFor(argument.Substring(0, last), seconds);
                return WaitFor(argument);
            }
            if (verb == "screen")
                return Render();
            // The progress overlay covers the screen: a person waits until it has gone.
            for (var until = DateTime.UtcNow.AddSeconds(30); CrossHud.Current.Message != null && DateTime.UtcNow < until;)
                Thread.Sleep(50);
            Host.OnMainThread(() => { Run(verb, argument); return 0; });
            Thread.Sleep(100);
            return Render();
        }

        /// <summary>Blocks until the text shows on the screen.</summary>
        public static string WaitFor(string text, double seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var screen = Render();
                if (screen.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    return screen;
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("'" + text + "' did not show in " + seconds + " s. The screen:\n" + screen);
                Thread.Sleep(50);
            }
        }

        /// <summary>Reads commands, one a line, until quit or the end of the input.</summary>
        public static void RunTextScreen(TextReader input, TextWriter output)
        {
            Host.Output = output;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim() == "quit")
                    break;
                if (line.Trim().Length == 0)
                    continue;
                try
                {
                    int printed = Host.Printed;
                    var screen = Do(line);
                    if (Host.Printed == printed)
                        output.WriteLine(screen);
                }
                catch (Exception e)
                {
                    output.WriteLine("! " + e.Message);
                }
            }
            Host.Output = null;
            Host.Stop();
        }

        static void Run(string verb, string argument)
        {
            var page = Host.VisiblePages().LastOrDefault() ?? throw new InvalidOperationException("No page is shown.");
            switch (verb)
            {
                case "tap": Tap(page, argument); break;
                case "type":
                    var (field, value) = Pair(argument);
                    var input = (InputView)Field(page, field, v => v is InputView);
                    input.Focus();
                    ((IVisualElementController)input).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
                    input.Text = value;
                    ((IVisualElementController)input).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
                    break;
                case "toggle":
                    var toggle = (Switch)Field(page, argument, v => v is Switch);
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                case "pick":
                    var (name, item) = Pair(argument);
                    var chooser = Host.OpenPicker != null && name == "select" ? Host.OpenPicker : Field(page, name, v => v is Picker || v is DatePicker || v is TimePicker);
                    if (chooser is Picker picker)
                        Choose(picker, item);
                    else if (chooser is DatePicker date)
                        date.Date = DateTime.Parse(item, CultureInfo.InvariantCulture);
                    else
                        ((TimePicker)chooser).Time = TimeSpan.Parse(item, CultureInfo.InvariantCulture);
                    break;
                case "slide":
                    var (slider, number) = Pair(argument);
                    var bar = Field(page, slider, v => v is Slider || v is Stepper);
                    bar.SetValue(bar is Slider ? Slider.ValueProperty : Stepper.ValueProperty, double.Parse(number, CultureInfo.InvariantCulture));
                    break;
                case "hold":
                    heldRow = Rows(page).FirstOrDefault(r => Matches(r.text, argument)).cell ?? throw new InvalidOperationException("No row '" + argument + "'.");
                    break;
                case "back":
                    // The back key closes an open dialog first: an alert answers its cancel button
                    // and a picker's dialog closes unchanged. Only with none open does the page go.
                    if (Host.Alerts.Count > 0)
                    {
                        var alert = Host.Alerts.Last();
                        Host.Alerts.Remove(alert);
                        alert.SetResult(false);
                        break;
                    }
                    if (Host.OpenPicker != null)
                    {
                        Host.OpenPicker.Unfocus();
                        break;
                    }
                    var root = Host.ModalStack.LastOrDefault() ?? Application.Current.MainPage;
                    if (root.SendBackButtonPressed())
                        break;
                    if (Host.ModalStack.Count > 0)
                        Host.ModalStack.RemoveAt(Host.ModalStack.Count - 1);
                    else
                        Host.Stop();
                    break;
                case "photo":
                    CrossMedia.Current.NextPhotoPath = Path.GetFullPath(argument);
                    break;
                case "gps":
                    var parts = argument.Split(new[] { ' ' }, 2);
                    var latLon = parts[0].Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                    CrossGeolocator.Current.DevicePosition = new Position(latLon[0], latLon[1]);
                    CrossGeolocator.Current.DeviceAddress = parts.Length > 1 ? parts[1] : null;
                    break;
                case "draw":
                    var view = Screen.Visible(page).OfType<VisualElement>().Select(Host.RendererOf).FirstOrDefault(r => r?.View != null)?.View ?? throw new InvalidOperationException("Nothing to draw on.");
                    var points = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(',').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray()).ToList();
                    for (int i = 0; i < points.Count; i++)
                        view.OnTouchEvent(new MotionEvent(i == 0 ? MotionEventActions.Down : MotionEventActions.Move, points[i][0], points[i][1]));
                    view.OnTouchEvent(new MotionEvent(MotionEventActions.Up, points.Last()[0], points.Last()[1]));
                    break;
                default: throw new InvalidOperationException("Unknown command '" + verb + "'.");
            }
        }

        static void Tap(Page page, string text)
        {
            if (Host.Alerts.Count > 0)
            {
                var alert = Host.Alerts.Last();
                if (!Matches(alert.Accept, text) && !Matches(alert.Cancel, text))
                    throw new InvalidOperationException("An alert is open: tap one of its buttons.");
                Host.Alerts.Remove(alert);
                alert.SetResult(Matches(alert.Accept, text));
                return;
            }
            if (Host.OpenPicker != null)
            {
                Choose(Host.OpenPicker, text);
                return;
            }
            if (heldRow != null)
            {
                var action = heldRow.ContextActions.FirstOrDefault(a => Matches(MenuText(a), text));
                heldRow = null;
                if (action != null)
                {
                    ((IMenuItemController)action).Activate();
                    return;
                }
            }
            var item = page.ToolbarItems.FirstOrDefault(t => Matches(t.Text, text));
            if (item != null)
            {
                ((IMenuItemController)item).Activate();
                return;
            }
            // What shows exactly that text is tapped before what only contains it; "TEXT #2" taps
            // the second button, tappable label or image, or list row that shows TEXT.
            var ordinal = System.Text.RegularExpressions.Regex.Match(text, @"^(.*) #(\d+)$");
            int skip = ordinal.Success ? int.Parse(ordinal.Groups[2].Value) - 1 : 0;
            text = ordinal.Success ? ordinal.Groups[1].Value : text;
            foreach (var exact in new[] { true, false })
            {
                int left = skip;
                bool match(string shown) => exact ? string.Equals(shown?.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase) : Matches(shown, text);
                foreach (var element in Visible(page))
                {
                    if (element is Button button && match(button.Text) && left-- <= 0)
                    {
                        ((IButtonController)button).SendClicked();
                        return;
                    }
                    if ((element is Label label && match(LabelText(label))) || (element is Image image && match(ImageName(image))))
                    {
                        for (Element owner = element; owner is View tappable; owner = owner.Parent)
                        {
                            var gesture = tappable.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                            if (gesture != null)
                            {
                                if (left-- > 0)
                                    break;
                                gesture.SendTapped(tappable);
                                return;
                            }
                        }
                    }
                }
                foreach (var (list, index, cell, row) in Rows(page))
                    if (match(row) && left-- <= 0)
                    {
                        list.NotifyRowTapped(index, cell);
                        return;
                    }
            }
            throw new InvalidOperationException("Nothing to tap shows '" + text + "'. The screen:\n" + RenderNow());
        }

        /// <summary>Chooses the item as a person does in the picker's dialog, which then closes.</summary>
        static void Choose(Picker picker, string item)
        {
            int index = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => string.Equals(i, item, StringComparison.OrdinalIgnoreCase)) ?? picker.Items.FirstOrDefault(i => Matches(i, item)) ?? "");
            if (index < 0 && !Matches("Cancel", item))
                throw new InvalidOperationException("'" + picker.Title + "' has no item '" + item + "'.");
            if (index >= 0)
                picker.SelectedIndex = index;
            if (Host.OpenPicker == picker)
                picker.Unfocus();
        }

        static bool Matches(string shown, string wanted) => shown != null && string.Equals(shown.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase)
            || shown != null && wanted.Length > 0 && shown.IndexOf(wanted.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

        static (string, string) Pair(string argument)
        {
            int equals = argument.IndexOf('=');
            if (equals < 0)
                throw new InvalidOperationException("Give FIELD=VALUE.");
            return (argument.Substring(0, equals).Trim(), argument.Substring(equals + 1));
        }

        /// <summary>
        /// The input of that kind found by its placeholder or title or the label just before it,
        /// else by another label since the input before it, else by a part of one of those.
        /// </summary>
        static View Field(Page page, string name, Func<View, bool> kind)
        {
            var labels = new List<string>();
            var fields = new List<(View field, List<string> names)>();
            foreach (var element in Visible(page))
            {
                if (element is Label label)
                    labels.Add(LabelText(label));
                if (!(element is InputView || element is Picker || element is DatePicker || element is TimePicker || element is Switch || element is Slider || element is Stepper))
                    continue;
                var field = (View)element;
                if (kind(field) && field.IsEnabled)
                    fields.Add((field, new[] { (field as InputView)?.Placeholder ?? (field as Picker)?.Title, labels.LastOrDefault() }.Concat(labels).ToList()));
                labels.Clear();
            }
            bool same(string shown) => string.Equals(shown?.Trim(), name, StringComparison.OrdinalIgnoreCase);
            return (fields.FirstOrDefault(f => f.names.Take(2).Any(same)).field ?? fields.FirstOrDefault(f => f.names.Any(same)).field ?? fields.FirstOrDefault(f => f.names.Any(n => Matches(n, name))).field)
                ?? throw new InvalidOperationException("No field '" + name + "' shows.");
        }

        /// <summary>The visible elements of the page in the order they show.</summary>
        internal static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                yield break;
            yield return element;
            if (element is ListView)
                yield break;
            IEnumerable<Element> children = element is Layout layout ? layout.Children : ((IElementController)element).LogicalChildren;
            if (element is ContentPage content)
                children = new[] { content.Content };
            foreach (var child in children.Where(c => c != null))
                foreach (var inner in Visible(child))
                    yield return inner;
        }

        static IEnumerable<(ListView list, int index, Cell cell, string text)> Rows(Page page)
        {
            foreach (var list in Visible(page).OfType<ListView>())
            {
                var items = list.TemplatedItems;
                for (int i = 0; i < items.Count; i++)
                {
                    var cell = items[i];
                    string text = cell is ViewCell viewCell ? string.Join(" | ", Visible(viewCell.View).Select(Line).Where(l => l != null))
                        : cell is TextCell textCell ? textCell.Text + " " + textCell.Detail : cell.ToString();
                    yield return (list, i, cell, text);
                }
            }
        }

        /// <summary>A menu item's text, or its icon's file name when the text is blank.</summary>
        static string MenuText(MenuItem item) => string.IsNullOrWhiteSpace(item.Text) ? Path.GetFileName((item.IconImageSource as FileImageSource)?.File) : item.Text;

        static string LabelText(Label label) => label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

        static string ImageName(Image image) => image.Source is FileImageSource file ? Path.GetFileName(file.File) : (image.Source as UriImageSource)?.Uri?.ToString();

        static string Line(Element element)
        {
            switch (element)
            {
                case Label label: return string.IsNullOrWhiteSpace(LabelText(label)) ? null : LabelText(label);
                case Entry entry when entry.IsPassword: return "[" + entry.Placeholder + ": " + new string('*', entry.Text?.Length ?? 0) + "]";
                case InputView input: return "[" + (input as Entry)?.Placeholder + ": " + input.Text + "]" + (input.IsEnabled ? "" : " (read only)");
                case Button button: return string.IsNullOrEmpty(button.Text) ? null : "<" + button.Text + ">";
                case Switch toggle: return toggle.IsToggled ? "[x] on" : "[ ] off";
                case Picker picker: return "[" + picker.Title + " v " + (picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "") + "]";
                case DatePicker date: return "[date: " + date.Date.ToString(date.Format ?? "d", CultureInfo.InvariantCulture) + "]";
                case TimePicker time: return "[time: " + time.Time.ToString(@"hh\:mm") + "]";
                case Slider slider: return "[slider " + slider.Minimum + ".." + slider.Maximum + ": " + slider.Value + "]";
                case Stepper stepper: return "[stepper " + stepper.Minimum + ".." + stepper.Maximum + ": " + stepper.Value + "]";
                case Image image: return ImageName(image) == null ? null : "{" + ImageName(image) + "}";
                case WebView web: return "[web: " + Host.WebPage(web) + "]";
                default: return null;
            }
        }

        /// <summary>An input shown in red, as the app marks what fails its checks.</summary>
        static bool Marked(Element element)
        {
            bool red(Color c) => c.R >= 0.6 && c.G < 0.4 && c.B < 0.2;
            return (element is InputView || element is Picker || element is DatePicker) && (red(((View)element).BackgroundColor) || red((Color)element.GetValue(element is Picker ? Picker.TextColorProperty : element is DatePicker ? DatePicker.TextColorProperty : InputView.TextColorProperty)));
        }

        static string RenderNow()
        {
            var pages = Host.VisiblePages();
            var page = pages.LastOrDefault();
            var text = new StringBuilder();
            text.AppendLine("========== " + (page?.Title ?? "") + " ==========");
            if (page == null)
                return text.ToString();
            if (page.ToolbarItems.Count > 0)
                text.AppendLine("toolbar: " + string.Join(" | ", page.ToolbarItems.Select(t => t.Text)));
            foreach (var element in Visible(page))
            {
                var line = Line(element);
                if (line != null)
                    text.AppendLine(line + (Marked(element) ? " (!)" : ""));
                if (element is ListView)
                    foreach (var row in Rows(page).Where(r => r.list == element))
                        text.AppendLine("- " + row.text);
            }
            if (heldRow != null)
                text.AppendLine("actions: " + string.Join(" | ", heldRow.ContextActions.Select(MenuText)));
            var hud = CrossHud.Current.Message;
            if (hud != null)
                text.AppendLine("(( " + hud + " ))");
            if (Host.OpenPicker != null)
            {
                text.AppendLine("+----- " + Host.OpenPicker.Title + " -----");
                text.AppendLine("| " + string.Join("  ", Host.OpenPicker.Items.Concat(new[] { "Cancel" }).Select(i => "<" + i + ">")));
            }
            foreach (var alert in Host.Alerts)
            {
                text.AppendLine("+----- " + alert.Title + " -----");
                text.AppendLine("| " + alert.Message);
                text.AppendLine("| " + string.Join("  ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null).Select(b => "<" + b + ">")));
            }
            return text.ToString();
        }
    }
}
