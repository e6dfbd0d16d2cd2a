// Stand-in for the Maui.DataGrid package (not served here): a table view built from MAUI layouts,
// a header row and one row per item, with selection and sorting by a column's property.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;

namespace Maui.DataGrid;

public enum SortingOrder
{
    None = 0,
    Ascendant = 1,
    Descendant = 2,
}

public class SortData
{
    public SortData(int index, SortingOrder order)
    {
        Index = index;
        Order = order;
    }

    public int Index { get; }

    public SortingOrder Order { get; }
}

public class DataGridColumn : BindableObject
{
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(nameof(Title), typeof(string), typeof(DataGridColumn), "");
    public static readonly BindableProperty PropertyNameProperty =
        BindableProperty.Create(nameof(PropertyName), typeof(string), typeof(DataGridColumn), "");
    public static readonly BindableProperty WidthProperty =
        BindableProperty.Create(nameof(Width), typeof(GridLength), typeof(DataGridColumn), GridLength.Star);
    public static readonly BindableProperty IsVisibleProperty =
        BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(DataGridColumn), true);
    public static readonly BindableProperty CellTemplateProperty =
        BindableProperty.Create(nameof(CellTemplate), typeof(DataTemplate), typeof(DataGridColumn));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string PropertyName { get => (string)GetValue(PropertyNameProperty); set => SetValue(PropertyNameProperty, value); }

    public GridLength Width { get => (GridLength)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }

    public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }

    /// A cell's view; its BindingContext is the item's PropertyName value.
    public DataTemplate? CellTemplate { get => (DataTemplate?)GetValue(CellTemplateProperty); set => SetValue(CellTemplateProperty, value); }
}

