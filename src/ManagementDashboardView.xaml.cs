using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CyteRel.Native
{
    public partial class DashboardView
    {
        private const string Metrics = "dashboard/dental-metrics";
        private const string Stock = "stock/summary";
        private const string Team = "staff-members";
        private const string Insights = "dashboard/operational-insights?locale=fr";
        private const string Requests = "website-bookings?status=all";
        private const string Schedule = "practice-configurations/appointment-schedule";
        private const string Acts = "dental-acts";
        private const string FirstPatient = "patients?page=1&limit=1";
        private const string CallbackPath = "booking-callbacks";
        private const double HourHeight = 256;
        private const string CapacityBlocks = "appointments/availability-blocks";

        private ClinicApi api;
        private DayProfile profile;
        private CancellationTokenSource read;
        private CancellationTokenSource pane;
        private CancellationTokenSource statsRead;
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        private readonly Dictionary<string, object> data = new Dictionary<string, object>();
        private readonly List<AgendaVisit> visits = new List<AgendaVisit>();
        private readonly List<string> errors = new List<string>();
        private List<DayRow> queue = new List<DayRow>();
        private List<DayRow> staff = new List<DayRow>();
        private TimeZoneInfo zone = TimeZoneInfo.Utc;
        private bool loading, adjusting, saving, zoneKnown;
        private DateTime? lastToday;
        private AgendaVisit next;
        private DayRow chart;
        public event Action SessionExpired;
        internal bool IsSaving => saving;
        internal void RefreshTeam()
        {
            if (IsVisible && api != null) Reload(false);
        }

        internal void ShowOverview()
        {
            if (Overlay.Visibility == Visibility.Visible) CloseDrawer();
            DayScroll.ScrollToTop();
        }

        internal event Action<PatientSummary> OpenPatient;
        internal event Action<bool> OpenProducts;
        internal event Action OpenHours;
        internal event Action OpenWaitingRoom;
        internal event Action OpenTeam;
        internal event Action<string> OpenVideo;
        internal event Action<int> RemoteCountChanged;
        private bool pendingRemote;
        private Action remember;
        private Action confirmAction;
        private IInputElement confirmationFocus;
        private bool confirmFromDrawer;
        private readonly Dictionary<string, string> draft = new Dictionary<string, string>();
        private IInputElement returnFocus;
        private ContentControl visitCategory;
        private Action<bool> choiceCallback;
        private int? returnView;
        private bool changingStats;
        private readonly List<StatSeries> series = new List<StatSeries>();
        private DateTime[] buckets = new DateTime[0];
        private int chartCursor = -1;
        /// <summary>
        /// The date in the practice's time zone, which is UTC until the zone is known; it is
        /// recomputed on each use and can roll over during a long load.
        /// </summary>
        private DateTime Today => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).Date;

        internal static Visibility Show(bool yes) => yes ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// While a load is running, the request is stored and replayed when the load ends, because
        /// the form needs the fresh data.
        /// </summary>
        internal void ScheduleRemote()
        {
            if (loading)
            {
                pendingRemote = true;
                return;
            }
            draft["visit.mode"] = "remote";
            VisitForm(null);
        }

        public DashboardView()
        {
            InitializeComponent();
            Loaded += delegate { NativeTheme.Changed += RefreshPalette; };
            Unloaded += delegate { NativeTheme.Changed -= RefreshPalette; };
            // The minute tick skips while loading or saving and while the overlay is open, unless
            // the overlay shows visit details, so forms are not closed under the user.
            timer.Tick += delegate { if (!loading && !saving && (Overlay.Visibility != Visibility.Visible || VisitDetailsVisible)) Reload(false); };
        }

        private void RefreshPalette()
        {
            // Theme changes after Stop are ignored; no rows remain to redraw.
            if (api == null) return;
            RenderAgenda();
            if (chart != null) DrawStats();
        }

        internal void Start(ClinicApi client, DayProfile access)
        {
            // Start always resets first, so switching client or profile never mixes old rows,
            // tokens or timer ticks with the new session.
            Stop();
            api = client;
            profile = access;
            bool viewDashboard = Can("DASHBOARD_VIEW"), viewAppointments = Can("APPOINTMENT_VIEW");
            ActionsButton.Visibility = StatsBox.Visibility = Show(viewDashboard);
            AttendanceBox.Visibility = Show(viewDashboard && viewAppointments);
            AgendaBox.Visibility = Show(viewAppointments);
            ContactGroup.Visibility = Show(CanContactGroup);
            QueueBox.Visibility = Show(Can("QUEUE_VIEW"));
            WalkIn.Visibility = Show(Can("QUEUE_MANAGE") && Can("PATIENT_VIEW"));
            NewPatient.Visibility = Show(Can("PATIENT_MANAGE"));
            NewVisit.Visibility = Show(viewAppointments && Can("APPOINTMENT_MANAGE"));
            ShowValue.Text = NoShowValue.Text = RateValue.Text = "—";
            DayScroll.ScrollToTop();
            if (viewDashboard) LoadStats();
            Reload(true);
            timer.Start();
        }

        internal void Stop()
        {
            // A queued remote request belongs to the old session and is dropped.
            pendingRemote = false;
            timer.Stop();
            Cancel(ref read);
            Cancel(ref statsRead);
            CloseDrawer();
            api = null;
            profile = null;
            saving = loading = false;
            data.Clear();
            errors.Clear();
            visits.Clear();
            staff.Clear();
            queue.Clear();
            next = null;
            chart = null;
            // Selection changes below are raised while adjusting is true, so handlers can tell a
            // reset from a user choice.
            adjusting = true;
            AgendaDate.SelectedDate = null;
            Range.SelectedIndex = 0;
            StatsPeriod.SelectedIndex = 0;
            returnView = null;
            PractitionerFilter.Items.Clear();
            StatusFilter.Items.Clear();
            StatsMetric.Items.Clear();
            StatsStaff.Items.Clear();
            Tiles.ItemsSource = null;
            AgendaList.ItemsSource = null;
            CalendarGrid.Children.Clear();
            CalendarViewport.Visibility = Visibility.Collapsed;
            ResetChart();
            Callbacks.Children.Clear();
            CallbackBox.Visibility = Visibility.Collapsed;
            Bookings.Children.Clear();
            SetupSteps.Children.Clear();
            BookingBox.Visibility = SetupBox.Visibility = NoticeBar.Visibility = BackToGrid.Visibility = FilterCount.Visibility = EmptyAgendaAction.Visibility = CapacityBadge.Visibility = Visibility.Collapsed;
            CapacityValue.Text = "—";
            AgendaEmptyPanel.Visibility = Visibility.Visible;
            AppointmentCount.Text = "—";
            Notice.Text = TodayLabel.Text = StatsNote.Text = "";
            AgendaEmpty.Text = QueueSummary.Text = NativeLanguage.Text("Chargement…");
            lastToday = null;
            zoneKnown = false;
            zone = TimeZoneInfo.Utc;
            ClearDrafts();
            adjusting = false;
        }

        private bool Can(string code) => profile != null && profile.Can(code);

        /// <summary>
        /// Cancels then disposes, and nulls the field so later calls are no-ops and no disposed
        /// source is reused.
        /// </summary>
        private static void Cancel(ref CancellationTokenSource source)
        {
            if (source == null) return;
            source.Cancel();
            source.Dispose();
            source = null;
        }

        /// <summary>
        /// Only these two exception types carry a message meant for display; anything else gets the
        /// generic text.
        /// </summary>
        private static string Message(Exception ex) => ex is InvalidOperationException || ex is UnauthorizedAccessException
            ? ex.Message : NativeLanguage.Text("Impossible de charger ces données du cabinet.");

        private void Expire()
        {
            Action expired = SessionExpired;
            if (expired != null) expired();
        }


        private async void Reload(bool full = true)
        {
            // Only one reload at a time, and none while a save is in flight; callers that arrive
            // during a load are dropped, except a remote visit request, which ScheduleRemote
            // queues in pendingRemote.
            if (api == null || loading || saving) return;
            // Cancels any earlier read so that its late results cannot be applied over this one.
            Cancel(ref read);
            read = new CancellationTokenSource();
            CancellationToken token = read.Token;
            loading = true;
            DayTitle.Text = NativeLanguage.Text("Chargement…");
            Refresh.IsEnabled = false;
            // The drawer is closed before data is replaced, so an open form never shows rows from
            // a superseded read.
            CloseDrawer();
            // Permissions are loaded on first use. Panel visibility is recomputed after loading,
            // because Start set it before the profile was known.
            if (profile == null || !profile.Loaded)
            {
                try
                {
                    await profile.LoadAsync(api, token);
                    NavigationShell.Current?.ApplyAccess();
                    ActionsButton.Visibility = StatsBox.Visibility = Show(Can("DASHBOARD_VIEW"));
                    AttendanceBox.Visibility = Show(Can("DASHBOARD_VIEW") && Can("APPOINTMENT_VIEW"));
                    AgendaBox.Visibility = Show(Can("APPOINTMENT_VIEW"));
                    ContactGroup.Visibility = Show(CanContactGroup);
                    QueueBox.Visibility = Show(Can("QUEUE_VIEW"));
                    WalkIn.Visibility = Show(Can("QUEUE_MANAGE") && Can("PATIENT_VIEW"));
                    NewPatient.Visibility = Show(Can("PATIENT_MANAGE"));
                    NewVisit.Visibility = Show(Can("APPOINTMENT_VIEW") && Can("APPOINTMENT_MANAGE"));
                }
                catch (UnauthorizedAccessException) { Expire(); NavigationShell.Current?.Logout(); return; }
                catch (Exception ex) { DayTitle.Text = NativeLanguage.Text("Cabinet"); Fail(NativeLanguage.Text("Impossible de vérifier vos droits. {0}", Message(ex)), token); return; }
                // Stop or a newer reload may have cancelled while the profile loaded; nothing
                // below should run for a dead token.
                if (token.IsCancellationRequested) return;
            }
            List<Func<Task<Part>>> reads = new List<Func<Task<Part>>>();
            List<Func<Task<Part>>> sources = new List<Func<Task<Part>>>();
            // Start of the current week: Monday, or six days back when today is Sunday. Example:
            // for a Wednesday this is two days earlier.
            DateTime oldestVisit = Today.AddDays(-(Today.DayOfWeek == DayOfWeek.Sunday ? 6 : Today.DayOfWeek - DayOfWeek.Monday));
            // Three weeks before this week's Monday, so the agenda read spans four full weeks of
            // history up to tomorrow for attendance figures.
            DateTime firstVisit = oldestVisit.AddDays(-21);
            if (Can("DASHBOARD_VIEW"))
            {
                sources.Add(() => Fetch(Metrics, NativeLanguage.Text("Activité du cabinet"), token));
                sources.Add(() => Fetch(Insights, NativeLanguage.Text("Suggestions opérationnelles"), token));
            }
            if (Can("APPOINTMENT_VIEW"))
                sources.Add(() => Fetch("appointments?startDateFrom=" + Uri.EscapeDataString(firstVisit.ToString("yyyy-MM-dd")) + "&startDateTo=" + Uri.EscapeDataString(Today.AddDays(1).ToString("yyyy-MM-dd")) + "&page=1&limit=500&includeCancelled=true", NativeLanguage.Text("Agenda"), token));
            if (Can("PAYMENT_VIEW")) sources.Add(() => Fetch("invoices?from=" + Uri.EscapeDataString(Today.Year + "-01-01T00:00:00.000Z") + "&to=" + Uri.EscapeDataString(Today.Year + 1 + "-01-01T00:00:00.000Z") + "&page=1&limit=100", NativeLanguage.Text("Paiements"), token));
            if (Can("STOCK_VIEW")) sources.Add(() => Fetch(Stock, NativeLanguage.Text("Stock"), token));
            if (Can("WEBSITE_BOOKING_VIEW")) sources.Add(() => Fetch(Requests, NativeLanguage.Text("Rendez-vous à confirmer"), token));
            if (Can("QUEUE_VIEW")) sources.Add(() => Fetch("patient-queue", NativeLanguage.Text("Salle d'attente"), token));
            if (Can("APPOINTMENT_VIEW")) sources.Add(() => Fetch("staff-members", NativeLanguage.Text("Soignants et assistants"), token));
            if (Can("APPOINTMENT_VIEW")) sources.Add(() => Fetch(Schedule, NativeLanguage.Text("Jours et heures"), token));
            if (Can("APPOINTMENT_VIEW")) sources.Add(() => Fetch("telesante/summary", NativeLanguage.Text("Consultations en ligne"), token));
            if (Can("APPOINTMENT_VIEW")) sources.Add(() => Fetch(CapacityBlocks + "?from=" + Uri.EscapeDataString(oldestVisit.ToString("yyyy-MM-dd")) + "&to=" + Uri.EscapeDataString(Today.AddDays(13).ToString("yyyy-MM-dd")), NativeLanguage.Text("Congés, absences et disponibilités"), token));
            if (Can("APPOINTMENT_VIEW") && Can("APPOINTMENT_MANAGE")) sources.Add(() => Fetch(CallbackPath, NativeLanguage.Text("Rappels par lettre"), token));
            if (Can("PATIENT_VIEW") && Can("PAYMENT_VIEW")) sources.Add(() => Fetch("document-templates", NativeLanguage.Text("Documents à envoyer"), token));
            if (Can("DOCUMENT_VIEW") || Can("APPOINTMENT_MANAGE")) sources.Add(() => Fetch("document-automation/preferences", NativeLanguage.Text("Envoi de documents"), token));
            if (full)
            {
                sources.Add(() => Fetch(Acts, NativeLanguage.Text("Actes du tableau de bord"), token));
                if (Can("PATIENT_VIEW")) sources.Add(() => Fetch(FirstPatient, NativeLanguage.Text("Bases des patientes"), token));
            }
            foreach (Func<Task<Part>> source in sources)
            {
                reads.Add(source);
                // Reads run in batches of eight; a batch is applied before the next one is queued,
                // and nothing more is applied once the token is cancelled.
                if (reads.Count == 8 && !token.IsCancellationRequested) await ApplyReads(reads, full, firstVisit, token);
            }
            // Applies the last, partial batch; with eleven sources this is the final three.
            if (reads.Count != 0 && !token.IsCancellationRequested) await ApplyReads(reads, full, firstVisit, token);
            // A newer Reload or Stop cancelled this token and owns the loading flag now, so this
            // run must not clear it or re-enable Refresh.
            if (token.IsCancellationRequested) return;
            loading = false;
            Refresh.IsEnabled = true;
            // Payment time as ticks, or zero when invoices were not read. The popup below needs
            // this to be newer than the last stored value and at least one unread item.
            long paymentTicks = data.ContainsKey("invoices") ? new DayRow(data["invoices"]).Number("stats.paymentReceivedAt") : 0;
            int unread = Can("PATIENT_VIEW") && Can("PAYMENT_VIEW") ? Unread.Count(Identity.Key(api.PracticeBaseUrl, profile)) : 0;
            // The view renders only when every source succeeded; otherwise the joined error labels
            // are shown and the previous rendering stays.
            if (errors.Count == 0)
            {
                Render();
                NoticeBar.Visibility = Visibility.Collapsed;
            }
            else
            {
                Notice.Text = string.Join(" ", errors);
                NoticeBar.Visibility = Visibility.Visible;
            }
            if (Can("QUEUE_VIEW") && Can("QUEUE_MANAGE"))
            {
                // Failures of the waiting-room poll with InvalidOperationException are ignored so
                // that the badge and popup below still update.
                try { await PollWaiting(Snapshot(), token); }
                catch (InvalidOperationException) { }
            }
            Action popup = UnreadPopRequested;
            Action<int> remote = RemoteCountChanged;
            // The badge is capped so that the text stays short: 150 shows as "99+", and zero hides
            // it.
            Action<int> badge = delegate(int total) { RemoteCount.Text = total > 99 ? "99+" : total.ToString(NativeLanguage.Culture); RemoteCount.Visibility = Show(total != 0); };
            int count = Consultations.Count;
            // Polling awaited, so cancellation is checked again before events are raised for a
            // stale load.
            if (token.IsCancellationRequested) return;
            if (remote != null) remote(count);
            if (badge != null) Dispatcher.Invoke(badge, count);
            if (popup != null && paymentTicks > Paid.Read() && unread > 0) Dispatcher.Invoke(popup);
            // Handles a remote visit requested while this load was running, now that loading is
            // false.
            if (pendingRemote)
            {
                pendingRemote = false;
                ScheduleRemote();
            }
        }

        private DayRow ObjectAt(string key)
        {
            object value;
            // Null when the key is absent or holds null.
            return !data.TryGetValue(key, out value) || value == null ? null : new DayRow(value);
        }

        private List<DayRow> RowsAt(string key, string field = null)
        {
            object value;
            // A missing key gives an empty list, so callers never need a null check.
            if (!data.TryGetValue(key, out value)) return new List<DayRow>();
            return DayRow.List(field == null ? value : new DayRow(value).Get(field));
        }
    }
}
