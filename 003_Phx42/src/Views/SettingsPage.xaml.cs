/*
 * On UWP, makes every text entry on this settings page redraw by finding each Entry in the page's
 * logical tree and, after a delay, cycling focus, text color and measurement on it. On other
 * platforms FixElements returns immediately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;

namespace Phx42.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage {
        public SettingsPage() {
            InitializeComponent();

            // ToArray runs the lazy walk once, now, so only entries present after
            // InitializeComponent are fixed.
            var textControls = GetControlHierarchy(this).OfType<Entry>().ToArray();

            //HACK: workaround for dynamic control invalidation in UWP - ensures old text redraws control will not redraw on focus without this
            Task.Delay(500).ContinueWith(t => {
                FixElements(textControls);
            });
        }

        public static void FixElements(params Entry[] elements) {
            if (Device.RuntimePlatform != Device.UWP)
                return;

#pragma warning disable 4014
            // UI properties are touched, so the work is queued on the main thread; the Wait there
            // holds that thread for half a second first.
            Device.BeginInvokeOnMainThread(async () => {
                Task.Delay(500).Wait();

                foreach(var f in elements) {
                    f.Focus();
                    // Setting White and then the saved color changes TextColor twice, leaving its
                    // original value.
                    var c = f.TextColor;
                    f.TextColor = Color.White;
                    f.TextColor = c;

                    f.InvalidateMeasureNonVirtual(Xamarin.Forms.Internals.InvalidationTrigger.RendererReady);
                    // Pins the requested height to the current rendered height.
                    f.HeightRequest = f.Height;
                    f.Unfocus();
                }
                
                await Task.Delay(500).ConfigureAwait(true);

            });
#pragma warning restore 4014
        }

        /// <summary>
        /// Breadth-first: yields the root, then each level of VisualElement logical children;
        /// non-visual children and everything under them are skipped.
        /// </summary>
        IEnumerable<VisualElement> GetControlHierarchy(VisualElement root) {
            var queue = new Queue<VisualElement>();
            queue.Enqueue(root);
            do {
                var control = queue.Dequeue();
                yield return control;
                foreach (var child in control.LogicalChildren.OfType<VisualElement>())
                    queue.Enqueue(child);
            }
            while (queue.Count > 0);
        }
    }
}
