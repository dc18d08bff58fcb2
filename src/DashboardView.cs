/*
 * Builds the dashboard's summary tiles for today, the agenda (list or calendar over a day, week or
 * month with practitioner and status filters), the waiting-room summary, pending website booking
 * requests, and a side drawer used for details, filters and forms. The render methods read the
 * loaded `data` dictionary and the `visits`, `queue` and `staff` collections, show a dash when a
 * source was not loaded, and hide parts the user lacks permission for through `Can`.
 * `RenderAgenda` does nothing while `adjusting` is set, so filter resets can change several boxes
 * and render once. The drawer is opened with `OpenDrawer`, which returns a cancellation token for
 * the new content, and is closed with `CloseDrawer` or `DismissDrawer`, which restores keyboard
 * focus. `ActionButton`, `Line`, `Note` and `Field` add controls to the drawer or the booking
 * panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

// Native Dashboard and Agenda workspace.
namespace CyteRel.Native
{
    public partial class DashboardView
    {
        // Colour-coded agenda activities are matched with their text labels.
        Dictionary<string, string> CalendarActColors()
        {
            // The activity list may be a bare array or a page object holding it under "items",
            // with "data" as the fallback key. If the lookups fail, `raw` ends up null and the
            // result is an empty dictionary.
            data.TryGetValue(Acts, out var raw);
            if (raw is IDictionary<string, object> page &&
                !page.TryGetValue("items", out raw))
                page.TryGetValue("data", out raw);
            // Only activities whose label is a string are kept. When several share a label
            // (compared ordinally), the first one's colour wins, and a colour that is not a string
            // maps to null.
            return (raw as object[] ?? new object[0]).OfType<IDictionary<string, object>>()
                .Select(fields => new DayRow(fields))
                .Where(act => act.Get("label") is string)
                .GroupBy(act => act.Text("label"), StringComparer.Ordinal)
                .ToDictionary(group => group.Key,
                    group => group.First().Get("color") as string, StringComparer.Ordinal);
        }

        static string Combine(params string[] fields)
        {
            // Blank parts are dropped before joining, so Combine("09:30", "", "Bilan") gives
            // "09:30 · Bilan" with no doubled separator.
            return string.Join(" · ", fields.Where(x => !String.IsNullOrWhiteSpace(x)));
        }

        static KeyValuePair<string, string> Pair(string value, string label)
        {
            return new KeyValuePair<string, string>(value, label);
        }

        // Shared with the patient directory: a field as text, blank text, and a patient's name.
        internal static string Field(IDictionary<string, object> item, string key) => new DayRow(item).Text(key);
        internal static bool HasText(string value) => !String.IsNullOrWhiteSpace(value);
        /// <summary>
        /// Surrounding spaces are trimmed from the name, and a blank name falls back to the
        /// localized "unnamed patient" text.
        /// </summary>
        internal static string FriendlyName(PatientSummary patient) =>
            HasText(patient.DisplayName) ? patient.DisplayName.Trim() : NativeLanguage.Text("Patient sans nom");

        static string Choice(Selector box)
        {
            var item = box.SelectedItem as FrameworkElement;
            // Returns the selected item's Tag as a string, or "" when nothing is selected. The
            // agenda filters treat "" as "any".
            return item == null ? "" : Convert.ToString(item.Tag);
        }

        static void FillFilter(ComboBox box, string any,
            IEnumerable<KeyValuePair<string, string>> source)
        {
            // Rebuilds the options but keeps the previous choice. The first item always has Tag ""
            // and stands for "any". Options with blank keys are dropped, duplicate keys keep their
            // first label, and the rest are sorted by label. If the previous key no longer exists,
            // selection falls back to the "any" item.
            var previous = Choice(box);
            box.Items.Clear();
            box.Items.Add(new ComboBoxItem { Tag = "", Content = any });
            foreach (var option in source.Where(p => !String.IsNullOrWhiteSpace(p.Key))
                .GroupBy(p => p.Key).Select(g => g.First()).OrderBy(p => p.Value))
                box.Items.Add(new ComboBoxItem { Tag = option.Key, Content = option.Value });
            box.SelectedItem = box.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(x => Equals(x.Tag, previous)) ?? box.Items[0];
        }

        void RenderToday()
        {
            var todayVisits = visits.Where(v => v.LocalStart.Date == Today).ToList();
            var shows = todayVisits.Count(v => DayLabels.Present(v.AttendanceStatus));
            var absences = todayVisits.Count(v => DayLabels.Absent(v.AttendanceStatus));
            // Attendance counts are meaningful only once appointments are loaded, and also the
            // queue when the user may view it. Otherwise every attendance figure shows a dash.
            var attendanceTracked = data.ContainsKey("appointments") &&
                (!Can("QUEUE_VIEW") || data.ContainsKey("queue"));
            ShowValue.Text = attendanceTracked ? shows.ToString() : "—";
            NoShowValue.Text = attendanceTracked ? absences.ToString() : "—";
            // The no-show rate counts only settled visits. For example, 3 present and 1 absent
            // gives 1 / 4 = 0.25, formatted as 25 percent with no decimals in the current culture.
            // With no settled visits, the rate shows a dash.
            RateValue.Text = attendanceTracked && shows + absences > 0
                ? ((decimal)absences / (shows + absences)).ToString("P0",
                    NativeLanguage.Culture) : "—";
            // The next patient is the first of today's visits, in the order of `visits`, that is
            // not cancelled, absent, completed or in care. The field is kept so `TileClick` can
            // open that same visit.
            next = todayVisits.FirstOrDefault(v => !DayLabels.Cancelled(v.Status) &&
                !DayLabels.Absent(v.Status) && v.Status != "completed" &&
                v.Status != "in_care");

            var items = new List<Tile>();
            if (Can("DASHBOARD_VIEW"))
            {
                if (Can("APPOINTMENT_VIEW"))
                {
                    var agenda = new Tile
                    {
                        Key = "next", Label = NativeLanguage.Text("Prochain patient"),
                        Value = next != null ? next.Patient :
                            attendanceTracked ? NativeLanguage.Text("Aucun à venir") : "—",
                        Detail = next == null ? NativeLanguage.Text("Agenda du jour") :
                            Combine(next.Clock, next.Treatment),
                        Practitioner = next == null ? "" : next.Practitioner,
                        IsRemote = next != null && next.IsRemote
                    };
                    items.Add(agenda);
                    // The phone lookup runs after the tile is added and fills its phone later.
                    if (next != null && Can("PATIENT_VIEW"))
                        FillPatient(agenda, next.Data.Text("patientId"), read.Token);
                }
                // Metrics or its todayRevenue child may be missing, and the payments tile then
                // reads "—" and "Indisponible".
                var metrics = ObjectAt(Metrics);
                var revenue = metrics == null ? null : metrics.Child("todayRevenue");
                // The payments tile depends on the profile's finance flag rather than a permission
                // check.
                if (profile.Finances)
                    items.Add(new Tile
                    {
                        Key = "payments", Label = NativeLanguage.Text("Encaissements"),
                        Value = revenue == null ? "—" : DayLabels.Money(
                            revenue.Number("collected"), revenue.Text("currency")),
                        Detail = revenue == null ? NativeLanguage.Text("Indisponible") :
                            NativeLanguage.Text("Prévu · ") +
                            DayLabels.Money(revenue.Number("estimated"), revenue.Text("currency"))
                    });
                if (Can("STAFF_VIEW"))
                {
                    // The team tile shows present over active staff, e.g. "4 / 6". Its value shows
                    // a dash until team data is loaded, even though the counts are computed
                    // anyway.
                    var active = staff.Count(s => s.Status == "active");
                    var present = staff.Count(s => TeamPresenceDialog.Presence(s) == "present");
                    items.Add(new Tile
                    {
                        Key = "team", Label = NativeLanguage.Text("Équipe"),
                        Value = data.ContainsKey(Team)
                            ? present + " / " + active : "—",
                        Detail = NativeLanguage.Text("Présents au cabinet")
                    });
                }
                if (Can("STOCK_VIEW"))
                {
                    var stock = ObjectAt(Stock);
                    var criticalNumber = "—";
                    var criticalDetail = NativeLanguage.Text("Indisponible");
                    if (stock != null)
                    {
                        // The two arrays are parallel and ordered by severity, and the first key
                        // with a positive count decides the tile. For example, outOfStock 0 and
                        // expired 2 gives "2 · Périmés" in localized form. When no key is
                        // positive, the tile reads "Aucun produit" if productsCount is 0 and "À
                        // jour" otherwise.
                        var severe = new[] { "outOfStock", "expired", "critical", "expiringSoon" };
                        var labels = new[] { "En rupture", "Périmés", "Stock faible",
                            "Péremption proche" };
                        var severity = Array.FindIndex(severe,
                            key => stock.Number(key) > 0);
                        criticalNumber = severity < 0
                            ? (stock.Number("productsCount") == 0
                                ? NativeLanguage.Text("Aucun produit")
                                : NativeLanguage.Text("À jour"))
                            : stock.Number(severe[severity]).ToString() + " · " +
                              NativeLanguage.Text(labels[severity]);
                        criticalDetail = NativeLanguage.Text("Inventaire du cabinet");
                    }
                    items.Add(new Tile
                    {
                        Key = "stock", Label = NativeLanguage.Text("Stock"),
                        Value = criticalNumber, Detail = criticalDetail
                    });
                }
            }
            // This tile sits outside the DASHBOARD_VIEW block, so users with only appointment
            // access still see today's remote-visit count.
            if (Can("APPOINTMENT_VIEW"))
                items.Add(new Tile
                {
                    Key = "teleconsultations",
                    Label = NativeLanguage.Text("Visioconsultations"),
                    Value = data.ContainsKey("appointments")
                        ? todayVisits.Count(v => v.IsRemote)
                            .ToString(NativeLanguage.Culture) : "—",
                    Detail = NativeLanguage.Text("Aujourd’hui"), IsRemote = true
                });
            // A new list replaces the tile source on every render, so the tiles are rebuilt rather
            // than updated in place.
            Tiles.ItemsSource = items;
            // Insight items of kind "confirmation" are not counted as pending actions in the
            // button label.
            var actionCount = RowsAt(Insights, "items").Count(
                i => i.Text("kind") != "confirmation");
            ActionsButton.Content = actionCount > 0
                ? NativeLanguage.Text("À traiter (") + actionCount + ")"
                : NativeLanguage.Text("À traiter");
        }

        void RenderAgenda()
        {
            // The early return keeps batched filter changes, an absent API client or an empty date
            // picker from rendering the agenda.
            if (adjusting || api == null || AgendaDate.SelectedDate == null) return;
            DateTime start = AgendaDate.SelectedDate.Value.Date, end = start.AddDays(1);
            string range = Choice(Range);
            if (range == "week")
            {
                // Moves back to the Monday of the selected week. Sunday (0) gives (0+6)%7 = 6 days
                // back, and Wednesday (3) gives 2 days back.
                start = start.AddDays(-(((int)start.DayOfWeek + 6) % 7));
                end = start.AddDays(7);
            }
            if (range == "month")
            {
                start = new DateTime(start.Year, start.Month, 1);
                end = start.AddMonths(1);
            }
            string doctor = Choice(PractitionerFilter), status = Choice(StatusFilter);
            // The range is half-open, from start inclusive to end exclusive. The practitioner
            // filter compares against the visit's staffMemberId, and "" skips a filter.
            var visible = visits.Where(v => v.LocalStart >= start && v.LocalStart < end
                && (doctor == "" || doctor == v.Data.Text("staffMemberId"))
                && (status == "" || status == v.Status)).ToList();
            var available = data.ContainsKey("appointments");
            var filterCount = (doctor == "" ? 0 : 1) + (status == "" ? 0 : 1);
            AppointmentCount.Text = available ? visible.Count.ToString() : "—";
            RenderCapacity(start, end, available);
            FilterCount.Text = filterCount.ToString();
            FilterCount.Visibility = Show(filterCount > 0);
            AutomationProperties.SetItemStatus(AgendaFilters, filterCount == 0 ? ""
                : filterCount + NativeLanguage.Text(" filtre(s) actif(s)"));
            AgendaList.ItemsSource = visible;
            AgendaList.Visibility = Show(range == "list" && visible.Count > 0);
            DrawCalendar(start, end, visible);
            RefreshVisitDetailsCategory();
            // Because && binds tighter than ||, the panel shows when the agenda is unavailable, or
            // when nothing is visible and either list mode or a filter is active. An empty
            // calendar view with no filters does not show the panel.
            AgendaEmptyPanel.Visibility = Show(!available || visible.Count == 0 && (range == "list" || filterCount > 0));
            AgendaEmpty.Text = !available ? NativeLanguage.Text("Agenda indisponible.")
                : filterCount > 0 ? NativeLanguage.Text("Aucun rendez-vous ne correspond aux filtres.")
                : NativeLanguage.Text("Aucun rendez-vous pour cette journée.");
            EmptyAgendaAction.Content = filterCount > 0
                ? NativeLanguage.Text("Effacer les filtres")
                : NativeLanguage.Text("Nouveau rendez-vous");
            // The empty-state button clears filters when any are active. Otherwise it offers a new
            // appointment only to users with manage permission and only for ranges that start
            // today or later.
            EmptyAgendaAction.Visibility = Show(available && (filterCount > 0 ||
                Can("APPOINTMENT_MANAGE") && start >= Today));
            BackToGrid.Visibility = Show(returnView != null && range == "list");
        }

        void Step(int step)
        {
            var current = AgendaDate.SelectedDate ?? Today;
            var range = Choice(Range);
            // Month ranges move by calendar month, week ranges by 7 days, and every other range by
            // one day.
            AgendaDate.SelectedDate = range == "month" ? current.AddMonths(step) :
                current.AddDays(step * (range == "week" ? 7 : 1));
        }

        void PreviousDate(object s, RoutedEventArgs e) { Step(-1); }
        void NextDate(object s, RoutedEventArgs e) { Step(1); }
        void TodayClick(object s, RoutedEventArgs e) { AgendaDate.SelectedDate = Today; }
        void AgendaDateChanged(object s, SelectionChangedEventArgs e) { RenderAgenda(); }
        void AgendaFilter(object s, SelectionChangedEventArgs e)
        {
            // Picking any range other than the first drops the stored return view, which hides the
            // back-to-grid button.
            if (s == Range && Range.SelectedIndex > 0) returnView = null;
            RenderAgenda();
        }
        void VisitCardClick(object s, RoutedEventArgs e)
        {
            VisitDetailsPane(((Button)s).DataContext as AgendaVisit);
        }

        void OpenAgendaFilters(object s, RoutedEventArgs e)
        {
            OpenDrawer(NativeLanguage.Text("Filtres de l’agenda"));
            FilterFields.Visibility = Visibility.Visible;
            ActionButton(PaneBody, NativeLanguage.Text("Effacer les filtres"),
                ClearAgendaFilters);
            ActionButton(PaneBody, NativeLanguage.Text("Afficher les rendez-vous"),
                CloseDrawer, true);
        }

        void ClearAgendaFilters()
        {
            // While `adjusting` is set, any RenderAgenda call triggered by the two index changes
            // returns early. The agenda then renders once after both filters are reset.
            adjusting = true;
            PractitionerFilter.SelectedIndex = 0;
            StatusFilter.SelectedIndex = 0;
            adjusting = false;
            RenderAgenda();
        }

        void EmptyAgendaClick(object s, RoutedEventArgs e)
        {
            // Follows the same rule as the empty-state button label: clear active filters first,
            // otherwise open a blank appointment form when allowed.
            if (Choice(PractitionerFilter) != "" || Choice(StatusFilter) != "")
            {
                ClearAgendaFilters();
                return;
            }
            if (Can("APPOINTMENT_MANAGE")) VisitForm(null);
        }

        void RefreshClick(object s, RoutedEventArgs e)
        {
            Reload(true);
            // Statistics are reloaded only for users who may view the dashboard.
            if (Can("DASHBOARD_VIEW")) LoadStats();
        }

        void RenderQueue()
        {
            if (!data.ContainsKey("queue"))
            {
                QueueSummary.Text = NativeLanguage.Text("Salle d’attente indisponible.");
                return;
            }
            var waiting = queue.Count(q => q.Status == "waiting");
            var called = queue.Count(q => q.Status == "called");
            var care = queue.Count(q => q.Status == "in_care");
            // All three counts at zero gives the empty message. Only the "called" word changes
            // between singular and plural.
            QueueSummary.Text = waiting + called + care == 0
                ? NativeLanguage.Text("Aucun patient en salle d’attente.")
                : waiting + NativeLanguage.Text(" en attente  ·  ") +
                  called + (called > 1 ? NativeLanguage.Text(" appelés")
                      : NativeLanguage.Text(" appelé")) + "  ·  " +
                  care + NativeLanguage.Text(" en soins");
        }

        void OpenQueueClick(object sender, RoutedEventArgs e)
        {
            if (OpenWaitingRoom != null) OpenWaitingRoom();
        }

        void RenderBookings()
        {
            Bookings.Children.Clear();
            // Pending and confirmed requests are both listed, but only pending ones get approve
            // and refuse buttons. Start times are converted to the view's time zone and use the
            // culture's short date and time format.
            foreach (var row in RowsAt(Requests, "items").Where(r =>
                r.Status == "pending_confirmation" || r.Status == "confirmed"))
            {
                var creneau = TimeZoneInfo.ConvertTime(row.Instant("startAt"), zone)
                    .ToString("g", NativeLanguage.Culture);
                var entry = Line(Bookings, row.Text("name"), Combine(creneau,
                    row.Practitioner, DayLabels.Status(row.Status)));
                if (row.Status != "pending_confirmation") continue;
                // The request id is URL-escaped into the path. Each lambda captures that
                // iteration's row and path, so every button acts on its own request.
                var path = "website-bookings/" + Uri.EscapeDataString(row.Id) + "/";
                ActionButton(entry, NativeLanguage.Text("Approuver"), () =>
                    ConfirmWrite(NativeLanguage.Text("Approuver la demande"), row.Text("name"),
                    HttpMethod.Post, path + "confirm", new { }));
                ActionButton(entry, NativeLanguage.Text("Refuser"), () =>
                    ConfirmWrite(NativeLanguage.Text("Refuser la demande"), row.Text("name"),
                    HttpMethod.Post, path + "decline", new { }));
            }
            BookingBox.Visibility = Show(Bookings.Children.Count > 0);
        }

        void TileClick(object sender, RoutedEventArgs e)
        {
            var tile = ((Button)sender).DataContext as Tile;
            if (tile == null) return;
            switch (tile.Key)
            {
                case "teleconsultations":
                    if (Can("APPOINTMENT_VIEW") && OpenVideo != null) OpenVideo(null);
                    break;
                case "next":
                    // With a next visit, the tile opens its details. Otherwise it returns to today
                    // in the first range, scrolls the agenda into view and focuses the date
                    // picker.
                    if (next != null) { VisitDetailsPane(next); break; }
                    TodayClick(sender, e);
                    Range.SelectedIndex = 0;
                    AgendaBox.BringIntoView();
                    AgendaDate.Focus();
                    break;
                case "team":
                    TeamPresencePane();
                    break;
                case "stock":
                    StockPane();
                    break;
                case "payments":
                    ReadDailyPayments();
                    break;
            }
        }

        /// <summary>
        /// Visit details count as shown only while the overlay is open with a visit category and no
        /// confirmation pending.
        /// </summary>
        bool VisitDetailsVisible => visitCategory != null && confirmAction == null &&
            Overlay.Visibility == Visibility.Visible;

        internal event Action<bool> DrawerVisibilityChanged;

        void ClearDrafts() { draft.Clear(); }
        string Draft(string key, string fallback = "")
        {
            return draft.TryGetValue(key, out var value) ? value : fallback;
        }
        void Forget(string prefix)
        {
            // Removes every draft whose key starts with the prefix. The keys are copied first, so
            // the dictionary is not changed while it is being enumerated.
            foreach (var key in draft.Keys.Where(k => k.StartsWith(prefix)).ToList())
                draft.Remove(key);
        }

        CancellationToken OpenDrawer(string title, bool wide = false)
        {
            // The pending `remember` callback runs once before the drawer content is replaced,
            // then is cleared.
            if (remember != null) { remember(); remember = null; }
            // Focus is captured only when the drawer first opens, so opening a second drawer over
            // the first still returns focus to the element outside.
            if (Overlay.Visibility != Visibility.Visible)
                returnFocus = Keyboard.FocusedElement;
            // Cancelling the previous token stops work started for the old content before its
            // controls are cleared. The fresh token is returned so callers can tie their loads to
            // this content.
            Cancel(ref pane); pane = new CancellationTokenSource(); ResetDrawer();
            PaneTitle.Text = title;
            Drawer.Width = wide ? 600 : 448;
            Overlay.Visibility = Visibility.Visible; DayScroll.IsEnabled = false;
            if (DrawerVisibilityChanged != null) DrawerVisibilityChanged(true);
            ClosePane.Focus();
            return pane.Token;
        }

        void ResetDrawer()
        {
            ResetConfirmation();
            visitCategory = null;
            PaneBody.Children.Clear(); PaneFooter.Children.Clear(); FilterFields.Children.Clear();
            PaneFooterBox.Visibility = FilterFields.Visibility = Visibility.Collapsed;
            PaneError.Text = PaneReviewNote.Text = "";
            PaneScroll.ScrollToTop();
        }

        internal void DismissDrawer()
        {
            // Dismissing is ignored while saving. If a confirmation was opened from the drawer,
            // only that confirmation is backed out, the drawer stays open and focus returns to
            // where the confirmation recorded it.
            if (saving || Overlay.Visibility != Visibility.Visible) return;
            if (confirmAction == null || !confirmFromDrawer) { CloseDrawer(); return; }
            var focus = confirmationFocus;
            ResetConfirmation();
            PaneError.Text = "";
            if (focus != null) Keyboard.Focus(focus);
        }

        void CloseDrawer()
        {
            if (remember != null) { remember(); remember = null; }
            Cancel(ref pane); ResetDrawer(); PaneTitle.Text = "";
            Overlay.Visibility = Visibility.Collapsed; DayScroll.IsEnabled = true;
            if (DrawerVisibilityChanged != null) DrawerVisibilityChanged(false);
            // Focus is restored only while the view is visible. The stored element is then
            // forgotten.
            if (returnFocus != null && IsVisible) Keyboard.Focus(returnFocus);
            returnFocus = null;
            // Re-enables the drawer controls, which may have been disabled during a save.
            ClosePane.IsEnabled = PaneBody.IsEnabled = PaneFooter.IsEnabled = true;
        }

        void ClosePaneClick(object sender, RoutedEventArgs e) { DismissDrawer(); }
        void BackdropClick(object sender, MouseButtonEventArgs e) { DismissDrawer(); }

        void KeyPressed(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && Overlay.Visibility == Visibility.Visible)
            {
                // Marking the key handled keeps Escape from also reaching parent handlers once the
                // drawer consumes it.
                e.Handled = true;
                DismissDrawer();
            }
        }

        TextBlock Note(Panel parent, string text)
        {
            var block = new TextBlock { Text = text,
                Style = (Style)FindResource("Hint"), Margin = new Thickness(0, 4, 0, 6) };
            parent.Children.Add(block); return block;
        }

        WrapPanel Line(Panel parent, string title, string detail)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap });
            if (!String.IsNullOrEmpty(detail)) Note(stack, detail);
            var actions = new WrapPanel();
            stack.Children.Add(actions);
            var row = new Border { Child = stack, BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 3, 0, 4) };
            row.SetResourceReference(Border.BorderBrushProperty, "PatientBorder");
            parent.Children.Add(row); return actions;
        }

        Button ActionButton(Panel parent, string label, Action action, bool primary = false)
        {
            // Primary buttons meant for the drawer body are moved to the footer, and the footer is
            // made visible.
            if (primary && parent == PaneBody)
            {
                parent = PaneFooter;
                PaneFooterBox.Visibility = Visibility.Visible;
            }
            var button = new Button { Content = label, Style = (Style)FindResource(
                primary ? "Primary" : "DashButton"),
                MinHeight = 40, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 6, 3) };
            // Clicks are ignored while a save is in progress, so an action cannot start twice.
            button.Click += (sender, args) => { if (!saving) action(); };
            parent.Children.Add(button); return button;
        }

        void Field(string label, Control control)
        {
            // The label's Target links it to the control for access keys, and the automation name
            // gives screen readers the same label.
            if (control is ComboBox) control.Style = (Style)FindResource("DashSelect");
            if (control is TextBox) control.Style = (Style)FindResource("DrawerInput");
            control.MinHeight = 40;
            PaneBody.Children.Add(new Label { Content = label, Target = control,
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(0, 12, 0, 5) });
            AutomationProperties.SetName(control, label);
            PaneBody.Children.Add(control);
        }

        TextBox Input(string label, string value, int limit)
        {
            var box = new TextBox { Text = value ?? "", MaxLength = limit };
            Field(label, box); return box;
        }

        static ComboBox Choices(IEnumerable<KeyValuePair<string, string>> options,
            string selected)
        {
            var box = new ComboBox();
            foreach (var option in options)
                box.Items.Add(new ComboBoxItem { Tag = option.Key, Content = option.Value });
            // Selects the option whose key equals `selected`. Without a match it selects the first
            // option, and with no options it leaves nothing selected.
            box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(
                i => Equals(i.Tag, selected));
            if (box.SelectedIndex < 0 && box.Items.Count > 0) box.SelectedIndex = 0;
            return box;
        }
    }
}
