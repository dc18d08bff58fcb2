/*
 * Draws the dashboard's calendar and statistics areas: a month grid or a one-day or seven-day hour
 * grid of the filtered visits, a free-time capacity badge, and a chart with totals and legend.
 * DrawCalendar rebuilds CalendarGrid and hands off to DrawMonth or DrawTimeGrid, which packs
 * overlapping visits into lanes and passes each overlapping cluster to DrawVisitGroup. Day links
 * switch the agenda to one date while the adjusting flag is set, and keep the previous view in
 * returnView for ReturnToGrid. DrawStats clears the chart, parses its buckets, adds series that
 * must match the bucket count, fills totals and legend and calls DrawPlot, falling back to an
 * error note and retry button on any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyteRel.Native {
public partial class DashboardView : UserControl {
    /// <summary>
    /// Group contact needs all three permissions at once; losing any one hides the action.
    /// </summary>
    private bool CanContactGroup {
        get { return Can("APPOINTMENT_VIEW") && Can("PATIENT_VIEW") && Can("PRACTICE_MANAGE"); }
    }

    /// <summary>
    /// Recipients are read from the agenda list only when appointments are loaded and no load is
    /// running; otherwise the flow starts with an empty audience. Cancelled visits and visits with
    /// an empty patientId are dropped.
    /// </summary>
    private void ContactGroupClick(object sender, RoutedEventArgs e) {
        if (!CanContactGroup || saving) return;
        // If ItemsSource is not a sequence of AgendaVisit the cast yields null, and the ?? below
        // turns that into an empty list.
        var filtered = loading || !data.ContainsKey("appointments") ? null
            : AgendaList.ItemsSource as IEnumerable<AgendaVisit>;
        var recipients = (filtered ?? Enumerable.Empty<AgendaVisit>())
            .Where(visit => !visit.Cancelled && visit.Data.Text("patientId") != "").ToArray();
        OpenDrawer(NativeLanguage.Text("Contacter plusieurs"), true);
        new GroupMessageFlow(this, recipients).Audience();
    }

    private Brush CalendarHeader { get { return (Brush)FindResource("PatientSubtle"); } }

    private TextBlock CalendarText(string text, double size = 12) {
        return new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("PatientMuted"), TextTrimming = TextTrimming.CharacterEllipsis };
    }

    /// <summary>
    /// Each cell draws only its right and bottom edges, so neighbouring cells share one line
    /// instead of doubling it.
    /// </summary>
    private void CalendarCell(UIElement content, int row, int column, Brush fill) {
        var cell = new Border { Child = content, Background = fill,
            BorderBrush = (Brush)FindResource("PatientBorder"), BorderThickness = new Thickness(0, 0, 1, 1) };
        Grid.SetRow(cell, row); Grid.SetColumn(cell, column);
        CalendarGrid.Children.Add(cell);
    }

    /// <summary>
    /// Makes a button that opens the agenda on a single date; used both for month cells and for day
    /// headers in the hour grid.
    /// </summary>
    private Button DayLink(DateTime date, object content) {
        var item = new Button { Content = content, Style = (Style)FindResource("DashQuiet"),
            MinHeight = 36, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch, Padding = new Thickness(6, 3, 6, 3) };
        AutomationProperties.SetName(item, NativeLanguage.Text("Afficher ") + date.ToString("D", NativeLanguage.Culture));
        item.Click += (_, __) => {
            // returnView is saved before Range is set to 0 so ReturnToGrid can restore the earlier
            // view. While adjusting is true, handlers that test it return early, and RenderAgenda
            // then runs once with both values in place.
            returnView = Range.SelectedIndex; adjusting = true; AgendaDate.SelectedDate = date; Range.SelectedIndex = 0;
            adjusting = false; RenderAgenda(); BackToGrid.Focus();
        };
        return item;
    }

    private void ReturnToGrid(object sender, RoutedEventArgs e) {
        // Falls back to index 0 when nothing was saved, and clears the saved value so a second
        // press does not reuse it.
        Range.SelectedIndex = returnView ?? 0; returnView = null; Range.Focus();
    }

    private void DrawCalendar(DateTime start, DateTime end, IList<AgendaVisit> filtered) {
        CalendarGrid.Children.Clear(); CalendarGrid.RowDefinitions.Clear();
        CalendarGrid.ColumnDefinitions.Clear(); CalendarGrid.MinWidth = 0;
        var kind = Choice(Range);
        // The grid stays hidden and empty in list mode or before appointments are loaded.
        CalendarViewport.Visibility = Show(kind != "list" && data.ContainsKey("appointments"));
    if (CalendarViewport.Visibility != Visibility.Visible) {
        return;
    }
        // The lookup is keyed by local start date, so a date with no visits gives an empty
        // sequence rather than an error. Week mode draws 7 columns, any other non-month choice
        // draws 1.
        if (kind == "month") DrawMonth(start, end, filtered.ToLookup(visit => visit.LocalStart.Date));
        else DrawTimeGrid(start, kind == "week" ? 7 : 1, filtered);
    }

    private void DrawMonth(DateTime start, DateTime end, ILookup<DateTime, AgendaVisit> dates) {
        // Offset back to Monday: DayOfWeek counts Sunday as 0, so Sunday gives (0+6)%7 = 6 and
        // Monday gives 0; a Wednesday start gives 2.
        var fromMonday = ((int)start.DayOfWeek + 6) % 7;
        var first = start.AddDays(-fromMonday);
        // Whole weeks from that Monday to end, rounded up; a span of 33 days gives ceil(4.71) = 5
        // rows.
        var rows = (int)Math.Ceiling((end - first).TotalDays / 7);
        CalendarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var c = 0; c < 7; c++) {
            CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition());
            // Header names come from the first row, which always starts on Monday.
            var weekday = CalendarText(first.AddDays(c).ToString("ddd", NativeLanguage.Culture));
            weekday.TextAlignment = TextAlignment.Center; weekday.Margin = new Thickness(2, 7, 2, 7);
            CalendarCell(weekday, 0, c, CalendarHeader);
        }
        for (var r = 0; r < rows; r++) {
            CalendarGrid.RowDefinitions.Add(new RowDefinition { MinHeight = 58, Height = GridLength.Auto });
            for (var c = 0; c < 7; c++) {
                var date = first.AddDays(r * 7 + c);
                // Days outside the start month are drawn as blank cells with the header brush and
                // have no link.
                if (date.Month != start.Month) { CalendarCell(null, r + 1, c, CalendarHeader); continue; }
                var day = CalendarText(date.Day.ToString(), 14); day.FontWeight = FontWeights.SemiBold;
                var panel = new StackPanel(); panel.Children.Add(day);
                var count = dates[date].Count();
                if (count > 0) panel.Children.Add(CalendarText(count + " RDV"));
                var link = DayLink(date, panel);
                // Screen readers get the count even when it is zero, though the visible label is
                // shown only for a positive count.
                AutomationProperties.SetItemStatus(link, count + NativeLanguage.Text(" rendez-vous"));
                CalendarCell(link, r + 1, c, date == Today ? CalendarToday : (Brush)FindResource("PatientSurface"));
            }
        }
    }

    private void DrawTimeGrid(DateTime start, int days, IList<AgendaVisit> filtered) {
        // The earliest visit hour, but never later than 8; a visit at 07:30 moves the first row to
        // 7.
        var firstHour = Math.Min(8, filtered.Select(visit => visit.LocalStart.Hour).Concat(new[] { 8 }).Min());
        // The latest visit end rounded up to the hour, at least 18 and at most 24; 17:30 plus 45
        // minutes gives ceil(1095/60) = 19.
        var lastHour = Math.Min(24, filtered.Select(visit => (int)Math.Ceiling((visit.LocalStart.TimeOfDay.TotalMinutes
            + visit.DurationMinutes) / 60)).Concat(new[] { 18 }).Max());
        CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        CalendarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // One body row spans every hour; labels, lines and visits are placed inside it by top
        // margin, not by separate rows.
        CalendarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength((lastHour - firstHour) * HourHeight) });
        var labels = new Grid();
        for (var h = firstHour; h < lastHour; h++) {
            var hour = CalendarText(h.ToString("00") + ":00", 11); hour.HorizontalAlignment = HorizontalAlignment.Center;
            hour.VerticalAlignment = VerticalAlignment.Top; hour.Margin = new Thickness(0, (h - firstHour) * HourHeight + 2, 0, 0);
            labels.Children.Add(hour);
        }
        CalendarCell(labels, 1, 0, (Brush)FindResource("PatientSurface"));
        for (var d = 0; d < days; d++) {
            var date = start.AddDays(d); var column = new ColumnDefinition { MinWidth = 62 };
            CalendarGrid.ColumnDefinitions.Add(column);
            var head = CalendarText(date.ToString(days == 1 ? "dddd d MMMM" : "ddd d", NativeLanguage.Culture));
            head.TextAlignment = TextAlignment.Center; head.FontWeight = FontWeights.SemiBold;
            var header = date == Today ? CalendarToday : (Brush)FindResource("PatientSurface");
            CalendarCell(DayLink(date, head), 0, d + 1, header);
            var day = new Grid { ClipToBounds = true };
            // Quarter-hour lines; every fourth one uses the border brush as an hour line. Counting
            // from 1 up to hours×4−1 leaves no line on the top or bottom edge, e.g. 39 lines for a
            // 10-hour span.
            for (var line = 1; line < (lastHour - firstHour) * 4; line++) {
                day.Children.Add(new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, line * HourHeight / 4, 0, 0), IsHitTestVisible = false,
                    Background = line % 4 == 0 ? (Brush)FindResource("PatientBorder") : CalendarHeader });
            }
            // Lane packing state for the current cluster: overlaps holds its visits, lanes the
            // lane index of each (same positions), and ends the end minute of the last visit
            // placed in each lane.
            var overlaps = new List<AgendaVisit>(); var ends = new List<double>(); var lanes = new List<int>();
            // Visits are taken in the order of filtered, so lane assignment follows that order.
            foreach (var visit in filtered.Where(v => v.LocalStart.Date == date)) {
                var from = visit.LocalStart.TimeOfDay.TotalMinutes;
                // When every lane has finished by this start, the cluster is closed and drawn, and
                // the lists reset so the next cluster gets its own lane count.
                if (overlaps.Count > 0 && ends.All(end => end <= from)) {
                    DrawVisitGroup(day, overlaps, lanes, ends.Count, firstHour, days == 1); overlaps.Clear(); lanes.Clear(); ends.Clear();
                }
                // Reuses the first free lane, else opens a new one. Trace: A 9:00–9:30 takes lane
                // 0, B at 9:15 opens lane 1, C at 9:30 reuses lane 0 while B keeps the cluster
                // open.
                var lane = ends.FindIndex(end => end <= from);
                if (lane < 0) { lane = ends.Count; ends.Add(0); }
                // The day column widens to give each lane 145 px in day view or 112 px in week
                // view; three lanes in week view need 336 px.
                column.MinWidth = Math.Max(column.MinWidth, ends.Count * (days == 1 ? 145 : 112));
                // Durations under 15 minutes are treated as 15 so short visits still reserve a
                // lane and stay visible.
                ends[lane] = from + Math.Max(15, visit.DurationMinutes); lanes.Add(lane); overlaps.Add(visit);
            }
            // Flushes the last cluster; an empty one is ignored by DrawVisitGroup.
            DrawVisitGroup(day, overlaps, lanes, ends.Count, firstHour, days == 1);
            CalendarCell(day, 1, d + 1, header);
        }
        // 48 for the hour-label column plus each day column's minimum width.
        CalendarGrid.MinWidth = 48 + CalendarGrid.ColumnDefinitions.Skip(1).Sum(c => c.MinWidth);
    }

    /// <summary>
    /// Each cluster becomes its own grid laid over the day, with one equal column per lane, so
    /// overlapping visits split the width evenly while later clusters can use full width.
    /// </summary>
    private void DrawVisitGroup(Grid day, IList<AgendaVisit> group, IList<int> lanes, int laneCount,
        int firstHour, bool detailed) {
        if (group.Count == 0) return;
        var row = new Grid();
        for (var i = 0; i < laneCount; i++) row.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < group.Count; i++) {
            var visit = group[i]; var start = visit.LocalStart.TimeOfDay.TotalMinutes;
            // Duration (at least 15 minutes, cut off at midnight) in pixels, minus a 2 px gap,
            // never below 1; a 30-minute visit is half an HourHeight minus 2.
            var height = Math.Max(1, Math.Min(1440 - start, Math.Max(15, visit.DurationMinutes)) * HourHeight / 60 - 2);
            // Tag selects the card look: in day view "short" under 70 px, otherwise "day"; in week
            // view always "week". The top margin is the start minute offset from firstHour.
            var item = new Button { DataContext = visit, Content = visit,
                Style = (Style)FindResource("AgendaVisitButton"),
                Tag = detailed ? (height < 70 ? "short" : "day") : "week",
                Height = height, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(1, (start - firstHour * 60) * HourHeight / 60, 1, 0) };
            item.Click += VisitCardClick; Grid.SetColumn(item, lanes[i]); row.Children.Add(item);
        }
        day.Children.Add(row);
    }

    private void RenderCapacity(DateTime start, DateTime end, bool appointmentsAvailable) {
        // The badge appears only with PRACTICE_VIEW and a range ending after today; the dash is
        // set before any early return, so every failed check below leaves it showing.
        CapacityBadge.Visibility = Show(Can("PRACTICE_VIEW") && end > Today);
        CapacityValue.Text = "—";
        if (CapacityBadge.Visibility != Visibility.Visible || !appointmentsAvailable) return;
        var practiceSchedule = ObjectAt(Schedule);
        var blocks = ObjectAt(CapacityBlocks);
        if (practiceSchedule == null || blocks == null) return;
        var activeStaff = staff.Where(member => member.Status == "active").ToArray();
        // Scope is the active staff whose role matches the practitioner words; if none match, it
        // falls back to staff ids on the visits, limited to active staff when team data is loaded.
        // Empty ids and duplicates are removed.
        var dentists = activeStaff.Where(member => Regex.IsMatch(member.Text("role"),
                "dentist|hygienist|doctor|practitioner|medecin|médecin", RegexOptions.IgnoreCase)).Select(member => member.Id).ToArray();
        IEnumerable<string> scoped = visits.Select(visit => visit.Data.Text("staffMemberId"));
        if (data.ContainsKey(Team)) scoped = scoped.Where(id => activeStaff.Any(member => member.Id == id));
        var agendaScope = (dentists.Length > 0 ? dentists : scoped).Where(id => id != "").Distinct().ToArray();
        if (agendaScope.Length == 0) return;
        // Days before today are left out by moving the start up to Today.
        var free = AgendaCapacity.FreeMinutes(start < Today ? Today : start, end, zone, agendaScope,
            practiceSchedule, blocks, visits);
        // Shows hours, and minutes padded to two digits only when there is a remainder.
        CapacityValue.Text = free / 60 + NativeLanguage.Text(" h") + (free % 60 == 0 ? "" : " " + (free % 60).ToString("00", DayLabels.French));
    }

    private bool moneyChart { get { return Choice(StatsMetric) == "revenue"; } }
    /// <summary>
    /// Comparison mode (expected against realized) covers revenue and appointments; other metrics
    /// are drawn per practitioner.
    /// </summary>
    private bool comparison { get { return moneyChart || Choice(StatsMetric) == "appointments"; } }

    private void ResetChart() {
        // A cursor of -1 and empty buckets mark that no chart is drawn.
        series.Clear(); buckets = new DateTime[0]; chartCursor = -1;
        Plot.Children.Clear(); ChartLegend.Children.Clear(); StatsTotals.Children.Clear();
        ExportStats.IsEnabled = false;
        ChartViewport.Visibility = StatsRetry.Visibility = StatsStaff.Visibility = Visibility.Collapsed;
        StatsRange.Text = StatsTitle.Text = StatsSubtitle.Text = StatsNote.Text = "";
    }

    private void PeriodChanged(object sender, SelectionChangedEventArgs e) { if (!adjusting && Can("DASHBOARD_VIEW")) LoadStats(); }
    private void RetryStatsClick(object sender, RoutedEventArgs e) { if (Can("DASHBOARD_VIEW")) LoadStats(); }

    private void StatsStaffChanged(object sender, SelectionChangedEventArgs e) {
        StatsFilter(sender, e);
    }

    private void StatsFilter(object sender, SelectionChangedEventArgs e) {
        // Ignored while values are being set by code or before any chart data has loaded.
        if (adjusting || changingStats || chart == null) return;
        DrawStats();
    }

    private static Brush ChartBrush(string hex) {
        // In the dark theme two chart colours are swapped for lighter ones; the brush is frozen
        // before use.
        if (NativeTheme.IsDark && hex == "#003C57") hex = "#80BAD4";
        if (NativeTheme.IsDark && hex == "#23816F") hex = "#74DCC7";
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        brush.Freeze();
        return brush;
    }

    private void AddSeries(DayRow source, string key, string label, string color) {
        var values = source.Get(key) as object[];
        // A missing array or one whose length differs from the buckets throws, which DrawStats
        // catches and reports.
        if (values == null || values.Length != buckets.Length) {
            throw new InvalidOperationException(NativeLanguage.Text("La série statistique est incomplète."));
        }
        series.Add(new StatSeries {
            Name = label, Color = ChartBrush(color), Values = values.Select(v =>
                Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()
        });
    }

    private string BucketLabel(DateTime date, bool full = false) {
        switch (Choice(StatsPeriod)) {
            case "daily": return date.ToString(full ? "d MMMM yyyy" : "%d", NativeLanguage.Culture);
            case "monthly": return date.ToString(full ? "MMMM yyyy" : "MMM yy", NativeLanguage.Culture);
            // Quarter from month: May gives (4/3)+1 = 2, so "T2" plus the year. Quarterly and
            // yearly labels ignore full.
            case "quarterly": return "T" + ((date.Month - 1) / 3 + 1) + " " + date.Year;
            default: return date.Year.ToString();
        }
    }

    private string FormatStat(decimal value) {
        return moneyChart ? DayLabels.Money(value, chart.Text("currency"))
            : value.ToString("#,0.##", NativeLanguage.Culture);
    }

    private void DrawStats() {
        ResetChart();
        try {
            // Buckets must be yyyy-MM-dd strings; a bad entry throws into the catch below.
            buckets = ((object[])chart.Get("buckets")).Select(x => DateTime.ParseExact(
                (string)x, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // No buckets leaves the chart hidden with only a note, and export stays disabled.
            if (buckets.Length == 0) { StatsNote.Text = NativeLanguage.Text("Aucune statistique disponible pour cette période."); return; }
            var metric = Choice(StatsMetric);
            var members = DayRow.List(chart.Get("staff"));
            // Revenue ignores the staff choice; member is null when nothing is chosen or the id is
            // not in the list.
            string selected = moneyChart ? "" : Choice(StatsStaff);
            var member = members.FirstOrDefault(m => m.Id == selected);
            StatsStaff.Visibility = Show(!moneyChart && members.Count > 0);
            if (comparison) {
                // Revenue compares revenueExpected with revenue; appointments compare
                // appointmentsExpected with appointmentsRealized for the whole practice, or a
                // member's appointments with treatments.
                AddSeries(member ?? chart, moneyChart ? "revenueExpected" : member == null ? "appointmentsExpected" : "appointments",
                    "Prévisionnel", "#94A3B8");
                AddSeries(member ?? chart, moneyChart ? "revenue" : member == null ? "appointmentsRealized" : "treatments",
                    "Réalisé", "#23816F");
            } else {
                // One series for a chosen member, one for the whole practice when there is no
                // staff list, or one per member with six colours in a cycle, so the seventh reuses
                // the first.
                var metricColor = metric == "noShows" ? "#D95D62" : metric == "treatments" ? "#7C5CDB" : "#D98A19";
                var colors = new[] { metricColor, "#003C57", "#539D90", "#9376C8", "#B48A39", "#588EA0" };
                if (member != null) AddSeries(member, metric, member.Text("name"), metricColor);
                else if (members.Count == 0) AddSeries(chart, metric, "Cabinet", metricColor);
                else for (var i = 0; i < members.Count; i++) AddSeries(members[i], metric, members[i].Text("name"), colors[i % colors.Length]);
            }
            StatsRange.Text = BucketLabel(buckets.First(), true) + " – " + BucketLabel(buckets.Last(), true);
            StatsTitle.Text = Convert.ToString(((ComboBoxItem)StatsMetric.SelectedItem).Content);
            StatsSubtitle.Text = comparison ? NativeLanguage.Text("Prévisionnel · Réalisé") : NativeLanguage.Text("Par praticien");
            // Comparison mode shows one total per series, the first in the muted brush; otherwise
            // a single grand total over all series.
            if (comparison) foreach (var item in series) AddTotal(item.Name, FormatStat(item.Values.Sum()), item == series[0] ? (Brush)FindResource("PatientMuted") : item.Color);
            else AddTotal(NativeLanguage.Text("Total"), FormatStat(series.Sum(item => item.Values.Sum())), (Brush)FindResource("PatientText"));
            StatsNote.Text = series.All(item => item.Values.All(v => v == 0)) ? NativeLanguage.Text("Aucune activité pour cet indicateur sur cette période.") : "";
            foreach (var item in series) {
                var label = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 2) };
                label.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = item.Color, Margin = new Thickness(0, 0, 5, 0) });
                label.Children.Add(CalendarText(item.Name)); ChartLegend.Children.Add(label);
            }
            // The daily period gets a wider minimum so many buckets stay readable.
            Plot.MinWidth = Choice(StatsPeriod) == "daily" ? 740 : 360;
            ChartViewport.Visibility = Visibility.Visible;
            ExportStats.IsEnabled = true;
            DrawPlot();
        } catch (Exception error) {
            // Resetting drops any series or labels added before the failure, then shows the error
            // and the retry button.
            ResetChart(); StatsNote.Text = Message(error); StatsRetry.Visibility = Visibility.Visible;
        }
    }

    private void AddTotal(string label, string value, Brush color) {
        var panel = new StackPanel { Margin = new Thickness(14, 0, 0, 0) }; panel.Children.Add(CalendarText(label));
        var text = CalendarText(value, 16); text.FontWeight = FontWeights.SemiBold; text.Foreground = color;
        panel.Children.Add(text); StatsTotals.Children.Add(panel);
    }

    private static void Place(Canvas canvas, UIElement item, double x, double y) { Canvas.SetLeft(item, x); Canvas.SetTop(item, y); canvas.Children.Add(item); }

    /// <summary>
    /// The plot is redrawn on every size change.
    /// </summary>
    private void PlotResized(object sender, SizeChangedEventArgs e) { DrawPlot(); }
}
}
