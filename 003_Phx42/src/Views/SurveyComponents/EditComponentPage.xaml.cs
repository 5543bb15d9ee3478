/*
 * Builds the page, gathers every Entry in its logical tree breadth-first, and 250 ms later hands
 * them to FixElements, which on UWP alone focuses each one, re-sets its color, invalidates its
 * measure, pins its height and unfocuses it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Phx42.Views.SurveyComponents
{
    public partial class EditComponentPage : ContentPage
    {
        public EditComponentPage()
        {
            InitializeComponent();
            // The Entries are collected once here, so any added to the page later are not
            // included.
            Entry[] entries = GetControlHierarchy(this).OfType<Entry>().ToArray();
            // ContinueWith runs off the UI thread, so FixElements marshals its work to the main
            // thread itself.
            Task.Delay(250).ContinueWith(t => { FixElements(entries); });
        }
        public static void FixElements(params Entry[] elements)
        {
            if (Device.RuntimePlatform != Device.UWP) return;

            Device.BeginInvokeOnMainThread(async () => {
                Task.Delay(100).Wait();
                foreach (Entry f in elements)
                {
                    f.Focus();
                    // Changing TextColor and then restoring it leaves the color unchanged but
                    // raises two property changes.
                    Color c = f.TextColor;
                    f.TextColor = Color.Green;
                    f.TextColor = c;
                    f.InvalidateMeasureNonVirtual(Xamarin.Forms.Internals.InvalidationTrigger.RendererReady);
                    // Pins the requested height to the height the Entry is laid out at now.
                    f.HeightRequest = f.Height;
                    f.Unfocus();
                }
                await Task.Delay(250).ConfigureAwait(true);
            });
        }
        IEnumerable<VisualElement> GetControlHierarchy(VisualElement root)
        {
            // The root is yielded first, and logical children that are not VisualElements are
            // skipped.
            Queue<VisualElement> queue = new Queue<VisualElement>();
            queue.Enqueue(root);
            do
            {
                VisualElement control = queue.Dequeue();
                yield return control;
                foreach (var child in control.LogicalChildren.OfType<VisualElement>())
                    queue.Enqueue(child);
            }
            while (queue.Count > 0);
        }
    }

}
