// Stand-in for Telerik.XamarinForms.DataGrid: a data grid drawn with plain Xamarin.Forms views, a
// header row and then one row of cells per item; tapping a row selects its item while the grid is
// enabled.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Telerik.XamarinForms.DataControls.Common;
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataGrid
{
    public class DataGridTextColumn : BindableObject
    {
        /// <summary>
        /// The item property each cell shows.
        /// </summary>
        public string PropertyName { get; set; }

        public string HeaderText { get; set; }

        /// <summary>
        /// Made for the header cell, bound to the column.
        /// </summary>
        public DataTemplate HeaderContentTemplate { get; set; }

        public DataTemplate FilterControlTemplate { get; set; }

        /// <summary>
        /// Made for each cell, bound to the row's item.
        /// </summary>
        public DataTemplate CellContentTemplate { get; set; }
    }

    public class DataGridSelectionChangedEventArgs : EventArgs
    {
    }

    public class RadDataGrid : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(RadDataGrid),
            propertyChanged: (bindable, oldValue, newValue) => ((RadDataGrid)bindable).OnItemsSourceChanged(oldValue, newValue));

        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(RadDataGrid),
            defaultBindingMode: BindingMode.TwoWay, propertyChanged: (bindable, oldValue, newValue) => ((RadDataGrid)bindable).OnSelectedItemChanged());

        public RadDataGrid()
        {
            Columns.CollectionChanged += (sender, e) => Draw();
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public ObservableCollection<DataGridTextColumn> Columns { get; } = new ObservableCollection<DataGridTextColumn>();

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public event EventHandler<DataGridSelectionChangedEventArgs> SelectionChanged;

        private void OnItemsSourceChanged(object oldValue, object newValue)
        {
            if (oldValue is INotifyCollectionChanged oldItems)
                oldItems.CollectionChanged -= OnItemsChanged;
            if (newValue is INotifyCollectionChanged newItems)
                newItems.CollectionChanged += OnItemsChanged;
            Draw();
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => Draw();

        private void OnSelectedItemChanged()
        {
            Draw();
            SelectionChanged?.Invoke(this, new DataGridSelectionChangedEventArgs());
        }

        /// <summary>
        /// A disabled grid takes no taps, so its rows are drawn again when it is enabled or disabled.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(IsEnabled))
                Draw();
        }

        /// <summary>
        /// The selected row has a light blue background; the rows take taps only while the grid is
        /// enabled.
        /// </summary>
        private void Draw()
        {
            var rows = new StackLayout { Spacing = 0 };
            rows.Children.Add(Cells.Row(Columns.Select(c => Cells.Create(c.HeaderContentTemplate, c, () => new Label { Text = c.HeaderText }))));
            foreach (var item in ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                var row = Cells.Row(Columns.Select(c => Cells.Create(c.CellContentTemplate, item, () =>
                {
                    var label = new Label();
                    label.SetBinding(Label.TextProperty, c.PropertyName);
                    return label;
                })));
                if (Equals(item, SelectedItem))
                    row.BackgroundColor = Color.LightBlue;
                if (IsEnabled)
                {
                    var tap = new TapGestureRecognizer();
                    tap.Tapped += (sender, e) => SelectedItem = item;
                    row.GestureRecognizers.Add(tap);
                }
                rows.Children.Add(row);
            }
            Content = new ScrollView { Content = rows };
        }
    }
}

namespace Telerik.XamarinForms.DataControls.Common
{
    internal static class Cells
    {
        /// <summary>
        /// The template's view, else the fallback's, bound to the given context.
        /// </summary>
        internal static View Create(DataTemplate template, object bindingContext, Func<View> fallback)
        {
            var view = template?.CreateContent() as View ?? fallback();
            view.BindingContext = bindingContext;
            return view;
        }

        internal static Grid Row(System.Collections.Generic.IEnumerable<View> cells)
        {
            var row = new Grid { ColumnSpacing = 0 };
            foreach (var cell in cells)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                Grid.SetColumn(cell, row.Children.Count);
                row.Children.Add(cell);
            }
            return row;
        }
    }
}
