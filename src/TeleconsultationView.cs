/*
 * Lists the practice's remote appointments and runs a video call for the selected one through a
 * TeleconsultationMedia helper, which is given the Dispatcher and Receive as its event callback.
 * Documents shared during the call are kept in memory and can later be archived with the visit.
 * Start has to come first: it resets through Stop, stores the client and profile, opens a
 * cancellation session and calls Load, which fills VisitList. Selecting a visit fills the room
 * panel, JoinClick creates the helper, and EndCall disposes it. The session token is checked after
 * awaits, so work begun before Stop or a new Start leaves the reset view alone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CyteRel.Native
{
    public partial class TeleconsultationView : UserControl
    {
        /// <summary>
        /// A document shared during a call, sent or received; its bytes stay in memory until the
        /// view is stopped or another visit is opened, so it can still be archived after the call.
        /// </summary>
        sealed class SharedFile
        {
            public string ShareId { get; set; }
            public string Name { get; set; }
            public string Kind { get; set; }
            public byte[] Data { get; set; }
            public bool Archived { get; set; }
            /// <summary>
            /// This is the read-only inverse of Archived. SharedFile raises no change
            /// notifications, so ArchiveClick calls Items.Refresh to make the list show the new
            /// state.
            /// </summary>
            public bool CanArchive { get { return !Archived; } }
            public string Label { get { return Name + NativeLanguage.Text(Kind == "sent" ? " · envoyé" : " · reçu") + (Archived ? NativeLanguage.Text(" · archivé") : ""); } }
        }

        // Command lines are serialized with a 9 MiB limit; base64 makes a file a third larger.
        const int ShareLimit = 6 * 1024 * 1024;
        public event Action SessionExpired;
        internal event Action<int> CountChanged;
        internal LocalService Service { get; set; }
        internal Action<string> OpenPatient { get; set; }
        internal Action Schedule { get; set; }
        /// <summary>
        /// The appointment to open once the list is loaded; it follows the selection afterwards so
        /// a refresh keeps the open visit.
        /// </summary>
        internal string RequestedVisit { get; set; }
        /// <summary>
        /// When set, only this patient's remote visits are listed.
        /// </summary>
        internal string RequestedPatient { get; set; }
        readonly ObservableCollection<SharedFile> shared = new ObservableCollection<SharedFile>();
        ClinicApi api;
        DayProfile access;
        /// <summary>
        /// A new source is created on each Start and cancelled in Stop. Load and ArchiveClick
        /// capture its token, so their late continuations can tell they belong to an earlier
        /// session.
        /// </summary>
        CancellationTokenSource session;
        TeleconsultationMedia media;
        AgendaVisit current;
        /// <summary>
        /// This flag blocks a second archive and any leaving. It is cleared in ArchiveClick's
        /// finally and in Stop.
        /// </summary>
        bool archiving;

        public TeleconsultationView()
        {
            InitializeComponent();
            // The same collection stays bound for the control's lifetime. Stop and VisitSelected
            // clear it rather than replace it, so the binding stays intact.
            SharedList.ItemsSource = shared;
        }

        internal void Start(ClinicApi client, DayProfile profile)
        {
            // Stopping first means a repeated Start ends any running call and cancels the previous
            // session's pending reads.
            Stop();
            api = client; access = profile;
            session = new CancellationTokenSource();
            Heading.Text = NativeLanguage.Text(RequestedPatient == null ? "Visioconsultations" : "Visioconsultations du patient");
            ScheduleButton.Visibility = DashboardView.Show(Schedule != null && access.Can("APPOINTMENT_MANAGE"));
            Load();
        }

        internal void Stop()
        {
            EndCall();
            // Cancel comes before Dispose, so a pending Load or archive holding the old token sees
            // cancellation and returns without touching the view.
            if (session != null) { session.Cancel(); session.Dispose(); session = null; }
            api = null; access = null; current = null; archiving = false;
            shared.Clear();
            VisitList.ItemsSource = null;
            Room.Visibility = Visibility.Collapsed;
            CallState.Text = "";
            Note("", false);
        }

        /// <summary>
        /// A running call asks before it is left, and a running archive keeps the view open.
        /// </summary>
        internal bool CanLeave()
        {
            if (archiving) { Note(NativeLanguage.Text("Archivage en cours…"), false); return false; }
            // With no call running, this returns true at once. Otherwise a Yes/No box defaulting
            // to No decides, and the call itself is not ended here.
            return media == null || MessageBox.Show(Window.GetWindow(this), NativeLanguage.Text("Quitter la visioconsultation en cours ?"),
                NativeLanguage.Text("Visioconsultation"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        async void Load()
        {
            // A Load before Start, or after Stop, does nothing.
            if (session == null) return;
            var token = session.Token;
            Note(NativeLanguage.Text("Chargement des visioconsultations…"), false);
            try
            {
                // Remote visits are the agenda's appointments in the remote mode, read as the day
                // view reads them: in the practice's zone (UTC when unknown), one per appointment,
                // so the count matches the one the day view reports.
                string zoneId = access.Can("PRACTICE_VIEW") ? new DayRow(await api.DashboardReadAsync("practices/me", token)).Text("timeZone") : "";
                TimeZoneInfo zone;
                try { zone = PracticeClock.Find(zoneId); } catch (TimeZoneNotFoundException) { zone = TimeZoneInfo.Utc; }
                var rows = DayRow.List(await api.DashboardReadAsync("appointments", token));
                if (token.IsCancellationRequested) return;
                // Grouping by Id keeps only the first row per id, so a response with rows a, a, b
                // gives two visits, a and b, then sorted by local start.
                var remote = rows.GroupBy(row => row.Id).Select(group => group.First()).Where(row => row.Text("consultationType") == "remote")
                    .Select(row => new AgendaVisit(row, zone, null)).OrderBy(visit => visit.LocalStart).ToList();
                // The count reported covers every remote visit, before the patient filter below.
                // For example, five remote visits with two for the requested patient still report
                // five.
                if (CountChanged != null) CountChanged(remote.Count);
                List<AgendaVisit> visits = RequestedPatient == null ? remote : remote.Where(visit => visit.Data.Text("patientId") == RequestedPatient).ToList();
                VisitList.ItemsSource = visits;
                Note(visits.Count > 0 ? "" : NativeLanguage.Text(RequestedPatient == null ? "Aucune visioconsultation prévue." : "Aucune visioconsultation pour ce patient."), false);
                // Selecting the requested visit raises VisitSelected, which opens its room. If the
                // id is absent, nothing is selected.
                AgendaVisit requested = visits.FirstOrDefault(visit => visit.Data.Id == RequestedVisit);
                if (requested != null) VisitList.SelectedItem = requested;
            }
            catch (OperationCanceledException) { }
            catch (UnauthorizedAccessException) { if (!token.IsCancellationRequested && SessionExpired != null) SessionExpired(); }
            catch (Exception ex) { if (!token.IsCancellationRequested) Note(ex.Message, true); }
        }

        void RefreshClick(object sender, RoutedEventArgs e) { Load(); }

        void ScheduleClick(object sender, RoutedEventArgs e) { if (Schedule != null) Schedule(); }

        void PatientClick(object sender, RoutedEventArgs e)
        {
            if (current != null && OpenPatient != null) OpenPatient(current.Data.Text("patientId"));
        }

        /// <summary>
        /// The open visit stays put during a call; a reload that clears the selection keeps it too.
        /// </summary>
        void VisitSelected(object sender, SelectionChangedEventArgs e)
        {
            AgendaVisit visit = VisitList.SelectedItem as AgendaVisit;
            // During a call the selection is ignored, which backs up InCall disabling the list.
            if (visit == null || media != null) return;
            // Choosing a different visit drops its shared files, unarchived bytes included, along
            // with the remote image and state. Reselecting the same id keeps them.
            if (current == null || current.Data.Id != visit.Data.Id) { shared.Clear(); RemoteVideo.Source = null; CallState.Text = ""; }
            current = visit;
            RequestedVisit = visit.Data.Id;
            VisitLabel.Text = visit.Description;
            // Cancelled visits can still be opened and viewed, but not joined.
            JoinButton.IsEnabled = !visit.Cancelled;
            PatientButton.Visibility = DashboardView.Show(OpenPatient != null && access.Can("PATIENT_VIEW") && visit.Data.Text("patientId").Length > 0);
            Room.Visibility = Visibility.Visible;
        }

        void JoinClick(object sender, RoutedEventArgs e)
        {
            if (current == null || media != null || api == null) return;
            try
            {
                // An UnauthorizedAccessException from any step in this block ends the half-started
                // call and raises SessionExpired.
                string token = api.ActiveSession();
                // The helper is stored before Send, so if Send throws, EndCall in the catch
                // disposes it.
                media = new TeleconsultationMedia(Dispatcher, Receive);
                // The helper joins the visit's room through the local service, with the session's
                // bearer token.
                media.Send(new { type = "join", visit = current.Data.Id, api = Service.ApiEndpoint.AbsoluteUri, token });
                InCall(true);
                CallState.Text = NativeLanguage.Text("Connexion à la salle…");
                Note("", false);
            }
            catch (UnauthorizedAccessException) { EndCall(); if (SessionExpired != null) SessionExpired(); }
            catch (Exception ex) { EndCall(); Note(ex.Message, false); }
        }

        void LeaveClick(object sender, RoutedEventArgs e)
        {
            EndCall();
            CallState.Text = NativeLanguage.Text("La visioconsultation est terminée.");
        }

        /// <summary>
        /// Helper events: "frame" carries the remote image as base64 JPEG, "document" a file the
        /// patient shared ({shareId, name, data}), "ended" the end of the call by the other side,
        /// "error" a message after which the helper is gone.
        /// </summary>
        void Receive(string type, object value)
        {
            // Unknown event types are ignored.
            switch (type)
            {
                case "frame":
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes the frame during EndInit, and Freeze makes the bitmap
                    // immutable before it replaces the shown image.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = new MemoryStream(Convert.FromBase64String(value as string ?? ""));
                    image.EndInit();
                    image.Freeze();
                    RemoteVideo.Source = image;
                    // The first frame clears the "Connexion à la salle…" text set by JoinClick.
                    CallState.Text = "";
                    break;
                case "document":
                    DayRow row = new DayRow(value);
                    // The helper's shareId is kept, and Kind "received" both picks the label
                    // suffix and is sent when archiving.
                    shared.Add(new SharedFile { ShareId = row.Text("shareId"), Name = row.Text("name"), Kind = "received", Data = Convert.FromBase64String(row.Text("data")) });
                    break;
                case "ended":
                    EndCall();
                    CallState.Text = NativeLanguage.Text("La visioconsultation est terminée.");
                    break;
                case "error":
                    EndCall();
                    // After an error the helper is disposed, and the message shows without a retry
                    // button.
                    Note(value as string, false);
                    break;
            }
        }

        void ShareClick(object sender, RoutedEventArgs e)
        {
            if (media == null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = NativeLanguage.Text("Partager un document"), CheckFileExists = true };
            // media is checked again because the call may have ended while the modal dialog was
            // open.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true || media == null) return;
            try
            {
                // The limit is 6,291,456 bytes. In base64 that becomes 8,388,608 characters, which
                // is 8 MiB and under the 9 MiB line limit.
                if (new FileInfo(dialog.FileName).Length > ShareLimit) throw new InvalidOperationException(NativeLanguage.Text("Choisissez un document de 6 Mo maximum."));
                // "N" formats the Guid as 32 hex digits without dashes, giving a fresh share id
                // for each sent file.
                SharedFile file = new SharedFile { ShareId = Guid.NewGuid().ToString("N"), Name = Path.GetFileName(dialog.FileName), Kind = "sent", Data = File.ReadAllBytes(dialog.FileName) };
                // Sending comes before Add, so a file that fails to send never appears in the
                // list.
                media.Send(new { type = "share", shareId = file.ShareId, name = file.Name, data = Convert.ToBase64String(file.Data) });
                shared.Add(file);
            }
            catch (Exception ex) { Note(ex.Message, false); }
        }

        async void ArchiveClick(object sender, RoutedEventArgs e)
        {
            SharedFile file = ((FrameworkElement)sender).DataContext as SharedFile;
            // A file already archived, a running archive, no open visit or a stopped view each
            // make the click do nothing.
            if (file == null || file.Archived || archiving || current == null || session == null) return;
            var token = session.Token;
            // The token and visit id are captured before the await, so the upload stays tied to
            // the visit and session it started under.
            string visit = current.Data.Id;
            // Disabling the list blocks further archive clicks until the finally block re-enables
            // it.
            archiving = true; SharedList.IsEnabled = false;
            Note(NativeLanguage.Text("Archivage du document…"), false);
            try
            {
                using (MemoryStream stream = new MemoryStream(file.Data))
                    await api.ArchiveConsultationFile(visit, file.ShareId, file.Kind, file.Name, stream, token);
                // After Stop or a new Start, the result is dropped and the file is not marked
                // archived.
                if (token.IsCancellationRequested) return;
                file.Archived = true;
                SharedList.Items.Refresh();
                Note(NativeLanguage.Text("Le document est archivé avec la visioconsultation."), false);
            }
            catch (OperationCanceledException) { }
            catch (UnauthorizedAccessException) { if (!token.IsCancellationRequested && SessionExpired != null) SessionExpired(); }
            catch (Exception ex) { if (!token.IsCancellationRequested) Note(ex.Message, false); }
            finally { archiving = false; SharedList.IsEnabled = true; }
        }

        /// <summary>
        /// Disposing closes the helper's input, which ends the call on its side.
        /// </summary>
        void EndCall()
        {
            // A null media is the "no call" state tested by JoinClick, ShareClick, CanLeave and
            // VisitSelected.
            if (media != null) { media.Dispose(); media = null; }
            RemoteVideo.Source = null;
            InCall(false);
        }

        void InCall(bool running)
        {
            JoinButton.Visibility = DashboardView.Show(!running);
            LeaveButton.Visibility = ShareButton.Visibility = DashboardView.Show(running);
            // Locking the list keeps the selected visit fixed for the whole call.
            VisitList.IsEnabled = !running;
        }

        void Note(string text, bool retry)
        {
            // Empty or null text hides the notice bar.
            Notice.Text = text ?? "";
            NoticeBar.Visibility = DashboardView.Show(Notice.Text.Length > 0);
            // Only Load's failures pass true here, so the retry button appears just for list
            // loading errors.
            RetryButton.Visibility = DashboardView.Show(retry);
        }
    }
}