public class DataGrid : ContentView
{
    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(DataGrid),
            propertyChanged: (b, o, n) => ((DataGrid)b).OnItemsSourceChanged(o as IEnumerable, n as IEnumerable));
    public static readonly BindableProperty SelectedItemProperty =
        BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(DataGrid), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((DataGrid)b).OnSelectedItemChanged(n));
    public static readonly BindableProperty SelectionModeProperty =
        BindableProperty.Create(nameof(SelectionMode), typeof(SelectionMode), typeof(DataGrid), SelectionMode.Single);
    public static readonly BindableProperty SortedColumnIndexProperty =
        BindableProperty.Create(nameof(SortedColumnIndex), typeof(SortData), typeof(DataGrid), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((DataGrid)b).Rebuild());
    public static readonly BindableProperty RowHeightProperty =
        BindableProperty.Create(nameof(RowHeight), typeof(int), typeof(DataGrid), 40,
            propertyChanged: (b, o, n) => ((DataGrid)b).Rebuild());
    public static readonly BindableProperty HeaderHeightProperty =
        BindableProperty.Create(nameof(HeaderHeight), typeof(int), typeof(DataGrid), 40,
            propertyChanged: (b, o, n) => ((DataGrid)b).Rebuild());
    public static readonly BindableProperty ActiveRowColorProperty =
        BindableProperty.Create(nameof(ActiveRowColor), typeof(Color), typeof(DataGrid), Colors.LightSkyBlue,
            propertyChanged: (b, o, n) => ((DataGrid)b).ShowSelection());
    public static readonly BindableProperty FontSizeProperty =
        BindableProperty.Create(nameof(FontSize), typeof(double), typeof(DataGrid), 13.0);
    public static readonly BindableProperty FontFamilyProperty =
        BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(DataGrid));

    readonly Grid header = new();
    readonly VerticalStackLayout body = new();
    readonly ObservableCollection<object> selectedItems = [];
    // The selection as ItemSelected last reported it.
    List<object> lastSelection = [];
    // Set while the grid itself keeps SelectedItem and SelectedItems in step.
    bool syncing;

    public DataGrid()
    {
        Columns.CollectionChanged += (s, e) =>
        {
            foreach (DataGridColumn column in e.OldItems?.Cast<DataGridColumn>() ?? [])
                column.PropertyChanged -= OnColumnChanged;
            foreach (DataGridColumn column in e.NewItems?.Cast<DataGridColumn>() ?? [])
                column.PropertyChanged += OnColumnChanged;
            Rebuild();
        };
        selectedItems.CollectionChanged += (s, e) =>
        {
            if (!syncing)
                SelectionChanged();
        };
        Grid root = new() { RowDefinitions = [new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star)] };
        root.Add(header, 0, 0);
        root.Add(new ScrollView { Content = body }, 0, 1);
        Content = root;
    }

    public ObservableCollection<DataGridColumn> Columns { get; } = [];

    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

    public IList<object> SelectedItems => selectedItems;

    public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }

    public SortData? SortedColumnIndex { get => (SortData?)GetValue(SortedColumnIndexProperty); set => SetValue(SortedColumnIndexProperty, value); }

    public int RowHeight { get => (int)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }

    public int HeaderHeight { get => (int)GetValue(HeaderHeightProperty); set => SetValue(HeaderHeightProperty, value); }

    public Color ActiveRowColor { get => (Color)GetValue(ActiveRowColorProperty); set => SetValue(ActiveRowColorProperty, value); }

    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

    public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }

    public event EventHandler<SelectionChangedEventArgs>? ItemSelected;

    void OnColumnChanged(object? sender, PropertyChangedEventArgs e) => Rebuild();

    void OnItemsSourceChanged(IEnumerable? oldItems, IEnumerable? newItems)
    {
        if (oldItems is INotifyCollectionChanged oldNotify)
            oldNotify.CollectionChanged -= OnItemsChanged;
        if (newItems is INotifyCollectionChanged newNotify)
            newNotify.CollectionChanged += OnItemsChanged;
        Rebuild();
    }

    void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    /// Single selection: SelectedItem is the selection. Multiple: setting it adds the item.
    void OnSelectedItemChanged(object? item)
    {
        if (syncing)
            return;
        syncing = true;
        try
        {
            if (SelectionMode != SelectionMode.Multiple)
                SelectedItems.Clear();
            if (item != null && !SelectedItems.Contains(item))
                SelectedItems.Add(item);
        }
        finally
        {
            syncing = false;
        }
        SelectionChanged();
    }

    void SelectionChanged()
    {
        List<object> previous = lastSelection;
        lastSelection = [.. SelectedItems];
        ShowSelection();
        // MAUI's SelectionChangedEventArgs has no public constructor.
        ConstructorInfo ctor = typeof(SelectionChangedEventArgs).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance,
            [typeof(IList<object>), typeof(IList<object>)])!;
        ItemSelected?.Invoke(this, (SelectionChangedEventArgs)ctor.Invoke([previous, lastSelection.ToList()]));
    }

    /// A tap on a row: single selection selects it, multiple selection toggles it.
    void OnRowTapped(object item)
    {
        if (SelectionMode == SelectionMode.Single)
            SelectedItem = item;
        else if (SelectionMode == SelectionMode.Multiple && !SelectedItems.Remove(item))
            SelectedItems.Add(item);
    }

    /// A tap on a header sorts by that column: ascending, or descending when it is already ascending.
    void OnHeaderTapped(int index)
    {
        SortData? sort = SortedColumnIndex;
        SortedColumnIndex = new SortData(index,
            sort?.Index == index && sort.Order == SortingOrder.Ascendant ? SortingOrder.Descendant : SortingOrder.Ascendant);
    }

    static object? ValueOf(object item, string propertyName) =>
        item.GetType().GetProperty(propertyName)?.GetValue(item);

    /// The items in display order: sorted by the SortedColumnIndex column's property when set.
    IEnumerable<object> SortedItems()
    {
        IEnumerable<object> items = ItemsSource?.Cast<object>() ?? [];
        SortData? sort = SortedColumnIndex;
        if (sort == null || sort.Order == SortingOrder.None || sort.Index < 0 || sort.Index >= Columns.Count
            || string.IsNullOrEmpty(Columns[sort.Index].PropertyName))
            return items;
        string name = Columns[sort.Index].PropertyName;
        return sort.Order == SortingOrder.Descendant
            ? items.OrderByDescending(i => ValueOf(i, name), Comparer<object?>.Default)
            : items.OrderBy(i => ValueOf(i, name), Comparer<object?>.Default);
    }

    void SetColumns(Grid grid)
    {
        grid.ColumnDefinitions.Clear();
        foreach (DataGridColumn column in Columns)
            grid.ColumnDefinitions.Add(new ColumnDefinition(column.IsVisible ? column.Width : 0));
    }

    Label NewLabel()
    {
        Label label = new() { VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation, Padding = new Thickness(4, 0) };
        label.SetBinding(Label.FontSizeProperty, new Binding(nameof(FontSize), source: this));
        label.SetBinding(Label.FontFamilyProperty, new Binding(nameof(FontFamily), source: this));
        return label;
    }

    /// Builds the header and the rows again from Columns, ItemsSource and the sort.
    void Rebuild()
    {
        header.Clear();
        SetColumns(header);
        header.HeightRequest = HeaderHeight;
        SortData? sort = SortedColumnIndex;
        for (int c = 0; c < Columns.Count; c++)
        {
            int index = c;
            Label title = NewLabel();
            title.FontAttributes = FontAttributes.Bold;
            title.IsVisible = Columns[c].IsVisible;
            title.Text = Columns[c].Title + (sort?.Index == c
                ? sort.Order switch { SortingOrder.Ascendant => " ▲", SortingOrder.Descendant => " ▼", _ => "" } : "");
            title.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => OnHeaderTapped(index)) });
            header.Add(title, c, 0);
        }

        body.Clear();
        foreach (object item in SortedItems())
        {
            Grid row = new();
            SetColumns(row);
            row.HeightRequest = RowHeight;
            row.BindingContext = item;
            for (int c = 0; c < Columns.Count; c++)
            {
                DataGridColumn column = Columns[c];
                View cell;
                if (column.CellTemplate?.CreateContent() is View view)
                {
                    cell = view;
                    cell.SetBinding(BindingContextProperty, new Binding(column.PropertyName, source: item));
                }
                else
                {
                    Label label = NewLabel();
                    label.SetBinding(Label.TextProperty, new Binding(column.PropertyName, source: item));
                    cell = label;
                }
                cell.IsVisible = column.IsVisible;
                row.Add(cell, c, 0);
            }
            row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => OnRowTapped(item)) });
            body.Add(row);
        }
        ShowSelection();
    }

    void ShowSelection()
    {
        foreach (Grid row in body.Cast<Grid>())
            row.BackgroundColor = row.BindingContext != null && SelectedItems.Contains(row.BindingContext) ? ActiveRowColor : null;
    }
}
