/*
 * Shows the team's attendance roster in a WPF window, rereading "staff-members" when the window
 * loads and every 30 seconds after that. Each refresh clears the Roster panel and rebuilds it, so
 * no per-member controls survive between reads. Action buttons pass their write into Refresh, so
 * the write and the reread after it share the busy flag and the window's cancellation token.
 * Closing the window stops the timer and cancels that token. An unauthorized response sets
 * SessionExpired and closes the window.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Principal;
using System.Speech.Recognition;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Storage;
using WinForms = System.Windows.Forms;

namespace CyteRel.Native
{
    internal partial class TeamPresenceDialog : Window
    {
        private readonly ClinicApi api;
        /// <summary>
        /// Cancelled when the window closes; every read and write gets its token, so a response
        /// that arrives late is discarded instead of updating closed controls.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource lifetime = new System.Threading.CancellationTokenSource();
        private readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// True while Refresh runs; an overlapping call, whether a timer tick or a button write,
        /// returns at once without running and is not queued.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set only when a refresh hits UnauthorizedAccessException while the window is still open,
        /// just before it closes itself.
        /// </summary>
        internal bool SessionExpired { get; private set; }
        private void ManageTeamClick(object sender, System.Windows.RoutedEventArgs e) { DialogResult = true; }

        internal TeamPresenceDialog(ClinicApi api) {
            this.api = api;
            InitializeComponent();
            FlowDirection = NativeLanguage.Culture.TextInfo.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            // Fits the window to the work area with a 20-pixel margin; for example, a work area
            // 540 high gives a MaxHeight of 520 instead of 580.
            Loaded += async (_, __) => { MaxHeight = Math.Min(580, SystemParameters.WorkArea.Height - 20); Width = Math.Min(465, SystemParameters.WorkArea.Width - 20); timer.Start(); await Refresh(); };
            timer.Tick += async (_, __) => await Refresh();
            Closed += (_, __) => { timer.Stop(); lifetime.Cancel(); };
        }

        /// <summary>
        /// Reduces a row to "present", "break" or "absent"; for example, an active row with no
        /// endedAt, onBreak false and presenceStatus "busy" gives "present".
        /// </summary>
        internal static string Presence(DayRow row) {
            if (row.Status != "active" || row.Text("endedAt") != "") return "absent";
            // Only a boxed boolean true counts, so a string "true" or a missing value falls
            // through to presenceStatus.
            if (object.Equals(row.Get("onBreak"), true)) return "break";
            string status = row.Text("presenceStatus");
            return status == "present" || status == "busy" ? "present" : "absent";
        }

        private async Task Refresh(Func<System.Threading.CancellationToken, Task> write = null) {
            if (busy || lifetime.IsCancellationRequested) return;
            busy = true;
            var token = lifetime.Token;
            try {
                string note = null;
                if (write != null) {
                    Roster.IsEnabled = false;
                    // Only InvalidOperationException is kept, and its message is shown after the
                    // reread; any other failure goes to the outer catch and shows the unavailable
                    // message.
                    try { await write(token); } catch (InvalidOperationException ex) { note = ex.Message; }
                }
                // The loading text appears only when the roster is empty, which is the first load
                // or the load after a failure.
                if (Roster.Children.Count == 0) Notice.Text = NativeLanguage.Text("Chargement de l’équipe…");
                object body = await api.DashboardReadAsync("staff-members", token);
                // Stops here if the window closed during the request, before any control is
                // touched.
                token.ThrowIfCancellationRequested();
                var rows = DayRow.List(body).OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                Roster.Children.Clear();
                foreach (var row in rows) AddMember(row);
                // A write's error message takes precedence over the empty-team text.
                Notice.Text = note ?? (rows.Count == 0 ? NativeLanguage.Text("Aucun membre dans l’équipe.") : "");
                Notice.Visibility = Notice.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                Retry.Visibility = Visibility.Collapsed;
                Roster.IsEnabled = true;
            }
            catch (OperationCanceledException) { }
            catch (UnauthorizedAccessException) { if (!token.IsCancellationRequested) { SessionExpired = true; Close(); } }
            catch (Exception) {
                // Returning here still runs the finally block, so busy is reset.
                if (token.IsCancellationRequested) return;
                Roster.Children.Clear();
                Notice.Text = NativeLanguage.Text("Équipe indisponible.");
                Notice.Visibility = Visibility.Visible;
                Retry.Visibility = Visibility.Visible;
            }
            finally { busy = false; }
        }

        private void AddMember(DayRow row) {
            var presence = Presence(row);
            var label = NativeLanguage.Text(presence == "present" ? "Présent" : presence == "break" ? "En pause" : "Absent du cabinet");
            var color = (Color)ColorConverter.ConvertFromString(presence == "present" ? "#199759" : presence == "break" ? "#E8B32C" : "#DA5353");
            var stack = new System.Windows.Controls.StackPanel();
            var row_panel = new System.Windows.Controls.Border { Child = stack, BorderThickness = new System.Windows.Thickness(0, 0, 0, 1), Padding = new System.Windows.Thickness(1, 11, 4, 11) };
            row_panel.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "PatientBorder");
            System.Windows.Automation.AutomationProperties.SetName(row_panel, row.Name + " · " + label);
            Roster.Children.Add(row_panel);
            var header = new System.Windows.Controls.DockPanel(); stack.Children.Add(header);
            var status = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Controls.DockPanel.SetDock(status, System.Windows.Controls.Dock.Right); header.Children.Add(status);
            var badge = new System.Windows.Controls.Grid { Width = 19, Height = 19, Margin = new System.Windows.Thickness(8, 0, 5, 0) };
            // The outer circle uses the same status colour at alpha 46 of 255, giving a faint halo
            // behind the solid 10-pixel dot.
            badge.Children.Add(new System.Windows.Shapes.Ellipse { Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(46, color.R, color.G, color.B)) });
            badge.Children.Add(new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = new System.Windows.Media.SolidColorBrush(color) });
            status.Children.Add(badge);
            status.Children.Add(new System.Windows.Controls.TextBlock { Text = label, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            header.Children.Add(new System.Windows.Controls.TextBlock { Text = row.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            // Members without canStartDay set to boolean true get only the name and status, with
            // no buttons.
            if (!object.Equals(row.Get("canStartDay"), true)) return;
            var actions = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 7, 0, 0) }; stack.Children.Add(actions);
            bool started = row.Text("startedAt") != "", ended = row.Text("endedAt") != "";
            if (started && !ended && row.Text("attendanceId") != "") {
                // Holds the value to send: true requests a break when the member is not on one,
                // and false ends the break; for example, "present" gives true and the caption
                // "Prendre une pause".
                bool onBreak = presence != "break";
                AddAction(actions, onBreak ? "Prendre une pause" : "Reprendre le travail", HttpMethod.Put, "break", new { onBreak, attendanceId = row.Text("attendanceId") });
            }
            // Always shows one day button: ended gives resume-day, started gives end-day, and
            // otherwise start-day, each posted with an empty payload.
            AddAction(actions, ended ? "Reprendre ma journée" : started ? "Terminer ma journée" : "Commencer ma journée", HttpMethod.Post, ended ? "resume-day" : started ? "end-day" : "start-day", new { });
        }

        private void AddAction(System.Windows.Controls.Panel parent, string caption, HttpMethod method, string verb, object payload) {
            var label = NativeLanguage.Text(caption); var button = new System.Windows.Controls.Button { Content = label, Margin = new System.Windows.Thickness(0, 3, 6, 0) }; parent.Children.Add(button);
            button.Click += async (_, __) => {
                // Only POST day actions ask for a Yes/No confirmation, with No as the default; the
                // PUT break toggle runs without asking.
                if (method == HttpMethod.Post && MessageBox.Show(this, label + " ?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // Routing the write through Refresh reloads the list, so the new state is shown
                // right after the write.
                await Refresh(token => api.DashboardWriteAsync(method, "staff-members/me/" + verb, payload, token));
            };
        }

        /// <summary>
        /// Reloads without a write; it is skipped if a refresh is already running.
        /// </summary>
        private async void RetryClick(object sender, System.Windows.RoutedEventArgs e) { await Refresh(); }
    }
}
