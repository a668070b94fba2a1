/*
 * A list cell for one log entry with three bound labels stacked top to bottom: the CreatedOn
 * timestamp in micro size, ActionMessage in black and ErrorMessage in the invalid-text colour.
 * Each message label's BindingContextChanged handler sets the other label's visibility from its
 * own text. As a result, an entry normally shows only the message it has.
 */
namespace TorraLin.CustomControls
{
    using Xamarin.Forms;

    public class LogCellCustom : ViewCell
    {
        private StackLayout mainContainer;

        private Label lblActionMessage;

        private Label lblErrorMessage;

        private Label lblCreatedOn;

        public LogCellCustom()
        {
            this.lblActionMessage = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = global.colorBlackText,
            };

            this.lblErrorMessage = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = global.customInvalidTextColor,
            };

            this.lblCreatedOn = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                TextColor = global.colorDarkGray,
            };

            this.lblActionMessage.SetBinding(Label.TextProperty, "ActionMessage");
            this.lblActionMessage.BindingContextChanged += this.LblActionMessage_BindingContextChanged;

            this.lblErrorMessage.SetBinding(Label.TextProperty, "ErrorMessage");
            this.lblErrorMessage.BindingContextChanged += this.LblErrorMessage_BindingContextChanged;

            // Format gives a two-digit day, abbreviated month name, four-digit year and 24-hour
            // time, with the month name taken from the current culture.
            this.lblCreatedOn.SetBinding(Label.TextProperty, new Binding("CreatedOn", stringFormat: "{0:dd/MMM/yyyy HH:mm:ss}"));

            this.mainContainer = new StackLayout
            {
                Padding = new Thickness(10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // Added first so the timestamp sits above the message.
            this.mainContainer.Children.Add(this.lblCreatedOn);
            this.mainContainer.Children.Add(this.lblActionMessage);
            this.mainContainer.Children.Add(this.lblErrorMessage);
            this.View = this.mainContainer;
        }

        /// <summary>
        /// Each change sets the other label's visibility again, so a recycled cell shows the label
        /// its new entry needs.
        /// </summary>
        private void LblActionMessage_BindingContextChanged(object sender, System.EventArgs e)
        {
            // The bindings are applied before the context-changed event fires, so Text holds the
            // new entry.
            this.lblErrorMessage.IsVisible = string.IsNullOrEmpty(((Label)sender).Text);
        }

        /// <summary>
        /// Hides the action label when the error text is non-empty; if both texts are set, both
        /// labels end up hidden, and if both are empty, both stay visible but blank.
        /// </summary>
        private void LblErrorMessage_BindingContextChanged(object sender, System.EventArgs e)
        {
            this.lblActionMessage.IsVisible = string.IsNullOrEmpty(((Label)sender).Text);
        }
    }
}
