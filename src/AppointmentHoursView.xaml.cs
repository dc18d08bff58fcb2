using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native {
    /// <summary>
    /// The practice's appointment hours, hosted by ConfigurationView: for each weekday the ranges
    /// offered for appointments and the breaks inside them, stored under
    /// practice-configurations/appointment-schedule as the day page and its capacity read them.
    /// </summary>
    public partial class AppointmentHoursView : UserControl {
        private const string SchedulePath = "practice-configurations/appointment-schedule";
        /// <summary>
        /// Shown from Monday; the stored week is indexed by DayOfWeek, so Sunday is day 0.
        /// </summary>
        private static readonly DayOfWeek[] Days = { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };
        private readonly TextBox[] hours = new TextBox[7];
        private readonly TextBox[] breaks = new TextBox[7];

        public event Action SessionExpired;
        private CancellationTokenSource session;
        private ClinicApi api;
        /// <summary>
        /// The stored value, so that the keys this page does not edit are saved back unchanged.
        /// </summary>
        private Dictionary<string, object> stored;
        /// <summary>The field texts as last loaded or saved; null while nothing is loaded.</summary>
        private string[] loaded;
        private bool canManage, saving;

        public AppointmentHoursView() {
            InitializeComponent();
            for (int i = 0; i < Days.Length; i++) {
                Week.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var name = new TextBlock { Text = DayLabels.French.DateTimeFormat.GetDayName(Days[i]), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 6) };
                name.Text = NativeLanguage.Text(char.ToUpper(name.Text[0], DayLabels.French) + name.Text.Substring(1));
                hours[i] = new TextBox { Margin = new Thickness(0, 0, 8, 6) };
                breaks[i] = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
                System.Windows.Automation.AutomationProperties.SetName(hours[i], NativeLanguage.Text("Horaires") + " · " + name.Text);
                System.Windows.Automation.AutomationProperties.SetName(breaks[i], NativeLanguage.Text("Pauses") + " · " + name.Text);
                foreach (var element in new UIElement[] { name, hours[i], breaks[i] }) {
                    Grid.SetRow(element, i + 1);
                    Grid.SetColumn(element, element == name ? 0 : element == hours[i] ? 1 : 2);
                    Week.Children.Add(element);
                }
            }
        }

        /// <summary>
        /// Stop runs first so a restart keeps nothing from a previous session; without
        /// PRACTICE_VIEW the view stays cleared, and without PRACTICE_MANAGE it is read-only.
        /// </summary>
        internal void Start(ClinicApi client, DayProfile access) {
            Stop();
            if (!access.Can("PRACTICE_VIEW")) { return; }
            api = client;
            session = new CancellationTokenSource();
            canManage = access.Can("PRACTICE_MANAGE");
            SaveHours.Visibility = DashboardView.Show(canManage);
            foreach (var box in hours.Concat(breaks)) { box.IsReadOnly = !canManage; }
            Load();
        }

        internal void Stop() {
            // Cancelling makes an in-flight load or save drop its result.
            if (session != null) { session.Cancel(); session.Dispose(); session = null; }
            saving = canManage = false;
            api = null;
            stored = null;
            loaded = null;
            foreach (var box in hours.Concat(breaks)) { box.Clear(); }
            Notice.Text = "";
            SaveHours.Visibility = Visibility.Collapsed;
            Week.IsEnabled = SaveHours.IsEnabled = Refresh.IsEnabled = true;
        }

        internal bool TryLeave() {
            if (saving) { Notice.Text = NativeLanguage.Text("Enregistrement en cours…"); return false; }
            if (loaded == null || loaded.SequenceEqual(Fields())) { return true; }
            return MessageBox.Show(Window.GetWindow(this),
                NativeLanguage.Text("Quitter sans enregistrer les horaires ?"),
                NativeLanguage.Text("Horaires des rendez-vous"), MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        private string[] Fields() { return hours.Concat(breaks).Select(box => box.Text).ToArray(); }

        private async void Load() {
            if (session == null) { return; }
            var token = session.Token;
            Week.IsEnabled = false;
            Notice.Text = NativeLanguage.Text("Chargement des horaires…");
            try {
                var response = await api.DashboardReadAsync(SchedulePath, token);
                if (token.IsCancellationRequested) { return; }
                Show(new DayRow(response));
                Notice.Text = "";
            } catch (UnauthorizedAccessException) {
                if (!token.IsCancellationRequested && SessionExpired != null) { SessionExpired(); }
            } catch (Exception exception) {
                if (!token.IsCancellationRequested) { Notice.Text = exception.Message; }
            } finally {
                if (!token.IsCancellationRequested) { Week.IsEnabled = true; }
            }
        }

        /// <summary>
        /// The schedule may sit under a "value" wrapper or directly on the row, and the week may be
        /// an array indexed by DayOfWeek or a map keyed by its number, as AgendaCapacity reads it.
        /// </summary>
        private void Show(DayRow config) {
            var value = config.Get("value") as IDictionary<string, object>;
            stored = new Dictionary<string, object>(value ?? new Dictionary<string, object> { { "weeklySchedule", config.Get("weeklySchedule") } });
            for (int i = 0; i < Days.Length; i++) {
                var day = StoredDay((int)Days[i]);
                hours[i].Text = day == null ? "" : Ranges(day.Get("hours"));
                breaks[i].Text = day == null ? "" : Ranges(day.Get("breaks"));
            }
            loaded = Fields();
        }

        private DayRow StoredDay(int weekday) {
            object week = stored.TryGetValue("weeklySchedule", out var found) ? found : null, value = null;
            if (week is object[] array && weekday < array.Length) { value = array[weekday]; }
            else if (week is IDictionary<string, object> map) { map.TryGetValue(weekday.ToString(CultureInfo.InvariantCulture), out value); }
            return value is IDictionary<string, object> ? new DayRow(value) : null;
        }

        private static string Ranges(object values) {
            return string.Join(", ", (values as object[] ?? new object[0]).OfType<IDictionary<string, object>>()
                .Select(raw => new DayRow(raw)).Select(range => range.Text("start") + "-" + range.Text("end")));
        }

        /// <summary>
        /// Reads "08:30-12:00, 14:00-18:00" as ranges stored as HH:mm; each must end after it
        /// starts. An empty field gives no range.
        /// </summary>
        private static List<Dictionary<string, object>> Parse(TextBox box, string day) {
            var ranges = new List<Dictionary<string, object>>();
            foreach (var part in box.Text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(text => text.Trim()).Where(text => text.Length > 0)) {
                var bounds = part.Split('-', '–');
                DateTime start = default, end = default;
                bool valid = bounds.Length == 2
                    && DateTime.TryParseExact(bounds[0].Trim(), new[] { "H:mm", "HH:mm", "H\\hmm", "HH\\hmm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out start)
                    && DateTime.TryParseExact(bounds[1].Trim(), new[] { "H:mm", "HH:mm", "H\\hmm", "HH\\hmm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out end)
                    && start < end;
                if (!valid) { throw new InvalidOperationException(day + NativeLanguage.Text(" : saisissez des plages comme 08:30-12:00, séparées par des virgules.")); }
                ranges.Add(new Dictionary<string, object> { { "start", start.ToString("HH:mm", CultureInfo.InvariantCulture) }, { "end", end.ToString("HH:mm", CultureInfo.InvariantCulture) } });
            }
            return ranges;
        }

        private async void SaveClick(object sender, RoutedEventArgs e) {
            if (!canManage || saving || session == null || stored == null) { return; }
            var week = new object[7];
            try {
                for (int i = 0; i < Days.Length; i++) {
                    var label = DayLabels.French.DateTimeFormat.GetDayName(Days[i]);
                    // The other keys of a stored day are kept; only its hours and breaks change.
                    var previous = StoredDay((int)Days[i]);
                    var day = previous == null ? new Dictionary<string, object>() : new Dictionary<string, object>(previous.Stores);
                    day["hours"] = Parse(hours[i], label);
                    day["breaks"] = Parse(breaks[i], label);
                    week[(int)Days[i]] = day;
                }
            } catch (InvalidOperationException error) {
                Notice.Text = error.Message;
                return;
            }
            var value = new Dictionary<string, object>(stored);
            value["weeklySchedule"] = week;
            var token = session.Token;
            saving = true;
            Week.IsEnabled = SaveHours.IsEnabled = Refresh.IsEnabled = false;
            Notice.Text = NativeLanguage.Text("Enregistrement…");
            try {
                object result = await api.DashboardWriteAsync(HttpMethod.Put, SchedulePath, new Dictionary<string, object> { { "value", value } }, token);
                if (token.IsCancellationRequested) { return; }
                // The answer shows the schedule as stored; without one, what was sent is shown.
                Show(result == null ? new DayRow(new Dictionary<string, object> { { "value", value } }) : new DayRow(result));
                Notice.Text = NativeLanguage.Text("Horaires enregistrés.");
            } catch (UnauthorizedAccessException) {
                if (!token.IsCancellationRequested && SessionExpired != null) { SessionExpired(); }
            } catch (Exception exception) {
                if (!token.IsCancellationRequested) { Notice.Text = exception.Message; }
            } finally {
                if (!token.IsCancellationRequested) { saving = false; Week.IsEnabled = SaveHours.IsEnabled = Refresh.IsEnabled = true; }
            }
        }

        private void RefreshClick(object sender, RoutedEventArgs e) { if (TryLeave()) { Load(); } }
    }
}
