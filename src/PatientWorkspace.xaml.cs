/*
 * Shows a patient's header and sheets inside the workspace and controls the workspace's lifecycle.
 * Start and Stop cancel token sources and reset all per-patient state. SetPatientHeader builds the
 * identity card, status chips, primary button and overflow menu from the record and the user's
 * permissions. A pediatric flag swaps a merged colour dictionary and tab style, and also changes
 * the width and height thresholds used for layout. Care sheets load asynchronously and compare
 * sheetRevision so that results arriving after the sheet was covered or dismissed are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CyteRel.Native {
    public partial class PatientWorkspace : UserControl {
        const double SheetMaxWidth = 580;
        const int DeliveryLimit = 8388608;
        /// <summary>
        /// Runs when the primary button is clicked. When it is null, the button is hidden and
        /// PrimaryClick does nothing.
        /// </summary>
        Action primaryCommand;
        /// <summary>
        /// True when the record has a non-blank photo URL. PhotoClick passes it to ShowPhoto.
        /// </summary>
        bool hasPatientPhoto;
        bool pediatric;
        /// <summary>
        /// The pediatric dictionary currently merged into Resources, kept so that exactly this
        /// instance can be removed later.
        /// </summary>
        ResourceDictionary pediatricColors;
        /// <summary>
        /// Refreshes on every load because the theme may have changed while the control was
        /// unloaded.
        /// </summary>
        void WorkspaceLoaded(object sender, RoutedEventArgs e) {
            NativeTheme.Changed += RefreshPediatricPalette;
            RefreshPediatricPalette();
        }
        /// <summary>
        /// Unsubscribing here stops the theme event from calling back into a workspace that is no
        /// longer shown.
        /// </summary>
        void WorkspaceUnloaded(object sender, RoutedEventArgs e) {
            NativeTheme.Changed -= RefreshPediatricPalette;
        }
        /// <summary>
        /// Returns early when the value is unchanged, so repeated calls do not restyle anything.
        /// Layout is rearranged because the compact threshold in ArrangeIdentity depends on this
        /// flag.
        /// </summary>
        void SetPediatric(bool value) {
            if (pediatric == value) return;
            pediatric = value;
            PediatricBadge.Visibility = DashboardView.Show(value);
            RefreshPediatricPalette();
            Tabs.SetResourceReference(FrameworkElement.StyleProperty, value ? "PediatricDossierTabs" : "DossierTabs");
            ArrangeIdentity(IdentityLayout.ActualWidth);
        }
        /// <summary>
        /// Picks the light or dark pediatric dictionary, or none for adults. When the same instance
        /// is already merged, nothing changes. Otherwise the old one is removed before the new one
        /// is added, so at most one is merged.
        /// </summary>
        void RefreshPediatricPalette() {
            ResourceDictionary desired = pediatric
                ? (ResourceDictionary)FindResource(NativeTheme.IsDark ? "PediatricDark" : "PediatricLight") : null;
            if (pediatricColors == desired) return;
            if (pediatricColors != null) Resources.MergedDictionaries.Remove(pediatricColors);
            pediatricColors = desired;
            if (desired != null) Resources.MergedDictionaries.Add(desired);
        }
        /// <summary>
        /// Undoes everything SetPatientHeader fills in. SetPediatric(false) runs first to restore
        /// the normal palette and tab style, and the menu is closed before its items are cleared.
        /// </summary>
        void ClearPatientHeader() {
            SetPediatric(false);
            PatientActionsMenu.IsOpen = false;
            PatientActionsMenu.Items.Clear();
            IdentityCard.Visibility = RetryPatient.Visibility = Visibility.Collapsed;
            PatientName.Text = Initials.Text = "";
            IdentityDetails.Children.Clear();
            PatientStatus.Children.Clear();
            AvatarPortrait.Fill = null;
            PhotoRemoved();
            AvatarAction.Visibility = Visibility.Collapsed;
            FeedbackAction.Visibility = Visibility.Collapsed;
            SetFeedbackBadge(null);
            AvatarAction.ToolTip = NativeLanguage.Text("Photo du patient");
            primaryCommand = null;
            hasPatientPhoto = false;
        }
        /// <summary>
        /// Only appends rows, chips and menu items, so the header must have been cleared first or
        /// entries will be duplicated.
        /// </summary>
        void SetPatientHeader(PatientRecord patient) {
            // Patients under 18 are treated as pediatric. A missing age counts as adult.
            SetPediatric(patient.AgeYears.HasValue && patient.AgeYears.Value < 18);
            // The id is captured locally so that menu lambdas act on this patient even if
            // patientId changes later.
            string id = patientId;
            bool clinical = access.Can("CLINICAL_MANAGE");
            bool billing = access.Can("BILLING_MANAGE");
            bool scheduling = access.Can("APPOINTMENT_VIEW") && access.Can("APPOINTMENT_MANAGE");
            bool collaboration = access.Can("PRACTICE_VIEW");
            PatientName.Text = patient.DisplayName;
            // Splitting on an empty separator array splits on whitespace. Initials take the first
            // text element of the first and last words, so "marie anne dupont" gives "MD", a
            // single word gives one letter and a blank name gives "".
            string[] names = patient.DisplayName.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            Initials.Text = string.Concat(names.Where((word, i) => i == 0 || i == names.Length - 1)
                .Select(word => StringInfo.GetNextTextElement(word).ToUpperInvariant()));
            hasPatientPhoto = !string.IsNullOrWhiteSpace(patient.PhotoUrl);
            AvatarAction.Visibility = DashboardView.Show(hasPatientPhoto || access.Can("PATIENT_MANAGE"));
            // Uses the lifetime token so that Stop cancels a pending thumbnail load.
            if (hasPatientPhoto) LoadPhotoThumbnail(id, lifetime.Token);
            AddIdentityDetail("ProfileMark", patient.Demographics);
            AddIdentityDetail("PhoneMark", patient.Phone);
            AddIdentityDetail("MailMark", patient.Email);
            // Only the first line of Insurance is shown on the chip. Insurance must not be null
            // here, since Split would throw.
            string focusCard = patient.Insurance.Split('\n')[0].Trim();
            string focusText = NativeLanguage.Text("Assurance · ") + focusCard;
            if (billing && patient.InsuranceProviders != null && patient.InsuranceProviders.Length > 0)
                focusText += " · " + string.Join(", ", patient.InsuranceProviders);
            // Without billing permission the action is null, so the chip is a static label and its
            // tooltip shows only the summary rather than the full insurance text.
            AddStatus("InsuranceMark", focusText, billing ? patient.Insurance : focusText, "PatientAccent",
                billing ? () => RunSheet(CollectionTitle("insurance"), (list, token) => InsuranceEditor("insurance", list, token)) : null);
            if (clinical) {
                // When allergy labels exist they are listed in danger ink. Otherwise the raw
                // Allergies text is shown in muted ink.
                bool hasAlerts = patient.AllergyLabels != null && patient.AllergyLabels.Length > 0;
                string alerts = hasAlerts
                    ? NativeLanguage.Text("Allergies · ") + string.Join(", ", patient.AllergyLabels)
                    : patient.Allergies;
                AddStatus(hasAlerts ? "AlertMark" : "MedicalMark", alerts, patient.Allergies,
                    hasAlerts ? "PatientDanger" : "PatientMuted",
                    () => RunSheet(CollectionTitle("allergies"), (list, token) => InsuranceEditor("allergies", list, token)));
            }
            // The primary action is chosen in priority order: clinical, then scheduling, then
            // collaboration. With none of these, primaryCommand stays null and the button is
            // hidden.
            if (clinical) {
                SetPrimary(NativeLanguage.Text("Démarrer une séance"), "SessionMark",
                    () => OpenCareAction(pane => pane.NewEncounter()));
            } else if (scheduling) {
                SetPrimary(NativeLanguage.Text("Planifier un rendez-vous"), "CalendarMark",
                    ScheduleFromRecord);
            } else if (collaboration) {
                SetPrimary(NativeLanguage.Text("Contacter"), "MailMark",
                    ShowContact);
            }
            PrimaryAction.Visibility = DashboardView.Show(primaryCommand != null);
            FeedbackAction.Visibility = Visibility.Visible;
            if (clinical) {
                AddMenuItem(NativeLanguage.Text("Historique clinique"), "HistoryMark", ShowHistory);
                AddMenuItem(NativeLanguage.Text("Informations médicales"), "MedicalMark", ShowMedical);
                AddMenuItem(NativeLanguage.Text("Notes"), "NoteMark", () => RunSheet(CollectionTitle("notes"), (list, token) => InsuranceEditor("notes", list, token)));
                PatientActionsMenu.Items.Add(new Separator());
            }
            // Scheduling and contact are added to the menu only when the primary button already
            // shows something else, so no action appears twice.
            if (scheduling) {
                if (clinical) AddMenuItem(NativeLanguage.Text("Planifier un rendez-vous"), "CalendarMark", ScheduleFromRecord);
            }
            if (collaboration) {
                if (clinical || scheduling) AddMenuItem(NativeLanguage.Text("Contacter le patient"), "MailMark", ShowContact);
            }
            // The video entry needs both appointment viewing permission and a subscriber to
            // OpenVideo.
            if (access.Can("APPOINTMENT_VIEW") && OpenVideo != null)
                AddMenuItem(NativeLanguage.Text("Visioconsultations du patient"), "CalendarMark",
                    () => OpenVideo(id));
            AddMenuItem(NativeLanguage.Text("Discuter avec l’équipe"), "ChatMark", ShowTeamShare);
            AddMenuItem(NativeLanguage.Text("Satisfaction"), "SmileMark",
                () => ShowFeedback(1));
            PatientActionsMenu.Items.Add(new Separator());
            if (access.Can("PATIENT_MANAGE")) AddMenuItem(NativeLanguage.Text("Modifier la fiche"), "EditMark", () => EditIdentity(id));
            AddMenuItem(NativeLanguage.Text("Imprimer"), "PrintMark", PrintRecord);
            IdentityCard.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Draws the geometry in a 24-unit grid, which the Viewbox scales to the requested size.
        /// </summary>
        Viewbox HeaderIcon(string key, string ink, double size) {
            Path icon = new Path { Data = (Geometry)FindResource(key), Style = (Style)FindResource("HeaderOutline") };
            // An ink is a theme brush key, or a colour such as "#C2410C" given directly.
            if (ink.StartsWith("#", StringComparison.Ordinal)) icon.Stroke = (Brush)new BrushConverter().ConvertFromString(ink); else icon.SetResourceReference(Shape.StrokeProperty, ink);
            Grid container = new Grid { Width = 24, Height = 24 };
            container.Children.Add(icon);
            return new Viewbox { Child = container, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        }
        void AddIdentityDetail(string icon, string value) {
            if (string.IsNullOrWhiteSpace(value)) return;
            DockPanel row = new DockPanel { Margin = new Thickness(0, 3, 0, 0), ToolTip = value, LastChildFill = true };
            // Binding MaxWidth to the panel's width makes long values trim with an ellipsis
            // instead of growing past the panel.
            row.SetBinding(FrameworkElement.MaxWidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = IdentityDetails });
            Viewbox glyph = HeaderIcon(icon, "IdentitySecondary", 14);
            glyph.Margin = new Thickness(0, 0, 5, 0);
            row.Children.Add(glyph);
            TextBlock label = new TextBlock { Text = value, FontSize = 12.5, TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 14, 0) };
            // Phone numbers and addresses are forced left-to-right so they read correctly inside a
            // right-to-left layout.
            if (icon == "PhoneMark" || icon == "MailMark") label.FlowDirection = FlowDirection.LeftToRight;
            label.SetResourceReference(TextBlock.ForegroundProperty, "IdentitySecondary");
            row.Children.Add(label);
            IdentityDetails.Children.Add(row);
        }
        /// <summary>
        /// With an action, the chip is a styled button whose Tag carries the icon geometry. Without
        /// one, it is a static icon and wrapping text. Both kinds get the detail tooltip and a
        /// width limited to the status panel.
        /// </summary>
        void AddStatus(string icon, string caption, string detail, string ink, Action action) {
            FrameworkElement chip;
            if (action != null) {
                Button button = new Button { Style = (Style)FindResource("HeaderButton"),
                    Tag = FindResource(icon), Content = caption, FontSize = 12.5,
                    Padding = new Thickness(7, 3, 7, 3), MinHeight = 30 };
                button.SetResourceReference(Control.ForegroundProperty, ink);
                button.Click += (sender, args) => action();
                chip = button;
            } else {
                DockPanel body = new DockPanel { Margin = new Thickness(7, 4, 7, 4), VerticalAlignment = VerticalAlignment.Center };
                Viewbox glyph = HeaderIcon(icon, ink, 17);
                glyph.Margin = new Thickness(0, 0, 7, 0);
                body.Children.Add(glyph);
                TextBlock text = new TextBlock { Text = caption, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap };
                text.SetResourceReference(TextBlock.ForegroundProperty, ink);
                body.Children.Add(text);
                chip = body;
            }
            chip.ToolTip = detail;
            chip.SetBinding(FrameworkElement.MaxWidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = PatientStatus });
            PatientStatus.Children.Add(chip);
        }
        /// <summary>
        /// Only stores the command. SetPatientHeader sets the button's visibility after the choice
        /// is made.
        /// </summary>
        void SetPrimary(string caption, string icon, Action action) {
            PrimaryAction.Content = caption;
            PrimaryAction.Tag = FindResource(icon);
            primaryCommand = action;
        }
        void AddMenuItem(string caption, string icon, Action action) {
            MenuItem item = new MenuItem { Header = caption, Style = (Style)FindResource("PatientMenuItem"),
                Icon = HeaderIcon(icon, "PatientAccent", 17) };
            System.Windows.Automation.AutomationProperties.SetName(item, caption);
            // Returns keyboard focus to the menu's button before the chosen action runs.
            item.Click += (sender, args) => {
                MoreActions.Focus();
                action();
            };
            PatientActionsMenu.Items.Add(item);
        }
        void OpenActions(object sender, RoutedEventArgs e) {
            PatientActionsMenu.PlacementTarget = MoreActions;
            PatientActionsMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            PatientActionsMenu.IsOpen = true;
        }
        void IdentitySizeChanged(object sender, SizeChangedEventArgs e) {
            ArrangeIdentity(e.NewSize.Width);
        }
        /// <summary>
        /// Becomes compact below 795 when pediatric or 660 otherwise; for example, a width of 700
        /// is compact only for a pediatric patient. In compact mode the commands move to row 1,
        /// spanning four columns and aligned left. The tooth shows only for pediatric patients at
        /// 335 or wider, and is 58 wide below 480, otherwise 96.
        /// </summary>
        void ArrangeIdentity(double width) {
            bool compact = width < (pediatric ? 795 : 660);
            PediatricTooth.Visibility = DashboardView.Show(pediatric && width >= 335);
            PediatricTooth.Width = width < 480 ? 58 : 96;
            Grid.SetRow(HeaderCommands, compact ? 1 : 0);
            Grid.SetColumn(HeaderCommands, compact ? 0 : 3);
            Grid.SetColumnSpan(HeaderCommands, compact ? 4 : 1);
            HeaderCommands.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            HeaderCommands.Margin = compact ? new Thickness(0, 10, 0, 0) : new Thickness(12, 0, 0, 0);
        }
        void PrimaryClick(object sender, RoutedEventArgs e) { if (primaryCommand != null) primaryCommand(); }
        void PhotoClick(object sender, RoutedEventArgs e) { ShowPhoto(hasPatientPhoto); }
        /// <summary>
        /// Reloads the current patient only when one has been opened.
        /// </summary>
        void RetryClick(object sender, RoutedEventArgs e) { if (patientId != null) OpenPatient(patientId); }
        /// <summary>
        /// Shows the patient's care pane in a sheet and returns it once loaded. Null means the load
        /// failed or was cancelled, or the sheet was closed or covered meanwhile.
        /// </summary>
        async Task<PatientCarePane> OpenSheet(string title, CancellationToken token, bool fullWidth) {
            // Authorization failures reported by the pane go through Fail, which raises
            // SessionExpired.
            PatientCarePane pane = new PatientCarePane(api, patientId, access, message => Notice.Text = message,
                () => Fail(new UnauthorizedAccessException()));
            Present(title, pane, fullWidth);
            // The revision is read after Present, so any later open or dismiss makes this load
            // stale.
            int revision = sheetRevision;
            try { await pane.LoadAsync(token); }
            catch (Exception ex) { if (!token.IsCancellationRequested) Fail(ex); return null; }
            return token.IsCancellationRequested || revision != sheetRevision ? null : pane;
        }
        void ScheduleFromRecord() {
            OpenCareAction(pane => pane.ScheduleAppointment());
        }
        /// <summary>
        /// Captures the revision before the sheet is presented. If it differs after loading, the
        /// requested action is skipped rather than run on a sheet that is no longer current.
        /// </summary>
        async void OpenCareAction(Func<PatientCarePane, Task> open) {
            int revision = sheetRevision;
            PatientCarePane pane = await OpenSheet(NativeLanguage.Text("Dossier patient"),
                lifetime.Token, false);
            if (pane == null || revision != sheetRevision) return;
            await open(pane);
        }
        internal event Action<string> OpenVideo;
        public event Action SessionExpired;
        ClinicApi api;
        DayProfile access;
        string patientId;
        /// <summary>
        /// Cancelled in Stop, which ends all loads started for the current session.
        /// </summary>
        CancellationTokenSource lifetime;
        CancellationTokenSource searching;
        /// <summary>
        /// Each tick stops the timer first, so ReadDirectory runs once per tick.
        /// </summary>
        readonly DispatcherTimer debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(230) };
        readonly Stack<Tuple<string, FrameworkElement, IInputElement, double>> sheets =
            new Stack<Tuple<string, FrameworkElement, IInputElement, double>>();
        IInputElement sheetTrigger;
        bool ready;
        bool saving;
        Task<Dictionary<string, DirectoryAppointment>> directoryAppointments;
        Dictionary<string, DirectoryAppointment> upcoming;
        List<PatientSummary> directoryPatients = new List<PatientSummary>();
        int page;
        bool compactDirectory;
        bool showDirectoryAppointments;
        /// <summary>
        /// Cleared whenever the record is cleared, so drafts never carry over to another patient.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, string>> clinicalDrafts =
            new Dictionary<string, Dictionary<string, string>>();
        int visitBannerRevision;
        // Raised when a sheet opens over another one or a sheet is dismissed.
        int sheetRevision;
        DayRow latestFeedback;
        int feedbackRevision;
        /// <summary>
        /// Leaving is blocked while a save is in progress or any sheet overlay is visible.
        /// </summary>
        internal bool CanLeave { get { return !saving && Overlay.Visibility != Visibility.Visible; } }
        public PatientWorkspace() {
            InitializeComponent();
            SizeChanged += delegate { UpdateChartIdentity(); };
            debounce.Tick += delegate { debounce.Stop(); ReadDirectory(); };
        }
        /// <summary>
        /// Calls Stop first so that the previous session's tokens are cancelled and its state
        /// cleared. An empty id opens the directory instead of a patient.
        /// </summary>
        internal void Start(ClinicApi client, DayProfile permissions, string id) {
            Stop();
            api = client; access = permissions; lifetime = new CancellationTokenSource();
            if (string.IsNullOrEmpty(id)) OpenDirectory(); else OpenPatient(id);
        }
        /// <summary>
        /// Cancels before disposing so that listeners observe the cancellation. Setting the field
        /// to null through the ref makes a second call a no-op.
        /// </summary>
        static void Cancel(ref CancellationTokenSource source) {
            if (source == null) return;
            source.Cancel(); source.Dispose(); source = null;
        }
        /// <summary>
        /// Sets ready to false first so TabChanged ignores selection changes while tabs are
        /// emptied.
        /// </summary>
        void ClearRecord() {
            ready = false;
            saving = false;
            clinicalDrafts.Clear();
            while (Overlay.Visibility == Visibility.Visible) Dismiss();
            foreach (TabItem item in Tabs.Items) item.Content = null;
            Notice.Text = "";
            ClearPatientHeader();
            VisitBanner.Children.Clear();
            VisitBanner.IsEnabled = true;
        }
        /// <summary>
        /// The debounce timer and tokens are stopped before clearing, so pending searches and loads
        /// see cancellation and do not repopulate the cleared views.
        /// </summary>
        internal void Stop() {
            debounce.Stop();
            Cancel(ref searching);
            Cancel(ref lifetime);
            ClearRecord();
            patientId = null; api = null; access = null;
            Search.Clear(); ClearDirectoryRows(); PageLabel.Text = "";
            directoryAppointments = null; upcoming = null;
        }
        /// <summary>
        /// SelectionChanged bubbles up from selectors nested inside the tabs. Only changes on Tabs
        /// itself, after the record is ready, load a tab.
        /// </summary>
        void TabChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if (e.OriginalSource != Tabs || !ready) return;
            LoadTab();
            UpdateChartIdentity();
        }
        /// <summary>
        /// The compact identity shows on the chart tab when the height is below 740 for pediatric
        /// patients, 545 for large arcades, or 780 otherwise. For example, a height of 600 shows it
        /// for a normal adult chart but not for large arcades. A height of zero, before layout,
        /// never shows it, and hiding it also unchecks it.
        /// </summary>
        internal void UpdateChartIdentity() {
            ScrollViewer scroll = ChartTab.Content as ScrollViewer;
            PatientChart chart = scroll == null ? null : scroll.Content as PatientChart;
            bool needed = ChartTab.IsSelected && chart != null
                && ActualHeight > 0 && ActualHeight < (pediatric ? 740 : chart.LargeArcades ? 545 : 780);
            CompactChartIdentity.Visibility = DashboardView.Show(needed);
            if (!needed) CompactChartIdentity.IsChecked = false;
        }
        /// <summary>
        /// Opens a full-width sheet, asks the service to open the version, and then checks that the
        /// sheet still shows this host before replacing the loading text with the snapshot.
        /// </summary>
        internal void ShowOdontogramVersion(string title, string versionId, object snapshot, string numbering,
            string dentition, object version) {
            if (!ready || !access.Can("CLINICAL_MANAGE")) return;
            RunSheet(title, async (host, cancel) => {
                host.Children.Add(Text(NativeLanguage.Text("Chargement de la version"), 14, true));
                await api.DashboardWriteAsync(HttpMethod.Post, "patients/" + Uri.EscapeDataString(patientId),
                    new { action = "open-version", versionId }, cancel);
                if (!ready || !ReferenceEquals(SheetContent.Content, host)) return;
                host.Children.Clear();
                await LoadSnapshot(host, versionId, snapshot, numbering, dentition, version, cancel);
            }, true);
        }
        /// <summary>
        /// An authorization failure only raises SessionExpired and leaves the notice unchanged. An
        /// InvalidOperationException shows its own message, and every other exception shows a
        /// generic message.
        /// </summary>
        internal void Fail(Exception ex) {
            if (ex is UnauthorizedAccessException) {
                if (SessionExpired != null) SessionExpired();
                return;
            }
            Notice.Text = ex is InvalidOperationException ? ex.Message : NativeLanguage.Text("Le service local est indisponible. Réessayez.");
        }
        internal static TextBlock Text(string value, double size = 14, bool bold = false) {
            TextBlock block = new TextBlock { Text = value, FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
            // A resource reference keeps the text colour in step with theme changes.
            block.SetResourceReference(TextBlock.ForegroundProperty, "PatientText");
            return block;
        }
        internal static Button ActionButton(string label, Action action) {
            Button button = new Button { Content = label, Margin = new Thickness(0, 2, 6, 3), MinHeight = 34 };
            button.Click += (sender, args) => action();
            return button;
        }
        /// <summary>
        /// Walks visual parents and falls back to logical parents for non-visual elements. Returns
        /// null when no PatientWorkspace is found.
        /// </summary>
        internal static PatientWorkspace Owner(DependencyObject origin) {
            while (origin != null && !(origin is PatientWorkspace)) origin = origin is Visual
                ? VisualTreeHelper.GetParent(origin) : LogicalTreeHelper.GetParent(origin);
            return origin as PatientWorkspace;
        }
        /// <summary>
        /// Updates the overview pane's billing summary, then discards the billing tab unless it
        /// holds the pane that reported the change. If that tab is selected, it is rebuilt
        /// immediately.
        /// </summary>
        internal void RefreshBilling(PatientBillingPane source, IDictionary<string, object> snapshot) {
            ScrollViewer overviewScroll = OverviewTab.Content as ScrollViewer;
            PatientCarePane care = overviewScroll == null ? null : overviewScroll.Content as PatientCarePane;
            if (care != null) care.UpdateBilling(snapshot);
            ScrollViewer host = BillingTab.Content as ScrollViewer;
            if (host == null || ReferenceEquals(host.Content, source)) return;
            BillingTab.Content = null;
            if (BillingTab.IsSelected) LoadTab();
        }
    }
}
