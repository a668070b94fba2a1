/*
 * Builds a page where the user types JSON into a multi-line editor and saves it to
 * "jsonControls.txt" through a platform-specific service resolved with DependencyService. The page
 * stacks a prompt label, a horizontal row of two buttons, and the editor.
 */
using Xamarin.Forms;
using TorraLin.CustomControls;

namespace TorraLin
{
    public class SaveJsonPage: ContentPage
    {
        public SaveJsonPage()
        {
            // FillAndExpand lets the editor take all vertical space left below the label and the
            // button row.
            var txtJsonEditor = new Editor{VerticalOptions=LayoutOptions.FillAndExpand};
            var saveButton = new ButtonCustom { 
                Text = "Save json file", 
                Margin = new Thickness(5),
            };
            // The lambda captures the editor, so each click saves whatever text it holds at that
            // moment.
            saveButton.Clicked += (sender, args) =>
                { DependencyService.Get<ISaveAndLoadAsync>().SaveText("jsonControls.txt", txtJsonEditor.Text);};

            this.Content = new StackLayout
            {
                Children = 
                { new Label { Text = "Enter json text for controls", },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = {
                            saveButton,
                            new ButtonCustom { 
                                Text = "Go to Controls Page >",
                                Margin = new Thickness(5),
                            }
                        }
                    },
                    txtJsonEditor,
                }
            };
        }
    }
}
