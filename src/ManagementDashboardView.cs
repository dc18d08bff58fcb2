/*
 * Holds the dashboard's endpoint paths, shared state and session lifecycle. Start stores the API
 * client and access profile, shows or hides each panel from permission codes, loads statistics
 * when allowed, triggers a reload and starts a one-minute refresh timer. Stop undoes all of that:
 * it cancels outstanding reads, closes the drawer, empties cached data and control contents, and
 * resets the time zone to UTC. Responses kept in the keyed data dictionary are read back as DayRow
 * objects through ObjectAt and RowsAt.
 */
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
        /// <summary>
        /// Tokens for in-flight loads; Stop cancels read and statsRead through Cancel, which also
        /// disposes them and sets the fields to null.
        /// </summary>
        private CancellationTokenSource read;
        private CancellationTokenSource pane;
        private CancellationTokenSource statsRead;
        /// <summary>
        /// The tick handler set in the constructor reloads only when nothing is loading or saving,
        /// and the overlay is closed or shows visit details.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        /// <summary>
        /// Raw response objects by key, wrapped on demand by ObjectAt and RowsAt.
        /// </summary>
        private readonly Dictionary<string, object> data = new Dictionary<string, object>();
        private readonly List<AgendaVisit> visits = new List<AgendaVisit>();
        private readonly List<string> errors = new List<string>();
        private List<DayRow> queue = new List<DayRow>();
        private List<DayRow> staff = new List<DayRow>();
        /// <summary>
        /// Stays UTC until the clinic zone is learned; Stop restores UTC and clears zoneKnown.
        /// </summary>
        private TimeZoneInfo zone = TimeZoneInfo.Utc;
        private bool loading, adjusting, saving, zoneKnown;
        private DateTime? lastToday;
        private AgendaVisit next;
        private DayRow chart;
        public event Action SessionExpired;
        internal bool IsSaving => saving;
        /// <summary>
        /// Does nothing while the view is hidden or before Start has supplied a client.
        /// </summary>
        internal void RefreshTeam()
        {
            if (IsVisible && api != null) Reload(false);
        }

        internal void ShowOverview()
        {
            // The drawer is closed first so the scroll lands on the day view rather than behind
            // the overlay.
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
        /// Calendar date in the clinic zone, not the machine's; for example, 23:30 UTC in a UTC+2
        /// zone gives the following day.
        /// </summary>
        private DateTime Today => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).Date;

        internal static Visibility Show(bool yes) => yes ? Visibility.Visible : Visibility.Collapsed;

        internal void ScheduleRemote()
        {
            // A request made during a load is only recorded in pendingRemote instead of opening
            // the form; Stop clears that flag.
            if (loading)
            {
                pendingRemote = true;
                return;
            }
            // Presets the draft's appointment mode before opening a new visit form (null means no
            // existing visit).
            draft["appointment.mode"] = "remote";
            VisitForm(null);
        }

        public DashboardView()
        {
            InitializeComponent();
            // Subscribing on Loaded and unsubscribing on Unloaded stops theme changes from
            // redrawing a view that is not on screen.
            Loaded += delegate { NativeTheme.Changed += RefreshPalette; };
            Unloaded += delegate { NativeTheme.Changed -= RefreshPalette; };
            timer.Tick += delegate { if (!loading && !saving && (Overlay.Visibility != Visibility.Visible || VisitDetailsVisible)) Reload(false); };
        }

        private void RefreshPalette()
        {
            // Before Start there is nothing to redraw; the chart is drawn only when chart data
            // exists.
            if (api == null) return;
            RenderAgenda();
            if (chart != null) DrawStats();
        }

        internal void Start(ClinicApi client, DayProfile access)
        {
            // Clearing the previous session first keeps its reads, drafts and rows from mixing
            // with the new client's.
            Stop();
            api = client;
            profile = access;
            // Can returns false while profile is null, so every panel is hidden without a profile.
            bool viewDashboard = Can("DASHBOARD_VIEW"), viewAppointments = Can("APPOINTMENT_VIEW");
            ActionsButton.Visibility = StatsBox.Visibility = Show(viewDashboard);
            AttendanceBox.Visibility = Show(viewDashboard && viewAppointments);
            AgendaBox.Visibility = Show(viewAppointments);
            ContactGroup.Visibility = Show(CanContactGroup);
            QueueBox.Visibility = Show(Can("QUEUE_VIEW"));
            WalkIn.Visibility = Show(Can("QUEUE_MANAGE") && Can("PATIENT_VIEW"));
            NewPatient.Visibility = Show(Can("PATIENT_MANAGE"));
            NewVisit.Visibility = Show(viewAppointments && Can("APPOINTMENT_MANAGE"));
            // Dashes remain until statistics arrive.
            ShowValue.Text = NoShowValue.Text = RateValue.Text = "—";
            DayScroll.ScrollToTop();
            if (viewDashboard) LoadStats();
            Reload(true);
            timer.Start();
        }

        internal void Stop()
        {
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
            // Raised while the filters, dates and pickers are reset below, and lowered again at
            // the end of Stop.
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
            // Together with zoneKnown set to false, Today falls back to UTC until a new zone is
            // set.
            zone = TimeZoneInfo.Utc;
            ClearDrafts();
            adjusting = false;
        }

        private bool Can(string code) => profile != null && profile.Can(code);

        /// <summary>
        /// Taking the field by reference lets the caller's field be set to null; a null source is
        /// ignored, and cancellation happens before disposal.
        /// </summary>
        private static void Cancel(ref CancellationTokenSource source)
        {
            if (source == null) return;
            source.Cancel();
            source.Dispose();
            source = null;
        }

        /// <summary>
        /// Only these two exception types show their own message; any other error shows the generic
        /// localized text.
        /// </summary>
        private static string Message(Exception ex) => ex is InvalidOperationException || ex is UnauthorizedAccessException
            ? ex.Message : NativeLanguage.Text("Impossible de charger ces données du cabinet.");

        private void Expire()
        {
            // Copying the delegate first means a handler removed between the check and the call
            // cannot cause a null invocation.
            Action expired = SessionExpired;
            if (expired != null) expired();
        }

        private DayRow ObjectAt(string key)
        {
            object value;
            // Returns null both for a missing key and for a stored null; otherwise the value is
            // wrapped.
            return !data.TryGetValue(key, out value) || value == null ? null : new DayRow(value);
        }

        private List<DayRow> RowsAt(string key, string field = null)
        {
            object value;
            // An absent key gives an empty list; with a field name, that member of the stored
            // object is listed instead of the object itself.
            if (!data.TryGetValue(key, out value)) return new List<DayRow>();
            return DayRow.List(field == null ? value : new DayRow(value).Get(field));
        }
    }
}
