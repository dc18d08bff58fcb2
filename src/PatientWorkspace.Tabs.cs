/*
 * Opens a patient record in the workspace, builds each tab's pane on first view, runs modal sheets
 * and wires their save buttons. OpenPatient cancels the previous record's work, replaces lifetime,
 * fetches the patient, then sets ready and builds the selected tab. The async paths capture
 * lifetime.Token (or receive a token) up front, so results and errors that arrive after another
 * record opens are dropped silently. A tab is built only while its Content is null, and a retry
 * clears Content to rebuild it. Save handlers share the saving flag and the CloseSheet button.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native
{
    public partial class PatientWorkspace : UserControl
    {
        /// <summary>
        /// UpdateLayout makes the tab switch take effect before OverviewTab.Content is inspected;
        /// open runs only if the overview pane already exists as a ScrollViewer wrapping a
        /// PatientCarePane, otherwise nothing happens.
        /// </summary>
        async void Details(Func<PatientCarePane, Task> open)
        {
            // Captured before any await, so a failure after a newer record has replaced lifetime
            // is not reported.
            var token = lifetime.Token;
            try
            {
                Tabs.SelectedItem = OverviewTab;
                Tabs.UpdateLayout();
                if (OverviewTab.Content is ScrollViewer scroll && scroll.Content is PatientCarePane care)
                    await open(care);
            }
            catch (Exception ex) { if (!token.IsCancellationRequested) Fail(ex); }
        }

        internal async void OpenPatient(string id)
        {
            // The order matters: pending search and debounce stop, and the old lifetime is
            // cancelled so its outstanding loads go quiet before a fresh source is created for
            // this record.
            Cancel(ref searching);
            debounce.Stop();
            Cancel(ref lifetime);
            lifetime = new CancellationTokenSource();
            var token = lifetime.Token;
            ClearRecord();
            patientId = id;
            Directory.Visibility = Visibility.Collapsed;
            Profile.Visibility = Visibility.Visible;
            Notice.Text = NativeLanguage.Text("Ouverture du dossier…");
            // Tabs are shown or hidden per permission on every open, because the previous record
            // may have been opened under the same session with different visibility.
            ChartTab.Visibility = DashboardView.Show(access.Can("CLINICAL_MANAGE"));
            BillingTab.Visibility = DashboardView.Show(access.Can("BILLING_MANAGE"));
            Tabs.SelectedIndex = 0;
            try
            {
                var patient = await api.GetPatientAsync(id, token);
                // A newer OpenPatient may have cancelled this token during the fetch; returning
                // keeps a stale patient from overwriting the header.
                if (token.IsCancellationRequested) return;
                SetPatientHeader(patient);
                // ready gates LoadTab, so tab selections made before the fetch finishes build
                // nothing; the explicit LoadTab call then builds the tab selected at index 0.
                ready = true;
                Notice.Text = "";
                LoadTab();
                LoadVisitBanner(id, token);
                LoadFeedback(id, token);
            }
            catch (Exception exception)
            {
                // The retry control appears only for real failures, not for loads abandoned by
                // opening another record.
                if (!token.IsCancellationRequested) { Fail(exception); RetryPatient.Visibility = Visibility.Visible; }
            }
        }

        /// <summary>
        /// Builds a fresh PatientChart for one saved version inside the caller's panel; unlike
        /// LoadTab, its Show callback writes Notice without checking cancellation.
        /// </summary>
        async System.Threading.Tasks.Task LoadSnapshot(StackPanel content, string versionId,
            object snapshot, string numbering, string dentition, object version, CancellationToken token)
        {
            void Show(string m) { Notice.Text = m; }
            var chart = new PatientChart(api, patientId, Show)
            { PediatricRecord = pediatric };
            content.Children.Add(chart);
            await chart.LoadSnapshotAsync(versionId, snapshot, numbering, dentition, version, token);
        }

        async void LoadTab()
        {
            var tab = Tabs.SelectedItem as TabItem;
            // Reopening an already-built tab is instant: never re-fetch.
            if (!ready || tab == null || tab.Content != null) return;
            // Every pane built here shares this record's token, so all of them stop reporting once
            // another record opens.
            var token = lifetime.Token;
            void Show(string m) { if (!token.IsCancellationRequested) Notice.Text = m; }
            // The panes call this when the session has expired; it is reported only while this
            // record is still open and a handler is set.
            Action reload = () => { if (!token.IsCancellationRequested && SessionExpired != null) SessionExpired(); };
            StackPanel content;
            Func<CancellationToken, Task> loadPane;
            if (tab == OverviewTab)
            {
                var care = new PatientCarePane(api, patientId, access, Show, reload);
                content = care; loadPane = care.LoadAsync;
            }
            else if (tab == ChartTab && access.Can("CLINICAL_MANAGE"))
            {
                var chart = new PatientChart(api, patientId, Show) { PediatricRecord = pediatric };
                content = chart; loadPane = chart.LoadAsync;
            }
            else if (tab == FilesTab)
            {
                var files = new PatientFilesPane(this, api, patientId, access, Show, reload, null, false);
                content = files; loadPane = files.LoadAsync;
            }
            else if (tab == BillingTab)
            {
                var billing = new PatientBillingPane(api, patientId, access, Show, reload);
                content = billing; loadPane = billing.LoadAsync;
            }
            else return;
            var scroll = new ScrollViewer
            { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // The chart gets its padding on the ScrollViewer plus a dedicated style; other panes
            // get the margin on their own content.
            if (tab == ChartTab)
            {
                scroll.Padding = new Thickness(12);
                scroll.SetResourceReference(FrameworkElement.StyleProperty, "ChartScrollViewer");
            }
            else content.Margin = new Thickness(12);
            // Content is assigned before loading starts, so a repeat call for the same tab returns
            // at the guard instead of building a second pane.
            tab.Content = scroll;
            try { await loadPane(token); }
            catch (Exception exception)
            {
                if (!token.IsCancellationRequested)
                {
                    Fail(exception);
                    // Clearing Content reopens the guard; LoadTab then rebuilds whichever tab is
                    // selected at click time.
                    content.Children.Add(ActionButton(NativeLanguage.Text("Réessayer"), () => { tab.Content = null; LoadTab(); }));
                }
            }
        }

        /// <summary>
        /// The loading text is visible while build runs. UnauthorizedAccessException goes to Fail
        /// with no retry. An InvalidOperationException shows its own message and other errors a
        /// generic one, both with a retry that dismisses and reruns the whole sheet.
        /// </summary>
        internal async void RunSheet(string title, Func<StackPanel, CancellationToken, Task> build, bool fullWidth = false)
        {
            var content = new StackPanel();
            var token = lifetime.Token;
            var loading = Text(NativeLanguage.Text("Chargement…"), 14, false);
            content.Children.Add(loading);
            Present(title, content, fullWidth);
            try
            {
                await build(content, token);
            }
            catch (UnauthorizedAccessException exception)
            {
                if (!token.IsCancellationRequested) Fail(exception);
            }
            catch (Exception exception)
            {
                if (!token.IsCancellationRequested)
                {
                    content.Children.Add(Text(exception is InvalidOperationException ? exception.Message
                        : NativeLanguage.Text("Impossible de charger les données."), 14, false));
                    content.Children.Add(ActionButton(NativeLanguage.Text("Réessayer"), () => { Dismiss(); RunSheet(title, build, fullWidth); }));
                }
            }
            finally
            {
                // Runs on every outcome, including cancellation, so the loading text never
                // lingers.
                content.Children.Remove(loading);
            }
        }

        /// <summary>
        /// The saving flag blocks a second click until the first save settles. success runs only
        /// after the finally block has re-enabled the form and close button.
        /// </summary>
        RoutedEventHandler SaveHandler(StackPanel form, TextBlock error, Func<Task> save, Action success, CancellationToken token)
        {
            return async (sender, e) =>
            {
                if (saving || token.IsCancellationRequested) return;
                saving = true;
                form.IsEnabled = false;
                CloseSheet.IsEnabled = false;
                error.Text = "";
                bool saved = false;
                try
                {
                    await save();
                    saved = true;
                }
                catch (UnauthorizedAccessException exception)
                {
                    if (!token.IsCancellationRequested) Fail(exception);
                }
                catch (Exception exception)
                {
                    if (!token.IsCancellationRequested)
                        error.Text = exception is InvalidOperationException ? exception.Message
                            : NativeLanguage.Text("Impossible d’enregistrer. Réessayez.");
                }
                finally
                {
                    saving = false;
                    CloseSheet.IsEnabled = true;
                    form.IsEnabled = true;
                }
                // success is skipped when the record changed during the save, so it never acts on
                // a replaced record.
                if (saved && !token.IsCancellationRequested) success();
            };
        }

        void PortalSessionsRevoked()
        {
            Dismiss();
            Notice.Text = NativeLanguage.Text("Sessions du portail révoquées.");
        }

        async Task<string> SavePatientAsync(string id, IDictionary<string, object> data, string firstName, string lastName,
            TextBox first, TextBox last, TextBox phone, TextBox email, TextBox address,
            string[] genders, ComboBox sex, DatePicker dob, CancellationToken token)
        {
            // Whitespace-only names count as empty; the InvalidOperationException message is shown
            // to the user by RunSheet or SaveHandler.
            if (first.Text.Trim().Length == 0 || last.Text.Trim().Length == 0)
                throw new InvalidOperationException(NativeLanguage.Text("Renseignez le prénom et le nom."));
            // Gender index 0 means none and sends null, birthDate is sent as yyyy-MM-dd, and
            // dentistIds and tags pass through from data or default to empty arrays.
            var saved = new DayRow(await api.DashboardWriteAsync(HttpMethod.Post, "patient/save", new
            {
                id,
                firstName = EditedName(first, firstName),
                lastName = EditedName(last, lastName),
                email = email.Text.Trim(),
                address = address.Text.Trim(),
                phone = phone.Text.Trim(),
                birthDate = dob.SelectedDate.HasValue ? dob.SelectedDate.Value.ToString("yyyy-MM-dd") : null,
                gender = sex.SelectedIndex > 0 ? genders[sex.SelectedIndex] : null,
                dentistIds = data.ContainsKey("dentistIds") ? data["dentistIds"] : new object[0],
                tags = data.ContainsKey("tags") ? data["tags"] : new object[0]
            }, token));
            // The new or updated patient id is read from the response's data object.
            return saved.Child("data").Id;
        }

        void OpenSaved(string nextId)
        {
            // The sheet closes first; OpenPatient then cancels the current lifetime and loads the
            // saved record.
            Dismiss();
            OpenPatient(nextId);
        }
    }
}
