/*
 * Builds a per-tooth history timeline inside the patient chart. It pages through the chart's
 * version list, which the code treats as newest first, starting at the currently shown version,
 * and loads each version's snapshot. It adds an entry whenever the tooth differs from the next
 * newer state or a new radiograph appears. Paging state (page, anchored, previous, seen) is
 * committed only after a page finishes, so a failed or cancelled page can be retried as is. The
 * radiograph draft save uploads a chosen local file only if it still matches the size and
 * timestamp recorded for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows;
using Microsoft.Win32;


using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using WinForms = System.Windows.Forms;

namespace CyteRel.Native {
    sealed partial class PatientChart : StackPanel {
        private sealed partial class ToothSnapshot {
            internal readonly IDictionary<string, object> Data;
            internal readonly string Id;
            internal readonly string Version;
            internal readonly string Date;
            internal readonly string Selection;
            /// <summary>
            /// These capture fields are read in Entry: BeforeImage is shown only when
            /// CaptureParent, ParentVersion and BeforeState match the older snapshot's Id, Version
            /// and Fingerprint.
            /// </summary>
            internal readonly string CaptureParent, ParentVersion, BeforeImage, BeforeState, AfterImage;
            internal readonly DayRow Radiograph;
            /// <summary>
            /// Compared in HasNewRadiograph, so a radiograph counts as new only when this value
            /// differs from the older snapshot's.
            /// </summary>
            internal readonly string RadiographEvent;

            /// <summary>
            /// Serializes Selection and ClinicalValue(Data) as a two-element JSON array, hashes its
            /// UTF-8 bytes with SHA-256 and returns Base64. Snapshots with equal selection and
            /// clinical value yield the same string, whatever other Data they carry.
            /// </summary>
            internal string Fingerprint() {
                string payload = new JavaScriptSerializer().Serialize(new object[] { Selection, ClinicalValue(Data) });
                using (SHA256 sha = SHA256.Create()) {
                    return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(payload)));
                }
            }
        }
        private sealed class ToothTimeline : StackPanel {
            private readonly PatientChart chart;
            private readonly string key;
            private readonly int fdi;
            private readonly StackPanel entries = new StackPanel();
            private readonly TextBlock notice = PatientWorkspace.Text("", 14);
            private readonly Button more;
            /// <summary>
            /// Non-null while a page load runs. LoadPage refuses to start while it is set, and
            /// Unloaded cancels it.
            /// </summary>
            private CancellationTokenSource loading;
            /// <summary>
            /// 1-based server page number, advanced only after a page is fully processed. It
            /// therefore stays 1 after a failed first load, and Loaded retries it.
            /// </summary>
            private int page = 1;
            /// <summary>
            /// Becomes true once the current version id has appeared on some page, so every item on
            /// later pages is processed from the start.
            /// </summary>
            private bool anchored;
            private bool finished;
            /// <summary>
            /// Oldest snapshot processed so far. It carries across pages so the first item of the
            /// next page is compared with the last item of the previous one.
            /// </summary>
            private ToothSnapshot previous;
            /// <summary>
            /// Ids already processed on earlier pages; a version repeated on a later page is
            /// skipped instead of producing a second entry.
            /// </summary>
            private readonly HashSet<string> seen = new HashSet<string>();

            internal ToothTimeline(PatientChart owner, string toothKey, int position) {
                chart = owner;
                key = toothKey;
                fdi = position;
                Children.Add(entries);
                Children.Add(notice);
                more = Button(NativeLanguage.Text("Voir les versions précédentes"),
                    async delegate { await LoadPage(); });
                more.HorizontalAlignment = HorizontalAlignment.Left;
                more.Visibility = Visibility.Collapsed;
                Children.Add(more);
                // Loads automatically only when nothing has been committed yet, so re-showing a
                // partly loaded timeline does not append a duplicate page.
                Loaded += async delegate {
                    if (page == 1 && !finished) {
                        await LoadPage();
                    }
                };
                // Cancels a running load and shows the button again so the user can resume. The
                // cancelled catch returns without touching the UI, which is why the notice is
                // reset here.
                Unloaded += delegate {
                    CancellationTokenSource run = loading;
                    loading = null;
                    if (run != null) {
                        run.Cancel();
                        notice.Text = "";
                        more.Visibility = Visibility.Visible;
                    }
                };
            }

            private async Task LoadPage() {
                // Blocks overlapping loads and any load after the last page or after the chart
                // itself is cancelled.
                if (loading != null || finished || chart.token.IsCancellationRequested) {
                    return;
                }
                // The linked source stops the load on chart cancellation as well as on Unloaded.
                using (CancellationTokenSource run = CancellationTokenSource.CreateLinkedTokenSource(chart.token))
                {
                    loading = run;
                    CancellationToken token = run.Token;
                    more.Visibility = Visibility.Collapsed;
                    notice.Text = NativeLanguage.Text("Chargement…");
                    try {
                        string currentId = Str(chart.source, "id");
                        // With no current version id there is nothing to page. A historical chart
                        // shows its source state as a single first entry, otherwise the timeline
                        // simply finishes empty.
                        if (currentId.Length == 0) {
                            if (chart.historical) {
                                var state = new ToothSnapshot(chart.source, key, fdi, chart.id);
                                entries.Children.Add(Entry(null, state, InitialChanges(state)));
                            }
                            Complete();
                            return;
                        }
                        var response = Map(await chart.api.DashboardReadAsync(
                            chart.Path + "versions?page=" + page, token));
                        var versions = Get(response, "items") as object[];
                        // A response without an items array is treated like any other failure,
                        // showing the retry message.
                        if (versions == null) {
                            throw new InvalidOperationException();
                        }
                        // Works on local copies so a failure partway through leaves anchored,
                        // previous and the entry list untouched.
                        bool startHere = anchored; var localPrevious = previous;
                        var localEntries = new List<FrameworkElement>();
                        var pageIds = new HashSet<string>();
                        foreach (object raw in versions) {
                            var summary = Map(raw); string id = Str(summary, "id");
                            // Items listed before the current version are skipped until its id is
                            // met; from then on every later item is a candidate.
                            if (id == currentId) {
                                startHere = true;
                            }
                            // pageIds.Add returns false for an id repeated within the same page,
                            // skipping it.
                            if (!startHere || seen.Contains(id) || !pageIds.Add(id)) {
                                continue;
                            }
                            // The current version reuses the chart's loaded source instead of
                            // fetching it again.
                            IDictionary<string, object> version = id == currentId
                                ? chart.source
                                : await chart.ReadVersionSnapshot(summary, token);
                            token.ThrowIfCancellationRequested();
                            // The fetched snapshot must carry the requested id and version and
                            // have chartData, otherwise the whole page fails and nothing is
                            // committed.
                            if (Str(version, "id") != id || Str(version, "version") != Str(summary, "version") ||
                                Get(version, "chartData") == null) {
                                throw new InvalidOperationException();
                            }
                            var state = new ToothSnapshot(version, key, fdi, chart.id);
                            if (localPrevious != null) {
                                List<string> changes = ToothChanges(state, localPrevious, false);
                                // The entry pairs this older state as before with the newer one as
                                // after. Versions where the tooth did not change and no new
                                // radiograph was attached produce no entry, so five versions may
                                // yield only two entries.
                                if (changes.Count > 0 || HasNewRadiograph(state, localPrevious)) {
                                    localEntries.Add(Entry(state, localPrevious, changes));
                                }
                            }
                            localPrevious = state;
                        }
                        token.ThrowIfCancellationRequested();
                        bool hasMore = Flag(response, "hasMore");
                        // Reaching the last page without ever meeting the current version id
                        // counts as an error.
                        if (!hasMore && !startHere) {
                            throw new InvalidOperationException();
                        }
                        // On the last page the oldest state gets its own first entry, diffed
                        // against an empty snapshot by InitialChanges.
                        if (!hasMore && localPrevious != null) {
                            List<string> first = InitialChanges(localPrevious);
                            if (first.Count > 0 || localPrevious.Radiograph != null) {
                                localEntries.Add(Entry(null, localPrevious, first));
                            }
                        }
                        foreach (FrameworkElement item in localEntries) {
                            entries.Children.Add(item);
                        }
                        // Commit point: only here do the page's ids, anchor, oldest snapshot and
                        // page number become the timeline's state.
                        seen.UnionWith(pageIds); anchored = startHere; previous = localPrevious; page++;
                        if (!hasMore) {
                            Complete();
                        } else {
                            notice.Text = entries.Children.Count == 0
                                ? NativeLanguage.Text("Aucun changement pour cette dent dans ces versions.") : "";
                            more.Content = NativeLanguage.Text("Voir les versions précédentes");
                            more.Visibility = Visibility.Visible;
                        }
                    } catch (Exception error) {
                        // Cancellation ends silently; Unloaded has already restored the button.
                        if (token.IsCancellationRequested) {
                            return;
                        }
                        // An authorization failure is handed to the owning workspace instead of
                        // being shown as a local retry.
                        if (error is UnauthorizedAccessException) {
                            var workspace = PatientWorkspace.Owner(chart);
                            if (workspace != null) {
                                workspace.Fail(error);
                            }
                            return;
                        }
                        // The same button now retries the same page, because page was not
                        // advanced.
                        notice.Text = NativeLanguage.Text("L’historique de cette dent est indisponible.");
                        more.Content = NativeLanguage.Text("Réessayer");
                        more.Visibility = Visibility.Visible;
                    } finally {
                        // Unloaded may have cleared this field and a newer load may have stored
                        // its own source, so only this run's own value is cleared.
                        if (ReferenceEquals(loading, run)) {
                            loading = null;
                        }
                    }
                }
            }

            private List<string> InitialChanges(ToothSnapshot state) {
                // Compares the state with an empty snapshot that has no chart id, passing true as
                // the final argument, so the oldest state is listed as a first appearance.
                return ToothChanges(new ToothSnapshot(new Dictionary<string, object>(), key, fdi, null), state, true);
            }

            private void Complete() {
                finished = true;
                notice.Text = entries.Children.Count == 0
                    ? NativeLanguage.Text("Aucun changement enregistré pour cette dent.") : "";
            }

            /// <summary>
            /// With no older snapshot, any radiograph on the newer one counts as new.
            /// </summary>
            private static bool HasNewRadiograph(ToothSnapshot before, ToothSnapshot after) {
                return after.Radiograph != null && (before == null || before.RadiographEvent != after.RadiographEvent);
            }

            /// <summary>
            /// Draws one timeline row: a 20-pixel rail column with a dot and a card holding the
            /// version title, local date, before/after captures, change lines and, when new, the
            /// radiograph.
            /// </summary>
            private FrameworkElement Entry(ToothSnapshot before, ToothSnapshot after, List<string> changes) {
                var timeline = new Grid();
                timeline.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                timeline.ColumnDefinitions.Add(new ColumnDefinition());
                var rail = new Border { Width = 2,
                    HorizontalAlignment = HorizontalAlignment.Center };
                rail.SetResourceReference(Border.BackgroundProperty, "PatientBorder");
                timeline.Children.Add(rail);
                var marker = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5),
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 18, 0, 0) };
                marker.SetResourceReference(Border.BackgroundProperty, "PatientAccent");
                timeline.Children.Add(marker);
                var content = new StackPanel();
                var panel = new Border { Child = content, Padding = new Thickness(12, 8, 12, 10),
                    Margin = new Thickness(3, 0, 0, 10), CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1) };
                panel.SetResourceReference(Border.BackgroundProperty, "PatientSurface");
                panel.SetResourceReference(Border.BorderBrushProperty, "PatientBorder");
                Grid.SetColumn(panel, 1); timeline.Children.Add(panel);
                // A snapshot with an empty version string is labelled as a recorded state instead
                // of a numbered version.
                string version = after.Version.Length == 0 ? NativeLanguage.Text("État enregistré")
                    : NativeLanguage.Text("Version ") + after.Version;
                content.Children.Add(PatientWorkspace.Text(version, 15, true));
                DateTimeOffset date;
                // Dates without an offset are read as UTC and shown in local time; an unparsable
                // date is left out.
                if (DateTimeOffset.TryParse(after.Date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date)) {
                    content.Children.Add(PatientWorkspace.Text(date.ToLocalTime().ToString("g", NativeLanguage.Culture), 12));
                }
                bool radioOnly = HasNewRadiograph(before, after);
                // Captures are omitted only when there are no change lines and a new radiograph is
                // present, leaving the radiograph card alone.
                if (changes.Count > 0 || !radioOnly) {
                    var pair = new UniformGrid { Rows = 1, Columns = before == null ? 1 : 2, Margin = new Thickness(0, 6, 0, 4) };
                    if (before != null) {
                        // The before image stored with the newer version is trusted only if it was
                        // recorded against exactly this older id, version and fingerprint.
                        // Otherwise the older version's own after image is used.
                        string savedBefore = after.CaptureParent == before.Id && after.ParentVersion == before.Version && after.BeforeState == before.Fingerprint() ? after.BeforeImage : before.AfterImage;
                        pair.Children.Add(Capture(before, "Avant", savedBefore)); }
                    pair.Children.Add(Capture(after, before == null ? "Premier état disponible" : "Après", after.AfterImage));
                    content.Children.Add(pair);
                }
                foreach (string change in changes) {
                    content.Children.Add(PatientWorkspace.Text(change, 13));
                }
                if (radioOnly) {
                    content.Children.Add(PatientWorkspace.Text(NativeLanguage.Text("Radiographie associée"), 13, true));
                    content.Children.Add(chart.RadiographCard(after.Radiograph));
                }
                return timeline;
            }

            private FrameworkElement Capture(ToothSnapshot state, string caption, string recordedImage) {
                // With no usable recorded image the tooth is drawn from the snapshot state, so the
                // capture always has a source.
                BitmapSource image = ReadToothCapture(recordedImage) ?? chart.DrawToothCapture(fdi, state);
                var picture = new Image { Source = image, MaxWidth = image.Width, Height = 75, Stretch = Stretch.Uniform };
                // Gives screen readers the caption plus the tooth label, with the milk-tooth flag
                // taken from the selection.
                AutomationProperties.SetName(picture,
                    NativeLanguage.Text(caption) + " · " + NativeLanguage.Text("Dent ") +
                    Label(fdi, state.Selection == "milktooth", "FDI"));
                var column = new StackPanel();
                column.Children.Add(picture);
                var label = PatientWorkspace.Text(NativeLanguage.Text(caption), 12);
                label.TextAlignment = TextAlignment.Center;
                column.Children.Add(label);
                var panel = new Border { Child = column, CornerRadius = new CornerRadius(7),
                    Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(3) };
                panel.SetResourceReference(Border.BackgroundProperty, "PatientSubtle");
                return panel;
            }
        }

        private sealed partial class RadiographDraft : StackPanel {
            /// <summary>
            /// Returns false when no local file is pending. Errors from the change check,
            /// validation or upload propagate to the caller after the stream is closed, and the
            /// draft stays unchanged.
            /// </summary>
            internal async Task<bool> Save() {
                if (localFile == null) {
                    return false;
                }
                FileStream data = null;
                try {
                    localFile.Refresh();
                    // The file must still exist with the length and last write time recorded at
                    // selection, otherwise the user must pick it again.
                    if (!localFile.Exists || localFile.Length != fileLength || localFile.LastWriteTimeUtc != fileStamp) {
                        throw new InvalidOperationException(NativeLanguage.Text("Le fichier a changé. Sélectionnez-le à nouveau."));
                    }
                    data = localFile.OpenRead();
                    ValidateLocal(data);
                    DayRow uploaded = await chart.api.UploadRecordFileAsync(chart.id, data, localFile.Name, null,
                        null, null, chart.token);
                    // An upload the server does not report as a radiograph is rejected, and the
                    // user is sent to the patient's documents to check it.
                    if (!IsRadiograph(uploaded)) {
                        throw new InvalidOperationException(NativeLanguage.Text("Vérifiez le fichier importé dans les documents du patient."));
                    }
                    selected = uploaded;
                } finally {
                    if (data != null) {
                        data.Dispose();
                    }
                }
                // Only a successful upload clears the pending file and marks the draft imported.
                localFile = null;
                imported = true;
                UpdateSelection();
                PatientWorkspace p = PatientWorkspace.Owner(this);
                if (p != null) {
                    // Tells the workspace to refresh its other document lists so the new file
                    // appears outside this draft.
                    p.InvalidateOtherDocumentList(this);
                }
                return true;
            }
        }
    }
}
