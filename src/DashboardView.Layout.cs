/*
 * Builds the dashboard's day page in code and draws, exports and summarises its statistics.
 * InitializeComponent creates every named element, wires its handlers, then nests them into cards
 * inside a scrolling column, with a drawer overlay stacked above it. DrawPlot rebuilds the Plot
 * canvas from the shared series, buckets and moneyChart state. BucketDetails feeds both the chart
 * tooltips and the arrow-key cursor in PlotKey, and WriteChartCsv writes the same series and
 * buckets as semicolon-separated CSV for ExportClick. RenderSetup turns loaded data and
 * permissions into the practice setup checklist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CyteRel.Native {
public partial class DashboardView {
/// <summary>
/// Each series is expected to hold one value per bucket, since Values[i] is read by bucket position
/// for bars, lines, tooltips and CSV rows.
/// </summary>
void DrawPlot() {
  // Skip drawing until there is data and the canvas is wider than the 60 px label margin plus the
  // 8 px right margin; otherwise right - left could be zero or negative.
  if (series.Count == 0 || buckets.Length == 0 || Plot.ActualWidth <= 68) return;
  // Every draw starts from an empty canvas, so the gridlines, bars, labels and hit targets of the
  // previous draw do not pile up.
  Plot.Children.Clear();
  // The plot area leaves 60 px on the left for value labels, 8 px on the right, 10 px on top and
  // 27 px below for bucket labels. It uses the fixed Height of 260, so bottom is 233.
  double w = Plot.ActualWidth, left = 60, right = w - 8, top = 10, bottom = Plot.Height - 27;
  var values = series.SelectMany(s => s.Values);
  // Zero is always inside the range, so y(0) can anchor the bar baseline even when every value is
  // positive or every value is negative.
  double min = (double)Math.Min(0m, values.Min()), max = (double)Math.Max(0m, values.Max());
  // Aim for about four gridlines: the raw step is a quarter of the span, floored at 0.01 for money
  // and 1 otherwise, so an all-zero series still gets a nonzero step instead of dividing by zero.
  double raw = Math.Max((max - min) / 4, moneyChart ? 0.01 : 1), power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
  // Rounds the step up to 1, 2, 5 or 10 times a power of ten. Example: span 0 to 730 gives raw
  // 182.5, power 100, step 200.
  double step = new[] { 1, 2, 5, 10 }.First(n => n * power >= raw) * power;
  // Widen the range out to whole steps and keep at least one step, so max - min is never zero in
  // y(). With the example above the axis runs 0 to 800.
  min = Math.Floor(min / step) * step; max = Math.Max(min + step, Math.Ceiling(max / step) * step);
  // Maps a value to a canvas y, inverted so min sits at bottom and max at top. With an axis of 0
  // to 800, 400 maps to 233 - 0.5 × 223 = 121.5.
  Func<double, double> y = v => bottom - (v - min) / (max - min) * (bottom - top);
  // This is the width of one bucket column. For example, a 668 px canvas gives right 660, and 12
  // buckets then get (660 - 60) / 12 = 50 px each.
  double bucket = (right - left) / buckets.Length;
  // Round the tick count so floating error such as 3.9999 still yields the top gridline.
  for (int i = 0; i <= (int)Math.Round((max - min) / step); i++) {
    double v = min + i * step, pos = y(v);
    // The line runs from 0 to right - left in its own coordinates, so placed at left it spans
    // exactly the plot area.
    Place(Plot, new Line { X2 = right - left, Stroke = (Brush)FindResource("PatientBorder"), StrokeThickness = 1 }, left, pos);
    // Labels show group separators and at most two decimals, and are right-aligned in a box 7 px
    // narrower than the margin so they stop short of the axis.
    var label = CalendarText(v.ToString("#,0.##", NativeLanguage.Culture), 11); label.Width = left - 7; label.TextAlignment = TextAlignment.Right;
    // Raising the label by 8 px roughly centres its 11-size text on the gridline.
    Place(Plot, label, 0, pos - 8);
  }
  for (int s = 0; s < series.Count; s++) {
    var item = series[s];
    var line = new Polyline { Stroke = item.Color, StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round };
    for (int i = 0; i < buckets.Length; i++) {
      // x is the left edge of the bucket. Lines use its centre, and bars are offset from it.
      double x = left + bucket * i, p = y((double)item.Values[i]);
      // Money is drawn as lines through bucket centres. Counts are drawn as side-by-side bars, and
      // zero counts are left out.
      if (moneyChart) line.Points.Add(new Point(x + bucket / 2, p));
      else if (item.Values[i] != 0) {
        // The series share 62% of each bucket, leaving 19% padding on each side, which is why the
        // offset below is .19.
        double barW = bucket * .62 / series.Count;
        // Bars run from the zero baseline to the value, so negative values hang below y(0).
        // Example: a 50 px bucket with two series gives barW 15.5, so the second bar starts at x +
        // 9.5 + 15.5 and is 14.8 px wide.
        Place(Plot, new Border {
          Width = Math.Max(.1, barW - .7), Height = Math.Max(1, Math.Abs(y(0) - p)), CornerRadius = new CornerRadius(2), Background = item.Color
        }, x + bucket * .19 + s * barW, Math.Min(y(0), p));
      }
    }
    if (moneyChart) {
      // The polyline is added only after all its points are collected, and only for money charts.
      Plot.Children.Add(line);
      // A single-point polyline draws nothing visible, so add a dot.
      if (buckets.Length == 1) Place(Plot, new Ellipse { Fill = item.Color, Width = 6, Height = 6 }, left + bucket / 2 - 3, line.Points[0].Y - 3);
    }
  }
  // Bucket labels sit 5 px under the plot area, one per column and as wide as it.
  for (int i = 0; i < buckets.Length; i++) {
    var label = CalendarText(BucketLabel(buckets[i]), 11); label.Width = bucket; label.TextAlignment = TextAlignment.Center; Place(Plot, label, left + bucket * i, bottom + 5);
    // A transparent hit target over the whole bucket column makes the tooltip show anywhere in the
    // column, not only over a bar.
    var target = new Border { Width = bucket, Height = bottom - top + 2, Background = Brushes.Transparent, ToolTip = BucketDetails(i) }; Place(Plot, target, left + bucket * i, top);
  }
}

/// <summary>
/// The long bucket label is followed by each series name and its formatted value for bucket i, all
/// joined with " · ".
/// </summary>
string BucketDetails(int i) { return BucketLabel(buckets[i], true) + " · " + String.Join(" · ", series.Select(s => s.Name + " " + FormatStat(s.Values[i]))); }
/// <summary>
/// Only Left and Right are handled; other keys stay unhandled and pass on. The chosen bucket's
/// details go to StatsNote.
/// </summary>
void PlotKey(object sender, KeyEventArgs e) {
  if (buckets.Length == 0 || (e.Key != Key.Left && e.Key != Key.Right)) return;
  // The cursor is clamped to the existing buckets, so holding an arrow key stops at the first or
  // last period instead of wrapping.
  chartCursor = Math.Max(0, Math.Min(buckets.Length - 1, chartCursor + (e.Key == Key.Right ? 1 : -1))); StatsNote.Text = BucketDetails(chartCursor); e.Handled = true;
}
/// <summary>
/// Used only for header cells, since the data rows hold dates and numbers.
/// </summary>
static string CsvText(string raw) {
  string trimmed = raw.TrimStart();
  // Text starting with = + - or @ is prefixed with an apostrophe so spreadsheet programs don't run
  // it as a formula. The check looks past leading spaces.
  if (trimmed.Length > 0 && "=+-@".IndexOf(trimmed[0]) >= 0) raw = "'" + raw;
  // Every field is quoted and inner quotes are doubled, so semicolons and quotes inside names stay
  // in their field.
  return "\"" + raw.Replace("\"", "\"\"") + "\"";
}
/// <summary>
/// Writes one header row, then one row per bucket keyed by its date in yyyy-MM-dd. Each row has one
/// value per series, plus the total when not comparing.
/// </summary>
void WriteChartCsv(System.IO.TextWriter writer) {
  // The first header cell names the period column and the chart title, and adds the currency for
  // money charts.
  var header = new List<string> { "Période · " + StatsTitle.Text + (moneyChart ? " (" + chart.Text("currency") + ")" : "") };
  header.AddRange(series.Select(s => s.Name));
  // Side-by-side comparison series aren't summable, so the Total column exists only outside
  // comparison mode.
  if (!comparison) header.Add("Total");
  writer.WriteLine(String.Join(";", header.Select(CsvText)));
  for (int i = 0; i < buckets.Length; i++) {
    var row = series.Select(s => s.Values[i]).ToList();
    // The total is the sum of all series values for that bucket.
    if (!comparison) row.Add(row.Sum());
    // Numbers are written unquoted in French culture format, for example with a decimal comma,
    // which matches the semicolon separator.
    writer.WriteLine(buckets[i].ToString("yyyy-MM-dd") + ";" + String.Join(";", row.Select(v => v.ToString(DayLabels.French))));
  }
}
void ExportClick(object sender, RoutedEventArgs e) {
  if (series.Count == 0 || !Can("DASHBOARD_VIEW") || !ExportStats.IsEnabled) return;
  // The suggested file name is built from the current metric and period choices.
  var dialog = new Microsoft.Win32.SaveFileDialog {
    Filter = "Fichiers CSV (*.csv)|*.csv", DefaultExt = ".csv", FileName = "Statistiques-" + Choice(StatsMetric) + "-" + Choice(StatsPeriod) + ".csv"
  };
  // ShowDialog returns a nullable bool, so a cancelled or closed dialog stops here.
  if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
  // With append false, an existing file of the same name is overwritten.
  try {
    // The UTF-8 BOM lets spreadsheet programs detect the encoding of the accented text.
    using (var writer = new System.IO.StreamWriter(dialog.FileName, false, new UTF8Encoding(true))) WriteChartCsv(writer);
  }
  catch (UnauthorizedAccessException) { StatsNote.Text = NativeLanguage.Text("Windows a refusé l’écriture dans ce dossier."); }
  catch (System.IO.IOException) { StatsNote.Text = NativeLanguage.Text("Impossible d’écrire le fichier CSV."); }
}
/// <summary>
/// A step appears only when its permissions hold. Its check runs only when its data path was
/// loaded, which is why checks may read data without testing for presence.
/// </summary>
void RenderSetup() {
  var steps = new List<KeyValuePair<string, bool?>>();
  Action<bool, string, string, Func<bool>> step = (allowed, label, path, check) => {
    // A null status means the data source never loaded, shown as unavailable. That is different
    // from false, which means not yet configured.
    if (allowed) steps.Add(new KeyValuePair<string, bool?>(label, data.ContainsKey(path) ? check() : null));
  };
  step(Can("PRACTICE_VIEW") && Can("PRACTICE_MANAGE"), "Horaires de rendez-vous", Schedule, HasHours);
  step(Can("PRACTICE_VIEW") && Can("CATALOG_MANAGE") && Can("PATIENT_VIEW"), "Actes médicaux", Acts,
    () => { var payload = data[Acts]; return (payload is object[] ? DayRow.List(payload) : DayRow.List(new DayRow(payload).Get("items") ?? new DayRow(payload).Get("data"))).Count > 0; });
  step(Can("STAFF_VIEW") && Can("STAFF_MANAGE"), "Équipe", Team, () => staff.Count > 0);
  step(Can("STOCK_VIEW") && Can("STOCK_MANAGE"), "Produits", Stock, () => ObjectAt(Stock).Number("productsCount") > 0);
  // Users who can view the dashboard read the patient total from the metrics; other users fall
  // back to the first patient query.
  string patientSource = Can("DASHBOARD_VIEW") ? Metrics : FirstPatient;
  step(Can("PATIENT_VIEW") && Can("PATIENT_MANAGE"), "Premier patient", patientSource,
    () => patientSource == Metrics ? ObjectAt(Metrics).Child("totalPatients").Number("value") > 0 : RowsAt(FirstPatient, "data").Count > 0);
  step(Can("APPOINTMENT_VIEW") && Can("APPOINTMENT_MANAGE"), "Premier rendez-vous", "appointments", () => visits.Count > 0);
  // Rows are rebuilt on each render, so the old rows are removed first.
  SetupSteps.Children.Clear();
  // The setup box stays visible while any step is unconfigured or unavailable.
  SetupBox.Visibility = Show(steps.Any(s => s.Value != true));
  // For example, four configured steps out of six give a header ending in "4 / 6".
  SetupBox.Header = NativeLanguage.Text("Configuration du cabinet · ") + steps.Count(s => s.Value == true) + " / " + steps.Count;
  foreach (var step2 in steps) {
    var row = Line(SetupSteps, step2.Key, step2.Value == null ? NativeLanguage.Text("Indisponible") : step2.Value == true ? NativeLanguage.Text("Configuré") : NativeLanguage.Text("À configurer"));
    // Action buttons appear only for steps to configure, not for unavailable ones. The hours
    // button also needs OpenHours to be set.
    if (step2.Value == false) {
      if (step2.Key == "Premier patient") ActionButton(row, NativeLanguage.Text("Ajouter"), PatientForm);
      if (step2.Key == "Premier rendez-vous") ActionButton(row, NativeLanguage.Text("Planifier"), () => VisitForm(null));
      if (step2.Key == "Produits") ActionButton(row, NativeLanguage.Text("Ajouter"), () => OpenCatalog(true));
      if (step2.Key == "Horaires de rendez-vous" && OpenHours != null) ActionButton(row, NativeLanguage.Text("Configurer"), OpenHours);
    }
  }
}
/// <summary>
/// Returns true only if some day has a range whose start is five characters long and sorts before
/// its end by ordinal comparison. For example, "08:00" to "12:30" counts, but "9:00" is rejected by
/// its length.
/// </summary>
bool HasHours() {
  var settings = ObjectAt(Schedule);
  if (settings == null) return false;
  var stored = settings.Get("value");
  // An array under "value" is treated as having no hours.
  if (stored is object[]) return false;
  // Hours may be wrapped under "value"; otherwise the settings object itself holds weeklySchedule.
  var data = stored == null ? settings : new DayRow(stored); var week = data.Get("weeklySchedule");
  // The weekly schedule may come as a map keyed by day or as an array; both are reduced to a
  // sequence of days.
  var days = week is System.Collections.Generic.IDictionary<string, object> dictionary ? dictionary.Values : (IEnumerable)(week as object[] ?? new object[0]);
  return days.OfType<IDictionary<string, object>>().Select(x => new DayRow(x)).SelectMany(day => day.Get("hours") as object[] ?? new object[0])
    .OfType<IDictionary<string, object>>().Select(row => new DayRow(row)).Any(range => String.CompareOrdinal(range.Text("start"), range.Text("end")) < 0 && range.Text("start").Length == 5);
}

// The named elements of the day page; InitializeComponent builds them.
internal ScrollViewer DayScroll, CalendarViewport, ChartViewport, PaneScroll;
internal Button ActionsButton, NewPatient, NewVisit, RetryDay, AgendaRefresh, ContactGroup, AgendaFilters, PreviousPeriod, NextPeriod, BackToGrid, EmptyAgendaAction, OpenQueue, WalkIn, ExportStats, StatsRetry, ClosePane, ConfirmAction, ConfirmBack;
internal TextBlock DayTitle, TodayLabel, Notice, ShowValue, NoShowValue, RateValue, AppointmentCount, CapacityValue, FilterCount, AgendaEmpty, QueueSummary, StatsRange, StatsTitle, StatsSubtitle, StatsNote, PaneTitle, PaneReviewNote, PaneError, ConfirmQuestion, ConfirmDetail;
internal DockPanel NoticeBar;
internal ItemsControl Tiles, AgendaList;
internal Border AttendanceBox, AgendaBox, CapacityBadge, CallbackBox, BookingBox, QueueBox, StatsBox, PaneBackdrop, Drawer, PaneFooterBox;
internal ComboBox Range, StatsMetric, StatsStaff, PractitionerFilter, StatusFilter;
internal DatePicker AgendaDate;
internal Grid CalendarGrid, Overlay, ConfirmArea;
internal StackPanel AgendaEmptyPanel, Callbacks, Bookings, StatsTotals, SetupSteps, FilterFields, PaneBody, ConfirmActions;
internal ListBox StatsPeriod;
/// <summary>
/// Plot is made focusable in InitializeComponent so that PlotKey can receive arrow keys.
/// </summary>
internal Canvas Plot;
internal WrapPanel ChartLegend, PaneFooter;
internal Expander SetupBox;

/// <summary>
/// Every element is created and wired before the layout part, because Fill and Card reference them.
/// Setting the first Range and StatsPeriod selection after the handlers are attached makes those
/// selection handlers run during construction. The root Grid stacks Overlay above DayScroll, and
/// Overlay starts collapsed.
/// </summary>
public void InitializeComponent() {
  PreviewKeyDown += KeyPressed;
  DayScroll = new ScrollViewer();
  ActionsButton = new Button(); ActionsButton.Click += ActionsClick;
  NewPatient = new Button(); NewPatient.Click += PatientFormClick;
  NewVisit = new Button(); NewVisit.Click += VisitFormClick;
  DayTitle = new TextBlock();
  TodayLabel = new TextBlock();
  NoticeBar = new DockPanel();
  RetryDay = new Button(); RetryDay.Click += RefreshClick;
  Notice = new TextBlock();
  Tiles = new ItemsControl { ItemTemplate = ButtonTemplate(TileClick, "DashTile") };
  AttendanceBox = new Border();
  ShowValue = new TextBlock();
  NoShowValue = new TextBlock();
  RateValue = new TextBlock();
  AgendaBox = new Border();
  AgendaRefresh = new Button(); AgendaRefresh.Click += RefreshClick;
  ContactGroup = new Button(); ContactGroup.Click += ContactGroupClick;
  AppointmentCount = new TextBlock();
  CapacityBadge = new Border();
  CapacityValue = new TextBlock();
  AgendaFilters = new Button(); AgendaFilters.Click += OpenAgendaFilters;
  FilterCount = new TextBlock();
  Range = new ComboBox(); Range.SelectionChanged += AgendaFilter;
  var today = new Button(); today.Click += TodayClick;
  PreviousPeriod = new Button(); PreviousPeriod.Click += PreviousDate;
  NextPeriod = new Button(); NextPeriod.Click += NextDate;
  AgendaDate = new DatePicker(); AgendaDate.SelectedDateChanged += AgendaDateChanged;
  BackToGrid = new Button(); BackToGrid.Click += ReturnToGrid;
  AgendaList = new ItemsControl { ItemTemplate = ButtonTemplate(VisitCardClick, "AgendaVisitButton") };
  CalendarViewport = new ScrollViewer();
  CalendarGrid = new Grid();
  AgendaEmptyPanel = new StackPanel();
  AgendaEmpty = new TextBlock();
  EmptyAgendaAction = new Button(); EmptyAgendaAction.Click += EmptyAgendaClick;
  CallbackBox = new Border();
  Callbacks = new StackPanel();
  BookingBox = new Border();
  Bookings = new StackPanel();
  QueueBox = new Border();
  QueueSummary = new TextBlock();
  OpenQueue = new Button(); OpenQueue.Click += OpenQueueClick;
  WalkIn = new Button(); WalkIn.Click += delegate { RegisterArrival(); };
  StatsBox = new Border();
  StatsRange = new TextBlock();
  StatsMetric = new ComboBox(); StatsMetric.SelectionChanged += StatsFilter;
  StatsPeriod = new ListBox(); StatsPeriod.SelectionChanged += PeriodChanged;
  ExportStats = new Button(); ExportStats.Click += ExportClick;
  StatsTotals = new StackPanel();
  StatsTitle = new TextBlock();
  StatsSubtitle = new TextBlock();
  StatsStaff = new ComboBox(); StatsStaff.SelectionChanged += StatsStaffChanged;
  StatsNote = new TextBlock();
  StatsRetry = new Button(); StatsRetry.Click += RetryStatsClick;
  ChartViewport = new ScrollViewer();
  Plot = new Canvas(); Plot.SizeChanged += PlotResized; Plot.KeyDown += PlotKey;
  ChartLegend = new WrapPanel();
  SetupBox = new Expander();
  SetupSteps = new StackPanel();
  Overlay = new Grid();
  PaneBackdrop = new Border(); PaneBackdrop.MouseLeftButtonDown += BackdropClick;
  Drawer = new Border();
  ClosePane = new Button(); ClosePane.Click += ClosePaneClick;
  PaneTitle = new TextBlock();
  PaneFooterBox = new Border();
  PaneReviewNote = new TextBlock();
  PaneFooter = new WrapPanel();
  PaneError = new TextBlock();
  PaneScroll = new ScrollViewer();
  FilterFields = new StackPanel();
  PractitionerFilter = new ComboBox(); PractitionerFilter.SelectionChanged += AgendaFilter;
  StatusFilter = new ComboBox(); StatusFilter.SelectionChanged += AgendaFilter;
  PaneBody = new StackPanel();
  ConfirmArea = new Grid();
  ConfirmQuestion = new TextBlock();
  ConfirmDetail = new TextBlock();
  ConfirmActions = new StackPanel();
  ConfirmAction = new Button(); ConfirmAction.Click += ConfirmActionClick;
  ConfirmBack = new Button(); ConfirmBack.Click += ClosePaneClick;
  // The elements are placed here, as the page has no XAML: the day scrolls under the drawer overlay.
  SetResourceReference(BackgroundProperty, "PatientBackground"); SetResourceReference(ForegroundProperty, "PatientText");
  DayTitle.Text = NativeLanguage.Text("Ma journée"); DayTitle.FontSize = 26; DayTitle.FontWeight = FontWeights.SemiBold;
  ActionsButton.Content = NativeLanguage.Text("À traiter"); NewPatient.Content = NativeLanguage.Text("Nouveau patient"); NewVisit.Content = NativeLanguage.Text("Nouveau rendez-vous");
  RetryDay.Content = StatsRetry.Content = NativeLanguage.Text("Réessayer"); AgendaRefresh.Content = NativeLanguage.Text("Actualiser"); ContactGroup.Content = NativeLanguage.Text("Contacter plusieurs");
  today.Content = NativeLanguage.Text("Aujourd’hui"); PreviousPeriod.Content = "‹"; NextPeriod.Content = "›"; BackToGrid.Content = NativeLanguage.Text("Retour au calendrier");
  OpenQueue.Content = NativeLanguage.Text("Ouvrir la salle d’attente"); WalkIn.Content = NativeLanguage.Text("Enregistrer une arrivée"); ExportStats.Content = NativeLanguage.Text("Exporter en CSV");
  ClosePane.Content = "✕"; ConfirmAction.Content = NativeLanguage.Text("Confirmer"); ConfirmBack.Content = NativeLanguage.Text("Retour");
  AutomationProperties.SetName(PreviousPeriod, NativeLanguage.Text("Période précédente")); AutomationProperties.SetName(NextPeriod, NativeLanguage.Text("Période suivante")); AutomationProperties.SetName(ClosePane, NativeLanguage.Text("Fermer"));
  foreach (var button in new[] { ActionsButton, NewPatient, RetryDay, AgendaRefresh, ContactGroup, AgendaFilters, today, PreviousPeriod, NextPeriod, BackToGrid, EmptyAgendaAction, OpenQueue, WalkIn, ExportStats, StatsRetry, ClosePane, ConfirmBack }) {
    button.SetResourceReference(StyleProperty, "DashButton"); button.Margin = new Thickness(0, 0, 6, 6);
  }
  foreach (var button in new[] { NewVisit, ConfirmAction }) { button.SetResourceReference(StyleProperty, "Primary"); button.Margin = new Thickness(0, 0, 6, 6); }
  foreach (var box in new[] { Range, StatsMetric, StatsStaff, PractitionerFilter, StatusFilter }) { box.SetResourceReference(StyleProperty, "DashSelect"); box.MinWidth = 150; box.Margin = new Thickness(0, 0, 6, 6); }
  foreach (var pair in new[] { Pair("list", "Liste"), Pair("day", "Jour"), Pair("week", "Semaine"), Pair("month", "Mois") }) Range.Items.Add(new ComboBoxItem { Tag = pair.Key, Content = NativeLanguage.Text(pair.Value) });
  foreach (var pair in new[] { Pair("daily", "Jours"), Pair("monthly", "Mois"), Pair("quarterly", "Trimestres"), Pair("yearly", "Années") }) StatsPeriod.Items.Add(new ListBoxItem { Tag = pair.Key, Content = NativeLanguage.Text(pair.Value) });
  var horizontal = new FrameworkElementFactory(typeof(StackPanel)); horizontal.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
  StatsPeriod.ItemsPanel = new ItemsPanelTemplate(horizontal); StatsPeriod.Margin = new Thickness(0, 0, 6, 6);
  Tiles.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(DashboardTilePanel))); Tiles.Margin = new Thickness(0, 0, 0, 14);
  AutomationProperties.SetName(Range, NativeLanguage.Text("Affichage de l’agenda")); AutomationProperties.SetName(AgendaDate, NativeLanguage.Text("Date de l’agenda"));
  AutomationProperties.SetName(StatsPeriod, NativeLanguage.Text("Période des statistiques")); AutomationProperties.SetName(StatsMetric, NativeLanguage.Text("Indicateur")); AutomationProperties.SetName(StatsStaff, NativeLanguage.Text("Praticien"));
  Range.SelectedIndex = StatsPeriod.SelectedIndex = 0;
  var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) }; var commands = Fill(new WrapPanel { VerticalAlignment = VerticalAlignment.Center }, ActionsButton, NewPatient, NewVisit); DockPanel.SetDock(commands, Dock.Right);
  Fill(header, commands, Fill(new StackPanel(), DayTitle, TodayLabel));
  Notice.TextWrapping = TextWrapping.Wrap; Notice.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(RetryDay, Dock.Right); NoticeBar.Margin = new Thickness(0, 0, 0, 12); Fill(NoticeBar, RetryDay, Notice);
  SetupBox.Content = SetupSteps; SetupBox.Margin = new Thickness(0, 0, 0, 14);
  Card(AttendanceBox, "Présence du jour", Fill(new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 }, Figure("Présents", ShowValue), Figure("Absents", NoShowValue), Figure("Taux d’absence", RateValue)));
  FilterCount.Margin = new Thickness(6, 0, 0, 0); FilterCount.FontWeight = FontWeights.SemiBold; AgendaFilters.Content = Fill(new StackPanel { Orientation = Orientation.Horizontal }, new TextBlock { Text = NativeLanguage.Text("Filtres") }, FilterCount);
  CapacityBadge.Padding = new Thickness(8, 2, 8, 2); CapacityBadge.CornerRadius = new CornerRadius(10); CapacityBadge.SetResourceReference(Border.BackgroundProperty, "PatientAccentSurface");
  CapacityBadge.Child = Fill(new StackPanel { Orientation = Orientation.Horizontal }, new TextBlock { Text = NativeLanguage.Text("Disponible · ") }, CapacityValue);
  var agendaCommands = Fill(new WrapPanel(), AgendaRefresh, ContactGroup, AgendaFilters); DockPanel.SetDock(agendaCommands, Dock.Right);
  var agendaTitle = Fill(new WrapPanel { VerticalAlignment = VerticalAlignment.Center }, new TextBlock { Text = NativeLanguage.Text("Agenda"), FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 12, 0) }, new TextBlock { Text = NativeLanguage.Text("Rendez-vous : "), Margin = new Thickness(0, 0, 4, 0) }, AppointmentCount, new Border { Width = 12 }, CapacityBadge);
  var periods = Fill(new WrapPanel { Margin = new Thickness(0, 8, 0, 6) }, Range, today, PreviousPeriod, AgendaDate, NextPeriod, BackToGrid); AgendaDate.Margin = new Thickness(0, 0, 6, 6); AgendaDate.MinHeight = 36;
  CalendarViewport.Content = CalendarGrid; CalendarViewport.MaxHeight = 640; CalendarViewport.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto; CalendarViewport.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
  AgendaEmpty.Margin = new Thickness(0, 12, 0, 8); Fill(AgendaEmptyPanel, AgendaEmpty, EmptyAgendaAction);
  Card(AgendaBox, null, Fill(new DockPanel(), agendaCommands, agendaTitle), periods, AgendaList, CalendarViewport, AgendaEmptyPanel);
  Card(CallbackBox, "Demandes de rappel", Callbacks);
  Card(BookingBox, "Demandes de rendez-vous en ligne", Bookings);
  QueueSummary.Margin = new Thickness(0, 0, 0, 8); Card(QueueBox, "Salle d’attente", QueueSummary, Fill(new WrapPanel(), OpenQueue, WalkIn));
  StatsTitle.FontWeight = FontWeights.SemiBold; StatsTotals.Orientation = Orientation.Horizontal; StatsNote.TextWrapping = TextWrapping.Wrap; StatsNote.Margin = new Thickness(0, 6, 0, 6);
  Plot.Height = 260; Plot.Focusable = true; AutomationProperties.SetName(Plot, NativeLanguage.Text("Graphique des statistiques"));
  ChartViewport.Content = Plot; ChartViewport.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto; ChartViewport.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
  var statsHead = new DockPanel { Margin = new Thickness(0, 8, 0, 0) }; DockPanel.SetDock(StatsTotals, Dock.Right); Fill(statsHead, StatsTotals, Fill(new StackPanel(), StatsTitle, StatsSubtitle));
  Card(StatsBox, "Statistiques", StatsRange, Fill(new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }, StatsPeriod, StatsMetric, StatsStaff, ExportStats), statsHead, StatsNote, StatsRetry, ChartViewport, ChartLegend);
  DayScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
  DayScroll.Content = Fill(new StackPanel { Margin = new Thickness(24, 18, 24, 24) }, header, NoticeBar, Tiles, SetupBox, AttendanceBox, AgendaBox, CallbackBox, BookingBox, QueueBox, StatsBox);
  PaneBackdrop.Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0));
  PaneTitle.FontSize = 18; PaneTitle.FontWeight = FontWeights.SemiBold; PaneTitle.TextWrapping = TextWrapping.Wrap; PaneTitle.VerticalAlignment = VerticalAlignment.Center;
  var paneHeader = new DockPanel { Margin = new Thickness(20, 16, 14, 8) }; DockPanel.SetDock(ClosePane, Dock.Right); DockPanel.SetDock(paneHeader, Dock.Top); Fill(paneHeader, ClosePane, PaneTitle);
  PaneReviewNote.TextWrapping = TextWrapping.Wrap; PaneFooterBox.BorderThickness = new Thickness(0, 1, 0, 0); PaneFooterBox.SetResourceReference(Border.BorderBrushProperty, "PatientBorder");
  PaneFooterBox.Child = Fill(new StackPanel { Margin = new Thickness(20, 8, 20, 12) }, PaneReviewNote, PaneFooter); DockPanel.SetDock(PaneFooterBox, Dock.Bottom);
  // The filters stand beside FilterFields, which the drawer's reset empties, and show and hide with it.
  var filters = Fill(new StackPanel(), new Label { Content = NativeLanguage.Text("Praticien"), Target = PractitionerFilter }, PractitionerFilter, new Label { Content = NativeLanguage.Text("Statut"), Target = StatusFilter }, StatusFilter);
  filters.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = FilterFields });
  PaneScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; PaneScroll.Content = Fill(new StackPanel { Margin = new Thickness(20, 0, 20, 16) }, FilterFields, filters, PaneBody);
  Drawer.Child = Fill(new DockPanel(), paneHeader, PaneFooterBox, PaneScroll);
  ConfirmQuestion.FontSize = 18; ConfirmQuestion.FontWeight = FontWeights.SemiBold; ConfirmQuestion.TextWrapping = ConfirmDetail.TextWrapping = TextWrapping.Wrap; ConfirmQuestion.Focusable = true; ConfirmDetail.Margin = new Thickness(0, 8, 0, 16);
  ConfirmArea.Width = 448; ConfirmArea.Visibility = Visibility.Collapsed; ConfirmArea.Children.Add(Fill(new StackPanel { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center }, ConfirmQuestion, ConfirmDetail, Fill(ConfirmActions, ConfirmAction, ConfirmBack)));
  PaneError.TextWrapping = TextWrapping.Wrap; PaneError.MaxWidth = 448; PaneError.Margin = new Thickness(20, 6, 20, 10); PaneError.SetResourceReference(TextBlock.ForegroundProperty, "PatientDanger"); DockPanel.SetDock(PaneError, Dock.Bottom);
  var side = Fill(new DockPanel { HorizontalAlignment = HorizontalAlignment.Right }, PaneError, Drawer, ConfirmArea); side.SetResourceReference(Panel.BackgroundProperty, "PatientSurface");
  Overlay.Visibility = Visibility.Collapsed; Fill(Overlay, PaneBackdrop, side);
  Content = Fill(new Grid(), DayScroll, Overlay);
}
/// <summary>
/// The empty Binding binds each button's content to the item itself. Every item becomes one button
/// sharing the same click handler and style.
/// </summary>
static DataTemplate ButtonTemplate(RoutedEventHandler click, string style) {
  var button = new FrameworkElementFactory(typeof(Button));
  button.AddHandler(Button.ClickEvent, click);
  // Each item is the button's content, drawn by the template of its style.
  button.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding());
  button.SetResourceReference(StyleProperty, style);
  return new DataTemplate { VisualTree = button };
}
/// <summary>
/// Children are added in argument order and the same panel is returned, so calls can nest. In a
/// DockPanel the last child fills the remaining space, which is why docked items come first.
/// </summary>
static Panel Fill(Panel panel, params UIElement[] items) { foreach (var item in items) panel.Children.Add(item); return panel; }
/// <summary>
/// The given TextBlock is enlarged and stacked under its translated label.
/// </summary>
static StackPanel Figure(string label, TextBlock value) {
  value.FontSize = 24; value.FontWeight = FontWeights.SemiBold;
  return (StackPanel)Fill(new StackPanel(), new TextBlock { Text = NativeLanguage.Text(label) }, value);
}
/// <summary>
/// A null title leaves out the heading; the agenda card uses this because it supplies its own title
/// row.
/// </summary>
static void Card(Border box, string title, params UIElement[] items) {
  var panel = new StackPanel();
  if (title != null) panel.Children.Add(new TextBlock { Text = NativeLanguage.Text(title), FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
  box.Child = Fill(panel, items); box.Margin = new Thickness(0, 0, 0, 14); box.SetResourceReference(StyleProperty, "DashCard");
}

/// <summary>
/// DetachTheme removes the same handler, so the two must stay paired.
/// </summary>
void AttachTheme(object sender, RoutedEventArgs e) { NativeTheme.Changed += RefreshPalette; }
void DetachTheme(object sender, RoutedEventArgs e) { NativeTheme.Changed -= RefreshPalette; }
/// <summary>
/// Reload(false) keeps the practice, schedule and acts already loaded.
/// </summary>
void AutoRefresh(object sender, EventArgs e) {
  // Skip a refresh while a load or save is in progress, so overlapping requests are avoided.
  if (loading || saving) return;
  // Reload only when no overlay is open, or when visit details are shown, so forms being edited
  // are not replaced.
  if (Overlay.Visibility != Visibility.Visible || VisitDetailsVisible) Reload(false);
}

/// <summary>
/// One fetch result. Reload stores Json under Name when Error is null, and otherwise reports Error.
/// </summary>
class Part {
  public string Name;
  public string Error;
  public object Json;
}

/// <summary>
/// Only Phone raises change notifications, because it is filled in after the tile is shown. The
/// other properties are set without notifying.
/// </summary>
public sealed class Tile : INotifyPropertyChanged {
  string phone;
  public string Key { get; set; }
  public string Label { get; set; }
  public string Value { get; set; }
  public string Detail { get; set; }
  public string Practitioner { get; set; }
  public bool IsRemote { get; set; }
  public event PropertyChangedEventHandler PropertyChanged;
  public string Phone {
    get { return phone; }
    set {
      phone = value;
      var handler = PropertyChanged;
      if (handler == null) return;
      handler(this, new PropertyChangedEventArgs("Phone"));
      // Accessible is computed from Phone, so its change is raised too.
      handler(this, new PropertyChangedEventArgs("Accessible"));
    }
  }
  public string Accessible {
    get { return DashboardView.Combine(new[] { Label, Value, Detail, IsRemote ? AgendaVisit.RemoteLabel : "", Phone, Practitioner }); }
  }
}

/// <summary>
/// Selected is null when nothing is chosen or the chosen item is not a PatientSummary.
/// </summary>
sealed class PatientPicker {
  public TextBox Query;
  public ComboBox Matches;
  public PatientSummary Selected { get { return Matches.SelectedItem as PatientSummary; } }
}
}
}
