// Stand-in for the Plugin.Hud package (not served here): a progress overlay that only keeps the
// message it shows, so the host stand-in's text screen can print it. Called members only.
using Plugin.Hud.Abstractions;

namespace Plugin.Hud
{
    public enum MaskType { None, Clear, Black, Gradient }

    public static class CrossHud
    {
        public static IHud Current { get; } = new Hud();
    }

    class Hud : IHud
    {
        public string Message { get; private set; }

        public void Show(string message = null, float progress = -1f, MaskType maskType = MaskType.None, bool centered = false) => Message = message ?? "";

        public void Dismiss() => Message = null;
    }
}

namespace Plugin.Hud.Abstractions
{
    public interface IHud
    {
        /// <summary>The message shown now; null when the overlay is dismissed.</summary>
        string Message { get; }
        void Show(string message = null, float progress = -1f, MaskType maskType = MaskType.None, bool centered = false);
        void Dismiss();
    }
}
