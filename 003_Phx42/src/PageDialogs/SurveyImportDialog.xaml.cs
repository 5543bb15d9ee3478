/*
 * Code-behind for a Grid-based survey import dialog: the constructor loads its XAML layout, a
 * static helper re-lays out given labels on UWP, an iterator walks visual elements breadth-first,
 * and a handler recolors labels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace Phx42.PageDialogs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyImportDialog : Grid
    {
        public SurveyImportDialog()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Outside UWP it returns at once; on UWP it queues the work on the main thread and returns
        /// without waiting for it.
        /// </summary>
        public static void FixElements(params Label[] elements)
        {
            if(Device.RuntimePlatform != Device.UWP)
            {
                return;
            }

            Device.BeginInvokeOnMainThread(async () =>
            {
                Task.Delay(500).Wait();

                foreach (var item in elements)
                {
                    // Each label is focused, set to white and back to its old color, its measure
                    // invalidated, and its HeightRequest pinned to its current Height.
                    item.Focus();
                    var color = item.TextColor;
                    item.TextColor = Color.White;
                    item.TextColor = color;
                    item.InvalidateMeasureNonVirtual(InvalidationTrigger.RendererReady);
                    item.HeightRequest = item.Height;
                    item.Unfocus();
                }
                await Task.Delay(500);
            });
        }

        /// <summary>
        /// Lazily yields the root first, then VisualElement logical children level by level.
        /// </summary>
        IEnumerable<VisualElement> GetControlHierarchy(VisualElement root)
        {
            var queue = new Queue<VisualElement>();
            queue.Enqueue(root);
            do
            {
                var control = queue.Dequeue();
                yield return control;
                foreach (var child in control.LogicalChildren.OfType<VisualElement>())
                {
                    queue.Enqueue(child);
                }
            } while (queue.Count > 0);
        }


        private void BindableObject_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property names leave the color alone.
            if(e.PropertyName == "Text")
                (sender as Label).TextColor = Color.Black;
        }
    }
}
