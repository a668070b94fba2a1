/*
 * Declares an empty content page whose constructor sets no content.
 */
using Xamarin.Forms;

namespace TorraLin.Views
{
    public class DraftControlListPage : ContentPage
    {
        public DraftControlListPage()
        {

        }
    }
}
