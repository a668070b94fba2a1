/*
 * Declares an empty class with just a parameterless constructor; it holds no state and does no
 * work.
 */
using TorraLin.JsonClasses;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Resources;
using Plugin.Hud;

namespace TorraLin.Helper
{
    public class FormsAction
    {
        public FormsAction()
        {
        }
    }
}
