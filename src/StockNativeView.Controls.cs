/*
 * Builds the shared pieces of the stock page: dirty-tracking for form inputs, holders for order,
 * lot and receipt form controls, yes/no prompts, and posting that reuses one idempotency key per
 * payload. It also builds metric cards (clickable or not), a line chart of stock points, a
 * read-only table with optional search and opening of a row, and previous/next page controls.
 * Table wraps each DayRow in a TableRow whose Cells array feeds the columns, so the row-opening
 * callbacks still receive the original DayRow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace CyteRel.Native;

public sealed partial class StockNativeView : CabinetPage
{
    /// <summary>
    /// Subscribes each control so any user edit sets Dirty; text boxes, date pickers and combo
    /// boxes are handled, and any other control type is ignored. The handlers are never removed.
    /// </summary>
    private void Track(params Control[] controls)
    {
        foreach (var control in controls)
        {
            switch (control)
            {
                case TextBox value:
                    value.TextChanged += (_, _) => this.Dirty = true;
                    break;
                case DatePicker picker:
                    picker.SelectedDateChanged += (_, _) => this.Dirty = true;
                    break;
                default:
                    if (control is ComboBox combo)
                        combo.SelectionChanged += (_, _) => this.Dirty = true;
                    break;
            }
        }
    }
    /// <summary>
    /// Holders for controls created elsewhere; the fields start as null! and must be assigned
    /// before they are read.
    /// </summary>
    private sealed class OrderLineForm { public ComboBox Product = null!; public TextBox Quantity = null!; public TextBox Price = null!; }
    private sealed class LotForm { public TextBox Number = null!; public TextBox Quantity = null!; public DatePicker Expiry = null!; }
    private sealed class ReceiptForm { public DayRow Line = null!; public TextBox Quantity = null!; public readonly List<LotForm> Lots = new(); }

    /// <summary>
    /// The dialog's default button is No, so only an explicit Yes returns true.
    /// </summary>
    private bool Confirm(string title, string text) => MessageBox.Show(Window.GetWindow(this), text, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    /// <summary>
    /// Key hands back the same Guid as long as the serialized payload text is unchanged, and a new
    /// one once it differs.
    /// </summary>
    private sealed class StockOperation { private string? lastPayload; private Guid key; public Guid Key(string payload) { if (this.lastPayload != payload) { this.lastPayload = payload; this.key = Guid.NewGuid(); } return this.key; }
        // The request id of a form's operation stays the same on every press until Finish.
        private string? started; public string Start() => this.started ??= Guid.NewGuid().ToString(); public void Finish() => this.started = null; }
    /// <summary>
    /// The payload must be a Dictionary&lt;string, object?&gt;, or the cast throws. The key is
    /// derived from the body serialized before idempotencyKey is inserted, so two presses with
    /// identical fresh dictionaries send the same key. An idempotencyKey already in the body is
    /// kept.
    /// </summary>
    private async Task<DayRow> SubmitOnce(string path, object payload, StockOperation operation)
    {
        var body = (Dictionary<string, object?>)payload;
        var key = operation.Key(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(body));
        if (!body.ContainsKey("idempotencyKey")) body.Add("idempotencyKey", key);
        var result = new DayRow(await Api.PostAsync(path, body, Token));
        return result;
    }

    /// <summary>
    /// Without a click action the caption and value go into a card made by Card; with one they go
    /// into a plain panel that becomes a button's content.
    /// </summary>
    private void Metric(Panel parent, string caption, string value, Action? click = null)
    {
        var block = new StackPanel { Margin = new(0, 0, 10, 0) };
        parent.Children.Add(block);
        var box = click == null ? this.Card(block, null) : new StackPanel();
        box.Children.Add(Label(NativeLanguage.Text(caption), 12, false, true));
        box.Children.Add(Label(value, 24, true, false));
        if (click != null)
        {
            var button = this.Button(block, caption, click, false, false);
            button.Content = box;
            button.Margin = new Thickness(0, 0, 0, 14);
            button.Padding = new Thickness(16);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Screen readers announce both caption and value, for example "Stock · 12".
            AutomationProperties.SetName(button, NativeLanguage.Text(caption) + " · " + value);
        }
    }
    /// <summary>
    /// Draws a line chart scaled from the lowest and highest Y value. Each X is multiplied by the
    /// plot width, so X is read as a fraction from 0 to 1.
    /// </summary>
    private sealed class StockTrend : FrameworkElement
    {
        // The direction of a series of daily changes, as StockEvolution labels it.
        internal const int Declining = -1, Stable = 0, Increasing = 1;
        private readonly IList<Point> points;
        private readonly double min, max;
        internal StockTrend(IList<Point> points)
        {
            this.points = points;
            // The scale always includes zero, and max stays at least one above min so the division
            // in OnRender is never by zero. Y values 3 to 7 give 0 to 7; all values at -2 give -2
            // to -1. Min and Max throw on an empty list, so at least one point is required.
            this.min = Math.Min(0, points.Min(p => p.Y));
            this.max = Math.Max(this.min + 1, points.Max(p => p.Y));
            // The chart redraws on theme changes only while it is loaded, so an unloaded chart is
            // not kept alive by the event.
            this.Loaded += (_, _) => NativeTheme.Changed += this.InvalidateVisual;
            this.Unloaded += (_, _) => NativeTheme.Changed -= this.InvalidateVisual;
        }
        protected override void OnRender(DrawingContext drawing)
        {
            // Too small to fit the 46-pixel label gutter and the margins, so nothing is drawn.
            if (this.ActualWidth < 70 || this.ActualHeight < 20) return;
            var grid = (Brush)this.FindResource("PatientBorder");
            var label = (Brush)this.FindResource("PatientMuted");
            var line = (Brush)this.FindResource("PatientAccent");
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var width = this.ActualWidth - 48;
            var height = this.ActualHeight - 18;
            // Three grid lines at the top, middle and bottom, labelled max, midpoint and min; a 0
            // to 7 scale reads 7, 3.5 and 0.
            for (int i = 0; i < 3; i++)
            {
                var y = 8 + height * i / 2;
                drawing.DrawLine(new(grid, 1), new(46, y), new(this.ActualWidth - 2, y));
                var text = new FormattedText((this.max - (this.max - this.min) * i / 2).ToString("0.##", DayLabels.French), DayLabels.French, FlowDirection.LeftToRight, new("Segoe UI"), 10, label, dpi);
                drawing.DrawText(text, new(0, Math.Max(0, y - 6)));
            }
            Point previous = default;
            var pen = new Pen(line, 2);
            for (int i = 0; i < this.points.Count; i++)
            {
                // Y is flipped so max sits at the top (8) and min at the bottom (8 + height).
                var point = new Point(46 + this.points[i].X * width, 8 + (this.max - this.points[i].Y) / (this.max - this.min) * height);
                if (i > 0) drawing.DrawLine(pen, previous, point);
                previous = point;
            }
        }
    }
    /// <summary>
    /// Columns bind to Cells[index] of each TableRow, and a null cell shows "—". The first column
    /// is wider (1.4 star, at least 140).
    /// </summary>
    private DataGrid Table(StackPanel parent,IEnumerable<DayRow> rows,string[] headings,Func<DayRow,object?[]> values,Action<DayRow>? open=null,string empty="Aucun résultat.",bool searchable=false)
    {
        var items=rows.Select(r=>new TableRow{Data=r,Cells=values(r)}).ToList();
        var table=new DataGrid{AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,CanUserDeleteRows=false,SelectionMode=DataGridSelectionMode.Single,HeadersVisibility=DataGridHeadersVisibility.Column,RowHeight=42,MaxHeight=460,BorderThickness=new(0),FontSize=13,GridLinesVisibility=DataGridGridLinesVisibility.Horizontal,EnableRowVirtualization=true,Margin=new(0,5,0,0)};
        table.SetResourceReference(Control.BackgroundProperty,"PatientSurface");table.SetResourceReference(Control.ForegroundProperty,"PatientText");table.SetResourceReference(DataGrid.RowBackgroundProperty,"PatientSurface");table.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty,"PatientBorder");
        var header=new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));header.Setters.Add(new Setter(Control.BackgroundProperty,new DynamicResourceExtension("PatientSubtle")));header.Setters.Add(new Setter(Control.ForegroundProperty,new DynamicResourceExtension("PatientMuted")));header.Setters.Add(new Setter(Control.FontWeightProperty,FontWeights.SemiBold));header.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(8,7,8,7)));table.ColumnHeaderStyle=header;
        var cellStyle=new Style(typeof(TextBlock));cellStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(8,0,8,0)));cellStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center));cellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis));cellStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,new Binding("Text"){RelativeSource=RelativeSource.Self}));
        for(int index=0;index<headings.Length;index++){var path="Cells["+index+"]";table.Columns.Add(new DataGridTextColumn{Header=NativeLanguage.Text(headings[index]),Binding=new Binding(path){TargetNullValue="—"},SortMemberPath=path,Width=new DataGridLength(index==0?1.4:1,DataGridLengthUnitType.Star),MinWidth=index==0?140:88,ElementStyle=cellStyle});}
        var emptyHint=Label(NativeLanguage.Text(empty),13,false,true);Button? openButton=null;
        void displaySelected(){if(table.SelectedItem is TableRow row&&open!=null)open(row.Data);}
        // The search box is added to parent before the table. A row stays when any cleaned cell
        // text contains the cleaned query; the list is rebuilt from all items on each keystroke.
        if(searchable){var search=this.Input(parent,NativeLanguage.Text("Rechercher"),"",false);search.TextChanged+=(_,_)=>{var query=CabinetPage.Clean(search.Text);var filtered=items.Where(item=>item.Cells.Any(value=>CabinetPage.Clean(Convert.ToString(value,DayLabels.French)).Contains(query))).ToList();table.ItemsSource=filtered;emptyHint.Visibility=DashboardView.Show(filtered.Count==0);};}
        table.ItemsSource=items;
        parent.Children.Add(table);
        emptyHint.Visibility=DashboardView.Show(items.Count==0);
        parent.Children.Add(emptyHint);
        if(open!=null)
        {
            // Open works only on a selected row, so the button starts disabled and follows the
            // selection.
            openButton=Button(parent,NativeLanguage.Text("Ouvrir"),displaySelected,false,false);
            openButton.IsEnabled=false;
            table.SelectionChanged+=(_,_)=>openButton.IsEnabled=table.SelectedItem!=null;
            // Only double-clicks that land inside a row open it, so clicks on headers or empty
            // space do nothing.
            table.MouseDoubleClick+=(sender,e)=>{if(System.Windows.Controls.ItemsControl.ContainerFromElement(table,e.OriginalSource as DependencyObject) is DataGridRow)displaySelected();};
            // Return is marked handled so the grid does not also move the selection down.
            table.PreviewKeyDown+=(sender,e)=>{if(e.Key==Key.Return&&table.SelectedItem!=null){e.Handled=true;displaySelected();}};
        }
        return table;
    }
    /// <summary>
    /// Public properties, because the column bindings reach the cells by the path Cells[n].
    /// </summary>
    private sealed class TableRow
    {
        public DayRow Data { get; set; } = null!;
        public object?[] Cells { get; set; } = null!;
    }

    /// <summary>
    /// Shows nothing when the envelope has no pagination or only one page. Previous is disabled on
    /// page 1 and Next on the last page; change gets page minus or plus one.
    /// </summary>
    private void Pager(StackPanel panel, DayRow envelope, int page, Action<int> change) { var pg=envelope.Child("pagination"); if(pg==null||pg.Number("pages")<=1)return; var nav=new WrapPanel{Margin=new(0,5,0,0)};panel.Children.Add(nav); this.Button(nav,NativeLanguage.Text("Précédent"),()=>change(page-1),false,true).IsEnabled=page>1; nav.Children.Add(Label("Page "+page+" / "+pg.Text("pages"),13,false,true)); this.Button(nav,NativeLanguage.Text("Suivant"),()=>change(page+1),false,true).IsEnabled=page<pg.Number("pages"); }
}
