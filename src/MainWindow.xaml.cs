/*
 * Runs a local practice workstation from startup to shutdown. It starts the local service and
 * shows progress in three startup phases. It then handles licence activation and sign-in,
 * including first-account creation, password recovery and practice setup, before it opens the
 * workspace. Once the user is signed in, navigation requests from the side menu and from the
 * embedded desks pass through NavigateTo. NavigateTo checks permission with CanOpen and asks the
 * visible desk whether it can be left before closing it. Web modules share one NativeWebWorkspace,
 * which is created on first use and disposed when the session locks. Any desk that reports an
 * expired session calls Expired, which returns to the login screen. Async handlers re-check
 * closing, serviceFailed and opened after each await, because the window may have changed state
 * while waiting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace CyteRel.Native {
    public partial class MainWindow : Window {
        /// <summary>
        /// One label per startup phase. UpdateOpeningProgress maps service steps onto indices 0 to
        /// 2, and RenderOpeningSteps draws one line per label, so adding a label also means
        /// changing that mapping.
        /// </summary>
        static readonly string[] startupLabels = { "Préparation de votre espace", "Chargement des informations du cabinet", "Préparation de la connexion" };

        /// <summary>
        /// Owned by the window and stopped in WindowClosing; it raises the progress, licence,
        /// failure and web-stop events wired in the constructor.
        /// </summary>
        readonly LocalService service = new LocalService();
        /// <summary>
        /// Started by OpenCabinetAsync once a user is signed in, and stopped by LockWorkspace and
        /// WindowClosing.
        /// </summary>
        readonly LocalNetworkDiscovery network = new LocalNetworkDiscovery();
        /// <summary>
        /// Null until service.Start succeeds. UpdateOpeningProgress stops updating once it is set,
        /// and ShowOpeningFailure uses null to tell a failed startup from a later loss of the
        /// service.
        /// </summary>
        ClinicApi api;
        /// <summary>
        /// Permissions of the signed-in user. It is null whenever the workspace is locked, which
        /// makes CanOpen refuse every page.
        /// </summary>
        DayProfile access;
        /// <summary>
        /// Module shown in the web panel, or null when none is shown. Late results from OpenModule
        /// and WebPageFailed are dropped when this no longer matches.
        /// </summary>
        WebModule selectedModule;
        /// <summary>
        /// Set only after the web workspace confirms it may end, so that the second Close call in
        /// WindowClosing goes through.
        /// </summary>
        bool allowClose;
        /// <summary>
        /// True while a close confirmation is pending, so that repeated close attempts do not open
        /// a second confirmation.
        /// </summary>
        bool checkingClose;
        NativeWebWorkspace webWorkspace;
        /// <summary>
        /// Page that was current before a web module opened from a native page; BackFromWebClick
        /// tries to return to it.
        /// </summary>
        WorkspacePage returnPage;
        /// <summary>
        /// Cancels the pending logo request. Each RefreshBrand replaces it, so only the latest
        /// request can update the brand.
        /// </summary>
        CancellationTokenSource branding;
        /// <summary>
        /// Returned by service.Start; while true, normal sign-in is refused until the first account
        /// is created.
        /// </summary>
        bool firstRun;
        /// <summary>
        /// Set by ConfigureClick; switches the login form to creating the first account.
        /// </summary>
        bool configuring;
        /// <summary>
        /// True from the end of OpenCabinetAsync until LockWorkspace or WindowClosing; navigation
        /// and desk callbacks do nothing while it is false.
        /// </summary>
        bool opened;
        bool closing;
        /// <summary>
        /// Set once by ShowOpeningFailure and never reset in this window. Once set, login, progress
        /// and later error messages are suppressed so the failure screen stays.
        /// </summary>
        bool serviceFailed;
        /// <summary>
        /// Non-null only while the presence dialog is open; blocks a second dialog and lets
        /// LockWorkspace close it.
        /// </summary>
        TeamPresenceDialog presenceDialog;
        /// <summary>
        /// Reset token obtained by passkey verification; while set, the e-mailed code is not asked
        /// for.
        /// </summary>
        string verifiedRecoveryToken;
        /// <summary>
        /// -1 means that no phase has been drawn yet, so the first UpdateOpeningProgress call
        /// always renders the step list.
        /// </summary>
        int openingPhase = -1;

        public MainWindow() {
            InitializeComponent();
            // The practice form offers the same practice types as the practice settings; the first
            // is selected so that `PracticeClick` always finds a type.
            foreach (KeyValuePair<string, string> type in SettingsView.types) {
                ComboBoxItem item = new ComboBoxItem { Tag = type.Key };
                NativeLanguage.Bind(item, ContentControl.ContentProperty, type.Value);
                PracticeType.Items.Add(item);
            }
            PracticeType.SelectedIndex = 0;
            UpdateThemeLabel();
            Navigation.ToggleTheme += ThemeClick;
            // Picks the assistant endpoint from the current page and permissions. For example, the
            // Day page with APPOINTMENT_VIEW gives "api/assistant/agenda/chat"; any other case
            // falls back to the help context.
            Navigation.OpenAssistant += (sender, args) => {
                if (!opened || access == null || !access.Can("PRACTICE_VIEW")) {
                    return;
                }
                string context = "help";
                string title = "Aide à l’utilisation de CyteRel";
                string[] prompts = { "Comment retrouver un dossier patient ?" };
                if (Navigation.Current == WorkspacePage.Day && access.Can("APPOINTMENT_VIEW")) {
                    context = "agenda";
                    title = "Ma journée · Agenda du cabinet";
                    prompts = new[] { "Résume ma journée", "Quels changements sont prévus ?" };
                } else if (Navigation.Current == WorkspacePage.WaitingRoom && access.Can("QUEUE_VIEW")) {
                    context = "queue";
                    title = "Salle d’attente · File actuelle";
                    prompts = new[] { "Résume la file d’attente", "Quels patients attendent le plus ?" };
                }
                // The menu is collapsed before the modal dialog opens, so that it does not stay
                // expanded over the content.
                Navigation.Collapse();
                new ContextualAssistant(api, "api/assistant/" + context + "/chat", title, null, prompts, Expired) { Owner = this }.ShowDialog();
            };
            // The delivery drawer disables both the menu and the content. CloseDelivery re-enables
            // the menu, and ApplyMenuLayout re-enables the content.
            Navigation.EditDelivery += (sender, args) => {
                if (!opened || access == null || !access.Can("PRACTICE_MANAGE")) {
                    return;
                }
                Navigation.Collapse();
                DeliveryDrawer.Visibility = Visibility.Visible;
                Navigation.IsEnabled = ContentArea.IsEnabled = false;
                DeliveryForm.Open(service, api);
            };
            DeliveryForm.Closed += CloseDelivery;
            PatientDesk.SessionExpired += Expired;
            StockProducts.SessionExpired += Expired;
            // Opens the reorder page for one product directly rather than through NavigateTo, so
            // it repeats the opened, permission and leave checks itself. It relies on access being
            // set whenever opened is true.
            StockProducts.Replenish += id => {
                if (!opened || !access.Can("STOCK_VIEW") || !CanLeaveCurrentView()) {
                    return;
                }
                CloseCurrentView();
                StockDesk.Visibility = Visibility.Visible;
                Navigation.MarkCurrent(WorkspacePage.Reorder);
                StockDesk.Open(api, access, WorkspacePage.Reorder, id);
            };
            StockConfiguration.SessionExpired += Expired;
            StockDesk.SessionExpired += Expired;
            StockDesk.Navigate += page => NavigateTo(page);
            // The product is opened only if navigation succeeded; otherwise the product list is
            // not the visible desk.
            StockDesk.OpenProduct += id => {
                if (NavigateTo(WorkspacePage.Products)) {
                    StockProducts.OpenProduct(id);
                }
            };
            StockDesk.OpenCatalogue += filter => {
                if (NavigateTo(WorkspacePage.Products)) {
                    StockProducts.FilterCatalogue(filter);
                }
            };
            SettingsDesk.SessionExpired += Expired;
            SettingsDesk.Network = network;
            SettingsDesk.Navigate += page => NavigateTo(page);
            // A feedback entry opens the patient record by passing its id as patientId.
            SettingsDesk.OpenFeedbackPatient += id => NavigateTo(WorkspacePage.Patients, id);
            SettingsDesk.OpenPayroll += () => {
                if (NavigateTo(WorkspacePage.Team)) {
                    TeamDesk.ShowPayrollOnOpen();
                }
            };
            SettingsDesk.AppearanceChanged += () => UpdateThemeLabel();
            SettingsDesk.LogoSaved += () => RefreshBrand(true);
            VideoDesk.SessionExpired += Expired;
            // Both the video desk and the day view report the remote consultation count to the
            // menu badge.
            VideoDesk.CountChanged += Navigation.ShowRemoteCount;
            Day.RemoteCountChanged += Navigation.ShowRemoteCount;
            VideoDesk.Service = service;
            VideoDesk.OpenPatient = id => NavigateTo(WorkspacePage.Patients, id);
            VideoDesk.Schedule = () => {
                if (NavigateTo(WorkspacePage.Day)) {
                    Day.ScheduleRemote();
                }
            };
            // The day view passes a visit id, which becomes RequestedVisit. PatientDesk.OpenVideo
            // below passes a patient id as filterPatient, which becomes RequestedPatient instead.
            Day.OpenVideo += id => NavigateTo(WorkspacePage.Teleconsultation, id);
            PatientDesk.OpenVideo += id => {
                if (NavigateTo(WorkspacePage.Teleconsultation, filterPatient: id)) {
                    Navigation.Collapse();
                }
            };
            TeamDesk.SessionExpired += Expired;
            Day.SessionExpired += Expired;
            Day.OpenPatient += OpenFromDashboard;
            Day.OpenWaitingRoom += () => NavigateTo(WorkspacePage.WaitingRoom);
            WaitingDesk.SessionExpired += Expired;
            WaitingDesk.OpenPatient += id => NavigateTo(WorkspacePage.Patients, id);
            Day.OpenTeam += ShowTeamPresence;
            Navigation.ShowTeamPresence += ShowTeamPresence;
            Day.OpenProducts += create => NavigateTo(WorkspacePage.Products, createProduct: create);
            Day.OpenHours += () => NavigateTo(WorkspacePage.Hours);
            // The shade is shown and the menu is disabled while the day drawer is open;
            // DismissDayDrawer closes the drawer when the shade is clicked.
            Day.DrawerVisibilityChanged += visible => {
                DrawerMenuShade.Visibility = DashboardView.Show(visible);
                Navigation.IsEnabled = !visible;
            };
            Navigation.Navigate += page => NavigateTo(page);
            Navigation.LayoutChanged += ApplyMenuLayout;
            Navigation.SignOut += LogoutClick;
            Navigation.Quit += QuitClick;
            // A web service stop is reported only inside an opened workspace. WebPageFailed also
            // ignores it when no web module is shown.
            service.WebStopped += () => {
                if (opened) {
                    WebPageFailed("Le service de la page a été interrompu. Réessayez pour le relancer.");
                }
            };
            // Sets phase 0 before any service progress arrives, so that the step list is drawn
            // from the start.
            UpdateOpeningProgress(0);
            service.Progress += UpdateOpeningProgress;
            service.LicenseRequired += ShowLicense;
            // After a licence is accepted, the licence form is cleared and startup progress
            // restarts. openingPhase is reset to -1 so that phase 0 is drawn again even if it was
            // already the current phase.
            service.LicenseAccepted += () => {
                LicenseFields.Visibility = Visibility.Collapsed;
                LicenseSecret.Clear();
                LicenseCode.Clear();
                AccessMessage.Text = "";
                AccessTitle.Text = NativeLanguage.Text("Ouverture du cabinet");
                StartupProgress.Visibility = StartupDetails.Visibility = Visibility.Visible;
                openingPhase = -1;
                UpdateOpeningProgress(0);
            };
            service.Failed += ShowOpeningFailure;
        }

        /// <summary>
        /// Can be called more than once, for example after a rejected attempt. The mode choice and
        /// focus are set only on the first display, so a retry keeps the user's selection. Without
        /// online access, only the offline code mode is offered.
        /// </summary>
        void ShowLicense(string device, bool online, string message) {
            if (closing) {
                return;
            }
            bool firstShow = LicenseFields.Visibility != Visibility.Visible;
            StartupProgress.Visibility = StartupDetails.Visibility = Visibility.Collapsed;
            AccessTitle.Text = NativeLanguage.Text("Activer CyteRel");
            AccessMessage.Text = message;
            LicenseDevice.Text = device;
            LicenseFields.Visibility = Visibility.Visible;
            LicenseModes.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
            if (firstShow) {
                LicenseOnline.IsChecked = online;
                LicenseOffline.IsChecked = !online;
                if (online) {
                    LicenseEmail.Focus();
                } else {
                    LicenseCode.Focus();
                }
            }
            LicenseActivate.IsEnabled = true;
        }

        /// <summary>
        /// Online mode asks for e-mail and purchase key; offline mode asks for an activation code.
        /// Exactly one of the two field groups is visible.
        /// </summary>
        void LicenseModeChanged(object sender, RoutedEventArgs e) {
            bool online = LicenseOnline.IsChecked == true;
            LicenseAccountFields.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
            LicenseCodeFields.Visibility = online ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Loads an activation code from a file into the code box. Files larger than 4098 bytes are
        /// rejected by throwing into the same catch, so oversized and unreadable files show one
        /// message.
        /// </summary>
        void ImportLicenseClick(object sender, RoutedEventArgs e) {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "CyteRel (*.lic)|*.lic", CheckFileExists = true };
            if (dialog.ShowDialog(this) != true) {
                return;
            }
            try {
                FileInfo file = new FileInfo(dialog.FileName);
                if (file.Length > 4098) {
                    throw new IOException();
                }
                LicenseCode.Text = File.ReadAllText(dialog.FileName).Trim();
                LicenseActivate.Focus();
            } catch (Exception) {
                AccessMessage.Text = NativeLanguage.Text("Impossible de lire cette clé de licence.");
            }
        }

        /// <summary>
        /// Online activation needs both e-mail and secret; offline activation needs only the code.
        /// Values not used by the chosen mode are sent as empty strings.
        /// </summary>
        async void ActivateLicenseClick(object sender, RoutedEventArgs e) {
            bool online = LicenseOnline.IsChecked == true;
            string secret = LicenseSecret.Password.Trim();
            string email = LicenseEmail.Text.Trim();
            string code = LicenseCode.Text.Trim();
            if (online ? email.Length == 0 || secret.Length == 0 : code.Length == 0) {
                AccessMessage.Text = online ? NativeLanguage.Text("Saisissez l’e-mail et la clé reçue à l’achat.") : NativeLanguage.Text("Collez le code d’activation de ce poste.");
                return;
            }
            // On success the button stays disabled here. It is re-enabled by ShowLicense if the
            // service asks for a licence again.
            LicenseActivate.IsEnabled = false;
            AccessMessage.Text = NativeLanguage.Text("Vérification de la licence…");
            try {
                await service.ActivateLicense(online ? "online" : "offline", online ? email : "", online ? secret : "", online ? "" : code);
            } catch (Exception) {
                // After a service failure the failure screen is left as it is, instead of being
                // overwritten with a licence error.
                if (!serviceFailed) {
                    LicenseActivate.IsEnabled = true;
                    AccessMessage.Text = NativeLanguage.Text("Impossible de vérifier la licence. Rouvrez CyteRel.");
                }
            }
        }

        /// <summary>
        /// Starts the local service. If the window is closing or the service failed meanwhile, it
        /// stops there; otherwise it creates the API client and shows the login.
        /// </summary>
        async void WindowLoaded(object sender, RoutedEventArgs e) {
            try {
                firstRun = await service.Start();
                if (closing || serviceFailed) {
                    return;
                }
                StartupProgress.Visibility = Visibility.Collapsed;
                StartupDetails.IsExpanded = false;
                StartupDetails.Visibility = Visibility.Collapsed;
                // Creating the client ends progress reporting, because UpdateOpeningProgress
                // returns once api is set.
                api = new ClinicApi(service.ApiEndpoint, service.WebOrigin);
                ShowLogin();
            } catch (Exception error) {
                // Messages from OpeningException are shown as they are; any other exception gets a
                // generic restart message.
                ShowOpeningFailure(error is LocalService.OpeningException ? error.Message : "Fermez CyteRel, puis ouvrez-le à nouveau. Si le problème persiste, contactez l’assistance.");
            }
        }

        /// <summary>
        /// Steps map onto phases as follows: 0 gives phase 0, 1 and 2 give phase 1, and 3 or more
        /// give phase 2. For example, step 2 moves the bar to 2 and enters phase 1; a later step 2
        /// or 1 only moves the bar, because the phase is unchanged.
        /// </summary>
        void UpdateOpeningProgress(int step) {
            if (closing || serviceFailed || api != null) {
                return;
            }
            StartupBar.Value = step;
            int phase = step < 1 ? 0 : step < 3 ? 1 : 2;
            if (phase == openingPhase) {
                return;
            }
            openingPhase = phase;
            NativeLanguage.Bind(Status, TextBlock.TextProperty, startupLabels[phase] + "…");
            RenderOpeningSteps(false);
        }

        /// <summary>
        /// Runs only once. It locks the workspace and replaces every access form with the message.
        /// The step list is marked interrupted only when startup itself failed, that is while api
        /// is still null.
        /// </summary>
        void ShowOpeningFailure(string help) {
            if (closing || serviceFailed) {
                return;
            }
            serviceFailed = true;
            LockWorkspace();
            AccessTitle.Text = api == null ? NativeLanguage.Text("Impossible d’ouvrir le cabinet") : NativeLanguage.Text("Le cabinet est indisponible");
            AccessMessage.Text = help;
            LicenseFields.Visibility = Visibility.Collapsed;
            Status.Text = "";
            LoginFields.Visibility = Visibility.Collapsed;
            if (api == null) {
                StartupBar.Visibility = Visibility.Collapsed;
                RenderOpeningSteps(true);
            }
        }

        /// <summary>
        /// Rebuilds the step list from openingPhase. Earlier phases are done, the current one is in
        /// progress or interrupted, and later ones are waiting. For example, a failure in phase 1
        /// draws "✓", "×" and "·".
        /// </summary>
        void RenderOpeningSteps(bool failed) {
            StartupSteps.Children.Clear();
            for (int index = 0; index < startupLabels.Length; index++) {
                string state = index < openingPhase ? "Terminée" : index == openingPhase ? failed ? "Interrompue" : "En cours" : "En attente";
                TextBlock step = new TextBlock {
                    Margin = new Thickness(0, 3, 0, 3),
                    Text = (index < openingPhase ? "✓  " : index == openingPhase ? failed ? "×  " : "›  " : "·  ") + NativeLanguage.Text(startupLabels[index]),
                    FontWeight = index == openingPhase ? FontWeights.SemiBold : FontWeights.Normal
                };
                // Colours come from resource keys, so the list follows theme changes. The
                // automation name and tooltip carry the state text for screen readers.
                step.SetResourceReference(TextBlock.ForegroundProperty, index < openingPhase ? "PatientAccent" : index == openingPhase ? "PatientText" : "PatientMuted");
                AutomationProperties.SetName(step, NativeLanguage.Text(startupLabels[index]) + ", " + NativeLanguage.Text(state));
                step.ToolTip = NativeLanguage.Text(state);
                StartupSteps.Children.Add(step);
            }
        }

        /// <summary>
        /// Only InvalidOperationException and UnauthorizedAccessException messages are shown, after
        /// translation; every other error shows a generic retry message.
        /// </summary>
        static string UserMessage(Exception error) {
            if (!(error is InvalidOperationException) && !(error is UnauthorizedAccessException)) {
                return NativeLanguage.Text("Impossible de terminer cette opération. Réessayez dans un instant.");
            }
            return NativeLanguage.Text(error.Message);
        }

        /// <summary>
        /// Does nothing when the drawer is hidden, so LockWorkspace can call it without checking.
        /// ApplyMenuLayout is what re-enables ContentArea, unless the menu is overlaying it.
        /// </summary>
        void CloseDelivery() {
            if (DeliveryDrawer.Visibility != Visibility.Visible) {
                return;
            }
            DeliveryForm.Reset();
            DeliveryDrawer.Visibility = Visibility.Collapsed;
            Navigation.IsEnabled = true;
            ApplyMenuLayout();
            if (opened) {
                Navigation.DeliveryNav.Focus();
            }
        }

        /// <summary>
        /// Clicking the backdrop is ignored while the delivery form is saving, so a save in
        /// progress is not cut off.
        /// </summary>
        void CloseDeliveryBackdrop(object sender, MouseButtonEventArgs e) {
            if (!DeliveryForm.Saving) {
                CloseDelivery();
            }
        }

        /// <summary>
        /// Returns the window to the access screen. opened and access are cleared before teardown,
        /// so desk callbacks raised during teardown find the workspace closed. The web session is
        /// disposed before CloseCurrentView, so CloseCurrentView sees no web workspace. The
        /// identifier field is kept, while the password is cleared.
        /// </summary>
        void LockWorkspace() {
            ClearRecovery();
            opened = false;
            access = null;
            CloseDelivery();
            if (presenceDialog != null && presenceDialog.IsVisible) {
                presenceDialog.Close();
            }
            network.Stop();
            EndWebSession();
            CloseCurrentView();
            WaitingDesk.Stop();
            Navigation.Visibility = LimitedAccess.Visibility = Visibility.Collapsed;
            ApplyMenuLayout();
            Cancel(ref branding);
            ShowBrand(null);
            SignOut.Visibility = RegisterKey.Visibility = PracticeFields.Visibility = Visibility.Collapsed;
            Access.Visibility = Visibility.Visible;
            Password.Clear();
            Connect.IsEnabled = UseKey.IsEnabled = CreatePractice.IsEnabled = true;
        }

        /// <summary>
        /// Always locks first. After a service failure it stops, so the failure message stays. The
        /// logo is fetched only outside the first run.
        /// </summary>
        void ShowLogin() {
            LockWorkspace();
            if (serviceFailed) {
                return;
            }
            LoginFields.Visibility = Visibility.Visible;
            ConfigurePost.Visibility = firstRun ? Visibility.Visible : Visibility.Collapsed;
            AccessTitle.Text = configuring ? NativeLanguage.Text("Créer le premier compte") : NativeLanguage.Text("Connexion au cabinet");
            Connect.Content = configuring ? NativeLanguage.Text("Créer le compte") : NativeLanguage.Text("Se connecter");
            ForgotPassword.Visibility = firstRun ? Visibility.Collapsed : Visibility.Visible;
            UseKey.Visibility = configuring ? Visibility.Collapsed : Visibility.Visible;
            AccessMessage.Text = configuring ? NativeLanguage.Text("Choisissez un identifiant ou un e-mail et un mot de passe d’au moins 12 caractères.") : "";
            Status.Text = "";
            if (!firstRun) {
                RefreshBrand(false);
            }
            // Focus goes to the identifier when it is empty, otherwise to the password, so a
            // returning user only types the password.
            if (Identifier.Text.Length == 0) {
                Identifier.Focus();
                return;
            }
            Password.Focus();
        }

        /// <summary>
        /// Creating the first account is possible only during the first run, with no login in
        /// progress and no service failure.
        /// </summary>
        void ConfigureClick(object sender, RoutedEventArgs e) {
            if (!firstRun || !Connect.IsEnabled || serviceFailed) {
                return;
            }
            configuring = true;
            ShowLogin();
        }

        /// <summary>
        /// If the theme preference could not be saved, the theme still changes for this session and
        /// the user is told so.
        /// </summary>
        void ThemeClick(object sender, RoutedEventArgs e) {
            if (!NativeTheme.Toggle()) {
                Status.Text = NativeLanguage.Text("Le thème s’applique pour cette session. Windows n’a pas pu enregistrer la préférence.");
            }
            UpdateThemeLabel();
        }

        void UpdateThemeLabel() {
            string label = NativeTheme.IsDark ? "Mode clair" : "Mode sombre";
            NativeLanguage.Bind(ThemeMenu, HeaderedItemsControl.HeaderProperty, label);
            Navigation.SetThemeLabel(label);
        }

        void QuitClick(object sender, RoutedEventArgs e) {
            Close();
        }

        /// <summary>
        /// On the first run without account creation, it explains how to start and refuses.
        /// Otherwise it requires a running service and a created API client.
        /// </summary>
        bool ReadyToLogin() {
            if (firstRun && !configuring) {
                AccessMessage.Text = NativeLanguage.Text("Pour commencer, demandez au responsable du cabinet de choisir « Créer le premier compte » dans le menu Cabinet.");
                return false;
            }
            return !serviceFailed && api != null;
        }

        /// <summary>
        /// Passes the window handle and the optional identifier to the passkey sign-in. A user
        /// cancellation shows its own message, and the buttons are re-enabled in every case.
        /// </summary>
        async void PasskeyClick(object sender, RoutedEventArgs e) {
            if (!Connect.IsEnabled || !ReadyToLogin()) {
                return;
            }
            Connect.IsEnabled = UseKey.IsEnabled = false;
            AccessMessage.Text = NativeLanguage.Text("Validez la clé d’accès dans la fenêtre Windows.");
            try {
                await api.LoginWithPasskeyAsync(new WindowInteropHelper(this).EnsureHandle(), Identifier.Text.Trim());
                await CompleteLoginAsync();
            } catch (OperationCanceledException) {
                AccessMessage.Text = NativeLanguage.Text("Connexion annulée.");
            } catch (Exception error) {
                if (!serviceFailed) {
                    AccessMessage.Text = UserMessage(error);
                }
            } finally {
                Connect.IsEnabled = UseKey.IsEnabled = true;
            }
        }

        void RegisterKeyClick(object sender, RoutedEventArgs e) {
            NavigateTo(WorkspacePage.Security);
        }

        /// <summary>
        /// When creating the first account, it needs a password of at least 12 characters. It
        /// creates the account and then signs in with the same credentials. The first-run flags are
        /// cleared right after creation, so if the sign-in then fails, the normal login form is
        /// shown.
        /// </summary>
        async void LoginClick(object sender, RoutedEventArgs e) {
            if (!Connect.IsEnabled || !ReadyToLogin()) {
                return;
            }
            string identifier = Identifier.Text.Trim();
            string password = Password.Password;
            if (identifier.Length == 0 || password.Length == 0) {
                AccessMessage.Text = NativeLanguage.Text("Saisissez votre identifiant ou e-mail et votre mot de passe.");
                return;
            }
            if (configuring && password.Length < 12) {
                AccessMessage.Text = NativeLanguage.Text("Utilisez au moins 12 caractères pour votre mot de passe.");
                Password.Focus();
                return;
            }
            Connect.IsEnabled = UseKey.IsEnabled = false;
            AccessMessage.Text = configuring ? NativeLanguage.Text("Création du compte…") : NativeLanguage.Text("Connexion…");
            try {
                if (configuring) {
                    await service.CreateAccountAsync(identifier, password);
                    firstRun = configuring = false;
                    ForgotPassword.Visibility = Visibility.Visible;
                    ConfigurePost.Visibility = Visibility.Collapsed;
                    AccessTitle.Text = NativeLanguage.Text("Connexion au cabinet");
                    Connect.Content = NativeLanguage.Text("Se connecter");
                    UseKey.Visibility = Visibility.Visible;
                }
                await api.LoginAsync(identifier, password);
                Password.Clear();
                await CompleteLoginAsync();
            } catch (Exception error) {
                if (!serviceFailed) {
                    AccessMessage.Text = UserMessage(error);
                }
            } finally {
                Connect.IsEnabled = UseKey.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asks the server whether the account still needs a practice. If it does, the practice
        /// form is shown without any brand; if not, the workspace opens.
        /// </summary>
        async Task CompleteLoginAsync() {
            bool needsPractice = await api.NeedsPracticeAsync();
            if (serviceFailed || closing) {
                return;
            }
            Password.Clear();
            if (needsPractice) {
                Cancel(ref branding);
                ShowBrand(null);
                LoginFields.Visibility = Visibility.Collapsed;
                PracticeFields.Visibility = SignOut.Visibility = Visibility.Visible;
                AccessTitle.Text = NativeLanguage.Text("Configurer le cabinet");
                AccessMessage.Text = "";
                string identifier = Identifier.Text.Trim();
                // The practice e-mail is prefilled from the identifier only when it looks like an
                // address. An identifier ending in the `cyterel.invalid` domain is not offered as
                // the practice e-mail.
                PracticeEmail.Text = identifier.Contains("@") && !identifier.EndsWith("@cyterel.invalid", StringComparison.OrdinalIgnoreCase) ? identifier : "";
                PracticeName.Focus();
                return;
            }
            await OpenCabinetAsync();
        }

        /// <summary>
        /// Sends the form values and the Tag of the selected practice type, which the constructor
        /// ensures exists. Sign-out is disabled while saving, and a rejected session goes back to
        /// login.
        /// </summary>
        async void PracticeClick(object sender, RoutedEventArgs e) {
            if (!CreatePractice.IsEnabled) {
                return;
            }
            CreatePractice.IsEnabled = false;
            AccessMessage.Text = NativeLanguage.Text("Enregistrement du cabinet…");
            SignOut.IsEnabled = false;
            try {
                ComboBoxItem type = (ComboBoxItem)PracticeType.SelectedItem;
                await api.CreatePracticeAsync(PracticeName.Text.Trim(), PracticeEmail.Text.Trim(), PracticePhone.Text.Trim(), Country.Text.Trim(), Specialty.Text.Trim(), Convert.ToString(type.Tag));
                await OpenCabinetAsync();
            } catch (UnauthorizedAccessException) {
                Expired();
            } catch (Exception error) {
                if (!serviceFailed) {
                    AccessMessage.Text = UserMessage(error);
                }
            } finally {
                CreatePractice.IsEnabled = SignOut.IsEnabled = true;
            }
        }

        /// <summary>
        /// Loads the profile, then picks the interface language. The practice language comes from
        /// the client; if it is blank, it is read from the settings when the user may view the
        /// practice. Read failures keep the current language.
        /// </summary>
        async Task OpenCabinetAsync() {
            DayProfile profile = await api.DashboardProfileAsync(CancellationToken.None);
            if (closing || serviceFailed) {
                return;
            }
            string language = api.PracticeLanguage;
            if (string.IsNullOrWhiteSpace(language) && profile.Can("PRACTICE_VIEW")) {
                try {
                    object settings = await api.DashboardReadAsync("settings/get", CancellationToken.None);
                    language = new DayRow(settings).Text("interfaceLanguage");
                } catch (InvalidOperationException) {
                } catch (HttpRequestException) {
                } catch (OperationCanceledException) {
                }
            }
            if (closing || serviceFailed) {
                return;
            }
            if (!string.IsNullOrWhiteSpace(language)) {
                NativeLanguage.UsePracticeLanguage(language);
            }
            access = profile;
            opened = true;
            network.Start();
            Access.Visibility = Visibility.Collapsed;
            Navigation.Visibility = SignOut.Visibility = RegisterKey.Visibility = Visibility.Visible;
            Navigation.AssistantNav.Visibility = DashboardView.Show(access != null && access.Can("PRACTICE_VIEW"));
            Navigation.Configure(CanOpen);
            ApplyMenuLayout();
            NativeLanguage.Bind(Status, TextBlock.TextProperty, "Cabinet local");
            RefreshBrand(true);
            // Landing page order is: the day view, patients, team, products, then the first web
            // module outside the "action" group that the user may open. If none of these applies,
            // a message replaces the content.
            if (access.HasDay) {
                NavigateTo(WorkspacePage.Day);
            } else if (access.Can("PATIENT_VIEW")) {
                NavigateTo(WorkspacePage.Patients);
            } else if (access.Can("STAFF_VIEW")) {
                NavigateTo(WorkspacePage.Team);
            } else if (access.Can("STOCK_VIEW")) {
                NavigateTo(WorkspacePage.Products);
            } else {
                WebModule first = WebModule.All.FirstOrDefault(item => item.Group != "action" && CanOpen(item.Page));
                if (first != null) {
                    NavigateTo(first.Page);
                } else {
                    LimitedAccess.Text = NativeLanguage.Text("Aucun espace de travail accessible avec ce compte.");
                    LimitedAccess.Visibility = Visibility.Visible;
                    Navigation.MarkCurrent(WorkspacePage.None);
                }
            }
        }

        /// <summary>
        /// The menu becomes compact below 1024 pixels wide. The null check covers calls made during
        /// InitializeComponent, before Navigation is assigned.
        /// </summary>
        void ShellSizeChanged(object sender, SizeChangedEventArgs e) {
            if (Navigation != null) {
                Navigation.SetCompact(e.NewSize.Width < 1024);
            }
        }

        /// <summary>
        /// The column is 0 wide when the menu is hidden, 330 when expanded and not compact, and 76
        /// otherwise. For example, at 900 pixels with the menu expanded, the column is 76 and the
        /// menu overlays the content, which is disabled behind a backdrop.
        /// </summary>
        void ApplyMenuLayout() {
            bool visible = Navigation.Visibility == Visibility.Visible;
            bool overlay = visible && Navigation.Compact && Navigation.Expanded;
            MenuColumn.Width = new GridLength(!visible ? 0 : Navigation.Expanded && !Navigation.Compact ? 330 : 76);
            MenuBackdrop.Visibility = DashboardView.Show(overlay);
            ContentArea.IsEnabled = !overlay;
            AccessMenu.Visibility = DashboardView.Show(!visible);
        }

        void DismissMenu(object sender, MouseButtonEventArgs e) {
            Navigation.Collapse();
            e.Handled = true;
        }

        void DismissDayDrawer(object sender, MouseButtonEventArgs e) {
            Day.DismissDrawer();
            e.Handled = true;
        }

        /// <summary>
        /// Each visible desk can refuse to be left, and the first refusal stops the check, so later
        /// desks are not asked. The day view refuses only while it is saving.
        /// </summary>
        bool CanLeaveCurrentView() {
            if (Day.Visibility == Visibility.Visible && Day.IsSaving) {
                return false;
            }
            if (StockDesk.Visibility == Visibility.Visible && !StockDesk.CanLeave()) {
                return false;
            }
            if (WaitingDesk.Visibility == Visibility.Visible && !WaitingDesk.CanLeave()) {
                return false;
            }
            if (StockProducts.Visibility == Visibility.Visible && !StockProducts.TryLeave()) {
                return false;
            }
            if (StockConfiguration.Visibility == Visibility.Visible && !StockConfiguration.TryLeave()) {
                return false;
            }
            if (SettingsDesk.Visibility == Visibility.Visible && !SettingsDesk.CanLeave()) {
                return false;
            }
            if (TeamDesk.Visibility == Visibility.Visible && !TeamDesk.CanLeave()) {
                return false;
            }
            if (VideoDesk.Visibility == Visibility.Visible && !VideoDesk.CanLeave()) {
                return false;
            }
            return PatientDesk.Visibility != Visibility.Visible || PatientDesk.CanLeave;
        }

        /// <summary>
        /// Leaves a day-type web page and cancels the opening of any other module. Each stop is
        /// guarded by visibility, so only the visible desk is stopped, and then every desk and
        /// panel is hidden.
        /// </summary>
        void CloseCurrentView() {
            if (webWorkspace != null) {
                if (selectedModule != null && selectedModule.IsDayModule) {
                    webWorkspace.LeavePage();
                } else {
                    webWorkspace.CancelOpening();
                }
            }
            selectedModule = null;
            if (SettingsDesk.Visibility == Visibility.Visible) {
                SettingsDesk.Stop();
            }
            if (VideoDesk.Visibility == Visibility.Visible) {
                VideoDesk.Stop();
                VideoDesk.Visibility = Visibility.Collapsed;
            }
            if (TeamDesk.Visibility == Visibility.Visible) {
                TeamDesk.Stop();
            }
            if (StockDesk.Visibility == Visibility.Visible) {
                StockDesk.Stop();
            }
            if (WaitingDesk.Visibility == Visibility.Visible) {
                WaitingDesk.Leave();
            }
            if (StockProducts.Visibility == Visibility.Visible) {
                StockProducts.Stop();
            }
            if (StockConfiguration.Visibility == Visibility.Visible) {
                StockConfiguration.Stop();
            }
            StockDesk.Visibility = StockProducts.Visibility = StockConfiguration.Visibility = Visibility.Collapsed;
            WaitingDesk.Visibility = Visibility.Collapsed;
            if (Day.Visibility == Visibility.Visible) {
                Day.Stop();
            }
            if (PatientDesk.Visibility == Visibility.Visible) {
                PatientDesk.Stop();
            }
            SettingsDesk.Visibility = TeamDesk.Visibility = Day.Visibility = PatientDesk.Visibility = LimitedAccess.Visibility = WebPagePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the presence dialog modally and clears presenceDialog even if it throws.
        /// Afterwards: an expired session returns to login; an accepted dialog opens the team page
        /// when it is not already shown; otherwise the day view's team data is refreshed if the
        /// workspace is still open.
        /// </summary>
        void ShowTeamPresence() {
            if (!opened || !CanOpen(WorkspacePage.Team) || presenceDialog != null) {
                return;
            }
            TeamPresenceDialog dialog = new TeamPresenceDialog(api) { Owner = this };
            presenceDialog = dialog;
            try {
                dialog.ShowDialog();
            } finally {
                presenceDialog = null;
            }
            if (dialog.SessionExpired) {
                Expired();
                return;
            }
            if (dialog.DialogResult == true && TeamDesk.Visibility != Visibility.Visible) {
                NavigateTo(WorkspacePage.Team);
                return;
            }
            if (opened) {
                Day.RefreshTeam();
            }
        }

        /// <summary>
        /// The security page is always allowed once signed in. The native pages map to fixed
        /// permissions, and every other page defers to its web module, so an unknown page without a
        /// module is refused.
        /// </summary>
        bool CanOpen(WorkspacePage page) {
            if (access == null) {
                return false;
            }
            switch (page) {
            case WorkspacePage.Security:
                return true;
            case WorkspacePage.Patients:
                return access.Can("PATIENT_VIEW");
            case WorkspacePage.Team:
                return access.Can("STAFF_VIEW");
            case WorkspacePage.Teleconsultation:
                return access.Can("APPOINTMENT_VIEW");
            case WorkspacePage.Day:
                return access.HasDay;
            case WorkspacePage.WaitingRoom:
                return access.Can("QUEUE_VIEW");
            default:
                WebModule module = WebModule.Find(page);
                return module != null && module.CanOpen(access);
            }
        }

        /// <summary>
        /// The checks run in order: open workspace, permission, then the current view's consent.
        /// Pages go to the video, waiting room, team or patient desks; settings and document
        /// modules (hours included) go to the configuration desks; stock modules go to the stock
        /// desks; other modules go to the web panel; anything left shows the day overview.
        /// </summary>
        bool NavigateTo(WorkspacePage page, string patientId = null, bool createProduct = false, string filterPatient = null) {
            if (!opened || !CanOpen(page) || !CanLeaveCurrentView()) {
                return false;
            }
            if (page == WorkspacePage.Teleconsultation) {
                CloseCurrentView();
                Navigation.MarkCurrent(page);
                VideoDesk.Visibility = Visibility.Visible;
                VideoDesk.RequestedVisit = patientId;
                VideoDesk.RequestedPatient = filterPatient;
                VideoDesk.Start(api, access);
                return true;
            }
            if (page == WorkspacePage.WaitingRoom) {
                CloseCurrentView();
                WaitingDesk.Visibility = Visibility.Visible;
                Navigation.MarkCurrent(page);
                WaitingDesk.Open(api, access);
                return true;
            }
            if (page == WorkspacePage.Team) {
                CloseCurrentView();
                TeamDesk.Visibility = Visibility.Visible;
                Navigation.MarkCurrent(page);
                TeamDesk.Start(api, access);
                return true;
            }
            if (page == WorkspacePage.Patients) {
                CloseCurrentView();
                PatientDesk.Visibility = Visibility.Visible;
                Navigation.MarkCurrent(page);
                PatientDesk.Start(api, access, patientId);
                return true;
            }
            WebModule module = WebModule.Find(page);
            if (module != null && (module.Group == "settings" || module.Group == "document")) {
                CloseCurrentView();
                Navigation.MarkCurrent(module.MenuPage);
                // Hours belongs to the settings group but is shown by the stock configuration
                // desk. The menu marks module.MenuPage rather than the page itself.
                if (page == WorkspacePage.Hours) {
                    StockConfiguration.Visibility = Visibility.Visible;
                    StockConfiguration.Start(api, access, page);
                } else {
                    SettingsDesk.Visibility = Visibility.Visible;
                    SettingsDesk.Open(api, access, module);
                }
                return true;
            }
            if (NativeStockModule(module)) {
                CloseCurrentView();
                if (page == WorkspacePage.Products || page == WorkspacePage.NewProduct) {
                    StockProducts.Visibility = Visibility.Visible;
                    StockProducts.Start(api, access);
                    if (createProduct || page == WorkspacePage.NewProduct) {
                        StockProducts.BeginNew();
                    }
                    // A new product is opened inside the product list, so the menu marks Products
                    // for both cases.
                    page = WorkspacePage.Products;
                } else if (page == WorkspacePage.Categories || page == WorkspacePage.StockSettings) {
                    StockConfiguration.Visibility = Visibility.Visible;
                    StockConfiguration.Start(api, access, page);
                } else {
                    StockDesk.Visibility = Visibility.Visible;
                    StockDesk.Open(api, access, page, null);
                }
                Navigation.MarkCurrent(page);
                return true;
            }
            if (module != null) {
                // The return page is recorded only when coming from a native view. Going from one
                // web module to another keeps the first native page as the return target.
                if (WebPagePanel.Visibility != Visibility.Visible) {
                    returnPage = Navigation.Current;
                }
                CloseCurrentView();
                Navigation.MarkCurrent(page);
                OpenModule(module);
                return true;
            }
            // The day view is restarted only when it is not already visible; otherwise only its
            // overview is shown again.
            if (Day.Visibility != Visibility.Visible) {
                CloseCurrentView();
                Day.Visibility = Visibility.Visible;
                Day.Start(api, access);
            }
            Day.ShowOverview();
            Navigation.MarkCurrent(page);
            return true;
        }

        static bool NativeStockModule(WebModule module) {
            // Stock, "advanced" and new-product modules are shown by native desks rather than the
            // web panel.
            return module != null && (module.Group == "stock" || module.Group == "advanced" || module.Page == WorkspacePage.NewProduct);
        }

        /// <summary>
        /// Creates the shared web workspace on first use and subscribes to its events once. The
        /// local copy of the reference lets late errors be ignored after the workspace was disposed
        /// or replaced. Cancellation is silent, and reload is set by the retry button.
        /// </summary>
        async void OpenModule(WebModule module, bool reload = false) {
            selectedModule = module;
            WebPagePanel.Visibility = Visibility.Visible;
            WebPageMessage.Text = NativeLanguage.Text("Ouverture de la page…");
            ReopenWeb.Visibility = Visibility.Collapsed;
            if (webWorkspace == null) {
                webWorkspace = new NativeWebWorkspace(NativeWebHost, service);
                webWorkspace.Expired += Expired;
                webWorkspace.Failed += WebPageFailed;
                webWorkspace.LoadedPage += () => {
                    if (selectedModule != null) {
                        WebPageMessage.Text = "";
                    }
                };
            }
            NativeWebWorkspace workspace = webWorkspace;
            try {
                await workspace.OpenAsync(module, api.ActiveSession(), reload);
            } catch (OperationCanceledException) {
            } catch (UnauthorizedAccessException) {
                if (workspace == webWorkspace && opened) {
                    Expired();
                }
            } catch (Exception error) {
                if (workspace == webWorkspace && selectedModule == module && opened) {
                    WebPageFailed(UserMessage(error));
                }
            }
        }

        /// <summary>
        /// Failures are shown only while a web module is selected; the retry button then reopens
        /// that module.
        /// </summary>
        void WebPageFailed(string message) {
            if (selectedModule == null) {
                return;
            }
            WebPageMessage.Text = message;
            ReopenWeb.Visibility = Visibility.Visible;
        }

        void ReopenWebClick(object sender, RoutedEventArgs e) {
            if (opened && selectedModule != null) {
                OpenModule(selectedModule, true);
            }
        }

        /// <summary>
        /// Asks the web page to confirm ending, then re-checks that the same module is still shown.
        /// The return page is used only when it is a native view (waiting room, a page without a
        /// module, a stock module or settings) and is still allowed; otherwise the day view opens,
        /// or a prompt to use the menu.
        /// </summary>
        async void BackFromWebClick(object sender, RoutedEventArgs e) {
            WebModule module = selectedModule;
            if (!opened || module == null) {
                return;
            }
            if (webWorkspace != null && !await webWorkspace.ConfirmEndAsync()) {
                return;
            }
            if (!opened || selectedModule != module) {
                return;
            }
            CloseCurrentView();
            if (returnPage != default(WorkspacePage)
                && (returnPage == WorkspacePage.WaitingRoom || WebModule.Find(returnPage) == null || NativeStockModule(WebModule.Find(returnPage)) || WebModule.Find(returnPage).Group == "settings")
                && CanOpen(returnPage)) {
                NavigateTo(returnPage);
                return;
            }
            if (access.HasDay) {
                NavigateTo(WorkspacePage.Day);
            } else {
                LimitedAccess.Text = NativeLanguage.Text("Choisissez une rubrique dans le menu du cabinet.");
                LimitedAccess.Visibility = Visibility.Visible;
                Navigation.ShowSection(Navigation.Current);
            }
        }

        /// <summary>
        /// Disposes the shared web workspace; OpenModule creates a new one on the next use.
        /// </summary>
        void EndWebSession() {
            if (webWorkspace != null) {
                webWorkspace.Dispose();
                webWorkspace = null;
            }
        }

        void OpenFromDashboard(PatientSummary patient) {
            if (patient != null) {
                NavigateTo(WorkspacePage.Patients, patient.Id);
            }
        }

        /// <summary>
        /// A null logo shows the default emblem. When the logo data also holds readable artwork
        /// settings, vector artwork and an emblem are drawn from it; otherwise the bitmap is
        /// prepared and shown as it is. The light-surface flag picks the login background.
        /// </summary>
        void ShowBrand(BitmapSource practiceLogo, string data = null) {
            ImageSource emblem = practiceLogo;
            if (practiceLogo != null && LogoArtwork.TryRead(data, out LogoModel model, out string initials, out string label, out Color background, out Color foreground)) {
                DrawingImage artwork = LoginLogoArtwork.Create(model, initials, label, background, foreground);
                LoginArtwork.SetPracticeLogo(artwork, LogoArtwork.Backdrop(background) == Brushes.White);
                emblem = LogoArtwork.Emblem(model, background, foreground, initials);
            } else {
                BitmapSource prepared = practiceLogo == null ? null : LoginLogoBitmap.Prepare(practiceLogo);
                LoginArtwork.SetPracticeLogo(prepared, prepared != null && LoginLogoBitmap.PrefersLightSurface(prepared));
            }
            Navigation.SetBrand(emblem ?? BrandLogo.Source, NativeLanguage.Text(practiceLogo == null ? "Logo CyteRel" : "Logo du cabinet"));
        }

        /// <summary>
        /// Cancels any earlier request, so that only the latest result is applied. An unauthorised
        /// response ends the session only for a signed-in request that was not cancelled; other
        /// failures leave the brand unchanged.
        /// </summary>
        async void RefreshBrand(bool signedIn) {
            Cancel(ref branding);
            branding = new CancellationTokenSource();
            CancellationToken token = branding.Token;
            try {
                string data = await api.GetLogoAsync(signedIn, token);
                if (!token.IsCancellationRequested) {
                    ShowBrand(DecodePracticeLogo(data), data);
                }
            } catch (OperationCanceledException) {
            } catch (UnauthorizedAccessException) {
                if (signedIn && !token.IsCancellationRequested) {
                    Expired();
                }
            } catch (InvalidOperationException) {
            }
        }

        /// <summary>
        /// Accepts only data URLs of at most 60000 characters with a PNG, JPEG or WebP base64
        /// header. The image must be 1 to 1024 pixels on each side, and the decoder's MIME list
        /// must contain the declared type. For example, a PNG header over JPEG bytes returns null.
        /// </summary>
        internal static BitmapSource DecodePracticeLogo(string data) {
            if (string.IsNullOrEmpty(data) || data.Length > 60000) {
                return null;
            }
            int comma = data.IndexOf(',');
            if (comma < 0) {
                return null;
            }
            string mime;
            switch (data.Substring(0, comma)) {
            case "data:image/png;base64":
                mime = "image/png";
                break;
            case "data:image/jpeg;base64":
                mime = "image/jpeg";
                break;
            case "data:image/webp;base64":
                mime = "image/webp";
                break;
            default:
                return null;
            }
            try {
                using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(data.Substring(comma + 1)))) {
                    BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
                    BitmapFrame frame = decoder.Frames[0];
                    if (frame.PixelWidth < 1 || frame.PixelWidth > 1024 || frame.PixelHeight < 1 || frame.PixelHeight > 1024 || Array.IndexOf(decoder.CodecInfo.MimeTypes.Split(','), mime) < 0) {
                        return null;
                    }
                    // The frame is copied and frozen before the stream is disposed, so that the
                    // bitmap stays usable afterwards.
                    WriteableBitmap bitmap = new WriteableBitmap(frame);
                    bitmap.Freeze();
                    return bitmap;
                }
            } catch (FormatException) {
                return null;
            } catch (NotSupportedException) {
                return null;
            } catch (IOException) {
                return null;
            } catch (COMException) {
                return null;
            } catch (ArgumentException) {
                return null;
            }
        }

        /// <summary>
        /// Cancels, disposes and clears the source, so the field can be passed again or replaced
        /// safely.
        /// </summary>
        static void Cancel(ref CancellationTokenSource pending) {
            if (pending == null) {
                return;
            }
            pending.Cancel();
            pending.Dispose();
            pending = null;
        }

        /// <summary>
        /// ShowLogin clears the access message, so the expiry notice is set after it.
        /// </summary>
        void Expired() {
            ShowLogin();
            AccessMessage.Text = NativeLanguage.Text("Votre session a expiré. Reconnectez-vous.");
        }

        /// <summary>
        /// Stops if the current view or the web page refuses to end. Otherwise it locks first and
        /// hides the login form during the server call, then shows the login whether the logout
        /// succeeded or not.
        /// </summary>
        async void LogoutClick(object sender, RoutedEventArgs e) {
            if (!CanLeaveCurrentView()) {
                return;
            }
            if (webWorkspace != null && !await webWorkspace.ConfirmEndAsync()) {
                return;
            }
            LockWorkspace();
            LoginFields.Visibility = Visibility.Collapsed;
            try {
                await api.LogoutAsync();
                ShowLogin();
            } catch (Exception error) {
                ShowLogin();
                AccessMessage.Text = UserMessage(error);
            }
        }

        /// <summary>
        /// An open delivery drawer captures the keys and only Escape closes it; nothing else is
        /// handled while the web panel is shown. The patient and waiting desks handle keys next,
        /// and Escape finally collapses an expanded menu.
        /// </summary>
        void WindowKeyDown(object sender, KeyEventArgs e) {
            if (DeliveryDrawer.Visibility == Visibility.Visible) {
                if (e.Key == Key.Escape && !DeliveryForm.Saving) {
                    CloseDelivery();
                    e.Handled = true;
                }
                return;
            }
            if (WebPagePanel.Visibility == Visibility.Visible) {
                return;
            }
            if (PatientDesk.Visibility == Visibility.Visible && PatientDesk.HandleKey(e)) {
                return;
            }
            if (WaitingDesk.Visibility == Visibility.Visible && WaitingDesk.HandleKey(e)) {
                return;
            }
            if (opened && e.Key == Key.Escape && Navigation.Expanded && (Navigation.Compact || Navigation.IsKeyboardFocusWithin)) {
                Navigation.Collapse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// e.Cancel is set before any await, because after the await it no longer affects this
        /// close. After the web page confirms, allowClose is set and Close runs again through the
        /// dispatcher. That second pass skips the confirmation and tears the window down.
        /// </summary>
        async void WindowClosing(object sender, CancelEventArgs e) {
            if (DeliveryForm.Saving || !CanLeaveCurrentView()) {
                e.Cancel = true;
                return;
            }
            if (!allowClose && webWorkspace != null) {
                e.Cancel = true;
                if (checkingClose) {
                    return;
                }
                checkingClose = true;
                try {
                    if (await webWorkspace.ConfirmEndAsync()) {
                        allowClose = true;
                        await Dispatcher.InvokeAsync(Close);
                    }
                } finally {
                    checkingClose = false;
                }
                return;
            }
            // closing is set first so that handlers raised during teardown return early. The API
            // client is disposed before the local service is stopped.
            closing = true;
            opened = false;
            network.Stop();
            EndWebSession();
            CloseCurrentView();
            Cancel(ref branding);
            WaitingDesk.Stop();
            if (api != null) {
                api.Dispose();
            }
            service.Stop();
        }

        /// <summary>
        /// Drops any passkey-verified token along with the typed code and password, so a later
        /// recovery starts over.
        /// </summary>
        void ClearRecovery() {
            verifiedRecoveryToken = null;
            RecoveryCode.Clear();
            RecoveryPassword.Clear();
            RecoveryFields.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Recovery is refused during the first run and while a login is in progress. The passkey
        /// option is shown only where Windows passkeys are supported.
        /// </summary>
        void ForgotPasswordClick(object sender, RoutedEventArgs e) {
            if (!Connect.IsEnabled || !ReadyToLogin() || firstRun) {
                return;
            }
            Password.Clear();
            LoginFields.Visibility = Visibility.Collapsed;
            RecoveryIdentifier.Text = Identifier.Text.Trim();
            RecoveryFields.Visibility = RecoveryRequestFields.Visibility = Visibility.Visible;
            RecoveryPasswordFields.Visibility = Visibility.Collapsed;
            RecoveryKey.Visibility = WindowsPasskeys.IsSupported ? Visibility.Visible : Visibility.Collapsed;
            AccessTitle.Text = NativeLanguage.Text("Mot de passe oublié ?");
            AccessMessage.Text = "";
            RecoveryIdentifier.Focus();
        }

        /// <summary>
        /// With a passkey-verified token, the e-mail code field is hidden and focus goes straight
        /// to the new password.
        /// </summary>
        void EnterRecoveryCode(string notice) {
            RecoveryRequestFields.Visibility = Visibility.Collapsed;
            RecoveryPasswordFields.Visibility = Visibility.Visible;
            EmailCodeFields.Visibility = verifiedRecoveryToken == null ? Visibility.Visible : Visibility.Collapsed;
            AccessMessage.Text = NativeLanguage.Text(notice);
            if (verifiedRecoveryToken == null) {
                RecoveryCode.Focus();
                return;
            }
            RecoveryPassword.Focus();
        }

        void AlreadyHaveCodeClick(object sender, RoutedEventArgs e) {
            EnterRecoveryCode("");
        }

        /// <summary>
        /// The form stays disabled during the request. The code step is shown only if the recovery
        /// form is still visible, since the user may have cancelled in the meantime.
        /// </summary>
        async void SendRecoveryClick(object sender, RoutedEventArgs e) {
            string identifier = RecoveryIdentifier.Text.Trim();
            if (identifier.Length == 0) {
                RecoveryIdentifier.Focus();
                return;
            }
            RecoveryFields.IsEnabled = false;
            try {
                await api.RequestRecoveryAsync(identifier);
                if (RecoveryFields.IsVisible) {
                    EnterRecoveryCode("Si ce compte possède une adresse e-mail, un code valable une heure y sera envoyé.");
                }
            } catch (Exception error) {
                AccessMessage.Text = UserMessage(error);
            } finally {
                RecoveryFields.IsEnabled = true;
            }
            if (RecoveryPasswordFields.IsVisible) {
                RecoveryCode.Focus();
            }
        }

        /// <summary>
        /// Runs the passkey check in reset mode and requires a resetToken in the result. The
        /// identifier returned by the server replaces the typed one and is shown as the message.
        /// </summary>
        async void RecoveryKeyClick(object sender, RoutedEventArgs e) {
            RecoveryFields.IsEnabled = false;
            try {
                IDictionary<string, object> result = await api.UsePasskeyAsync(new WindowInteropHelper(this).EnsureHandle(), false, RecoveryIdentifier.Text.Trim(), true);
                if (!RecoveryFields.IsVisible) {
                    return;
                }
                verifiedRecoveryToken = ClinicApi.Field(result, "resetToken");
                if (string.IsNullOrEmpty(verifiedRecoveryToken)) {
                    throw new InvalidOperationException("La vérification a échoué.");
                }
                RecoveryIdentifier.Text = ClinicApi.Field(result, "identifier");
                EnterRecoveryCode("");
                AccessMessage.Text = RecoveryIdentifier.Text;
            } catch (OperationCanceledException) {
                AccessMessage.Text = NativeLanguage.Text("Connexion annulée.");
            } catch (Exception error) {
                AccessMessage.Text = UserMessage(error);
            } finally {
                RecoveryFields.IsEnabled = true;
            }
            if (RecoveryPasswordFields.IsVisible) {
                RecoveryPassword.Focus();
            }
        }

        /// <summary>
        /// A passkey-verified token takes priority over a typed code. The 12-character minimum
        /// matches account creation. On success, the identifier is copied back to the login form.
        /// </summary>
        async void ApplyRecoveryClick(object sender, RoutedEventArgs e) {
            string token = verifiedRecoveryToken ?? RecoveryCode.Text.Trim();
            if (token.Length == 0) {
                RecoveryCode.Focus();
                return;
            }
            if (RecoveryPassword.Password.Length < 12) {
                AccessMessage.Text = NativeLanguage.Text("Utilisez au moins 12 caractères pour votre mot de passe.");
                RecoveryPassword.Focus();
                return;
            }
            RecoveryFields.IsEnabled = false;
            try {
                await api.ResetPasswordAsync(token, RecoveryPassword.Password);
                if (!RecoveryFields.IsVisible) {
                    return;
                }
                Identifier.Text = RecoveryIdentifier.Text.Trim();
                ShowLogin();
                AccessMessage.Text = NativeLanguage.Text("Votre mot de passe a été modifié. Vous pouvez vous connecter.");
            } catch (Exception error) {
                AccessMessage.Text = UserMessage(error);
            } finally {
                RecoveryFields.IsEnabled = true;
            }
        }

        /// <summary>
        /// ShowLogin calls LockWorkspace, which clears the recovery fields and any verified token.
        /// </summary>
        void CancelRecoveryClick(object sender, RoutedEventArgs e) {
            ShowLogin();
        }
    }
}
