// Stand-in for Xamarin.Forms.Platform.Android on the host stand-in: Forms.Init, the activity that
// loads the Forms application, and the renderer base class. What a real renderer would draw is
// shown by the text screen (Screen.cs); the host's duties are in Host.cs.
using System;
using Android.Content;
using Android.OS;
using AndroidX.AppCompat.App;

namespace Xamarin.Forms.Platform.Android
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle) => Host.InitForms();
    }

    public class FormsAppCompatActivity : AppCompatActivity
    {
        protected void LoadApplication(Application application) => Host.LoadApplication(application);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    /// <summary>What the host knows of a renderer: the element it shows and its native view.</summary>
    public interface IVisualElementRenderer
    {
        void SetElement(VisualElement element);
        global::Android.Views.View View { get; }
    }

    public abstract class ViewRenderer<TElement, TNativeView> : IVisualElementRenderer
        where TElement : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(Context context) => Context = context;

        public Context Context { get; }
        public TElement Element { get; private set; }
        public TNativeView Control { get; private set; }

        global::Android.Views.View IVisualElementRenderer.View => Control;

        public void SetElement(VisualElement element)
        {
            var oldElement = Element;
            Element = (TElement)element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

        protected void SetNativeControl(TNativeView control) => Control = control;
    }
}

namespace Xamarin.Forms
{
    /// <summary>Names the renderer that shows an element type; the host creates it for visible elements.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type element, Type renderer) : base(element, renderer) { }
    }
}
