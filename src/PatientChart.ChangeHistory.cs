/*
 * Builds a per-tooth change history for an odontogram document and renders it into a flow
 * document. DocumentHistory.Load pages through the patient's saved versions, finds the open
 * version in the listing, then fetches each later-listed version and compares it, as the older
 * side, with the version before it, so each tooth's lines accumulate from the newest change
 * backwards. The last version reached is finally compared with a baseline of only dentition and
 * global status, which records its tooth values as initial findings. ToothChanges turns two tooth
 * snapshots into readable lines, with ClinicalValue and CompareValue treating empty, false and
 * zero values as absent. Append draws the arcades with changed teeth marked, then each changed
 * tooth's current state and history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using WpControl = System.Windows.Controls.Control;

namespace CyteRel.Native
{
    internal sealed partial class PatientChart : StackPanel
    {
        /// <summary>
        /// Takes two doubles and returns a height. The first value minus a 32 margin (at least 1)
        /// is the usable height, and the result is the usable height minus the second value, kept
        /// between min(usable, 172) and usable. For example, 500 and 400 give usable 468 and 68,
        /// which is raised to 172. A non-double first or second value, or a first value of zero or
        /// less, yields positive infinity.
        /// </summary>
        sealed class AdultArcadeHeight : System.Windows.Data.IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (!(values[0] is double) || !(values[1] is double) || (double)values[0] <= 0)
                    return double.PositiveInfinity;
                double usable = Math.Max(1, (double)values[0] - 32), minimum = Math.Min(usable, 172);
                return Math.Min(usable, Math.Max(minimum, usable - (double)values[1]));
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Recursively normalizes a value for comparison. Dictionaries become ordinally sorted maps
        /// without absent entries, or null if none remain. Non-empty lists are mapped element by
        /// element, and their null elements are kept. Null, "", false and numeric zero become null.
        /// </summary>
        static object ClinicalValue(object value)
        {
            var map = value as IDictionary<string, object>;
            if (map != null)
            {
                var sorted = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (var pair in map)
                {
                    var clean = ClinicalValue(pair.Value);
                    if (clean != null) sorted[pair.Key] = clean;
                }
                return sorted.Count != 0 ? sorted : null;
            }
            var list = value as System.Collections.IList;
            if (list != null) return list.Count != 0 ? list.Cast<object>().Select(ClinicalValue).ToArray() : null;
            if (value == null || object.Equals(value, "") || object.Equals(value, false)) return null;
            // Non-string, non-bool values go through decimal, so 0, 0.0 and 0L all count as
            // absent.
            if (!(value is string) && !(value is bool) && System.Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture) == 0) return null;
            return value;
        }

        /// <summary>
        /// Serializes a field's normalized value to JSON so two teeth can be compared by string.
        /// "none", and "direct" for fillingTechnique, count as absent, and mods are sorted so that
        /// their order does not count as a change. The sorted maps from ClinicalValue make equal
        /// dictionaries serialize identically.
        /// </summary>
        static string CompareValue(IDictionary<string, object> tooth, string field)
        {
            var value = Get(tooth, field);
            if (object.Equals(value, "none") || field == "fillingTechnique" && object.Equals(value, "direct")) value = null;
            if (field == "mods") value = Keys(tooth, field).OrderBy(s => s, StringComparer.Ordinal).ToArray();
            return new JavaScriptSerializer().Serialize(ClinicalValue(value));
        }

        /// <summary>
        /// A code's index in codes picks its display name from faceNames. Codes not in the array
        /// are shown as they are, and duplicates are dropped.
        /// </summary>
        static string Surfaces(IDictionary<string, object> data, string key, string[] codes)
        {
            return string.Join(", ", Keys(data, key).Distinct().OrderBy(s => s, StringComparer.Ordinal)
                .Select(s => { int i = Array.IndexOf(codes, s); return i >= 0 ? NativeLanguage.Text(faceNames[i]) : s; }));
        }

        /// <summary>
        /// Empty text is shown as the localized "none" word. Initial entries omit the "before →"
        /// part. For example, before "" and after "X", not initial, gives "label · Aucune → X".
        /// </summary>
        static void Describe(List<string> lines, string label, string before, string after, bool initial)
        {
            if (before == after) return;
            var none = NativeLanguage.Text("Aucune");
            lines.Add(NativeLanguage.Text(label) + " · " + (initial ? "" : (before.Length == 0 ? none : before) + " → ") + (after.Length == 0 ? none : after));
        }

        /// <summary>
        /// Compares the fixed choice fields, then caries, filling surfaces and note, then every
        /// remaining key by normalized JSON. Of the remaining keys, mods gets a readable
        /// Observations line, interventions gets one generic line, and anything else collapses into
        /// a single further generic line.
        /// </summary>
        static List<string> ToothChanges(ToothSnapshot before, ToothSnapshot after, bool initial = false)
        {
            var lines = new List<string>();
            foreach (var choice in toothFields)
            {
                var selection = choice.Field == "toothSelection";
                var older = selection ? before.Selection : Str(before.Data, choice.Field, choice.Default);
                var newer = selection ? after.Selection : Str(after.Data, choice.Field, choice.Default);
                // Describe compares the captions again, so two raw values that share a caption add
                // no line.
                if (older != newer) Describe(lines, choice.Title, choice.Caption(older), choice.Caption(newer), initial);
            }
            Describe(lines, "Faces cariées", Surfaces(before.Data, "caries", faceKeys), Surfaces(after.Data, "caries", faceKeys), initial);
            Describe(lines, "Surfaces obturées", Surfaces(before.Data, "fillingSurfaces", fillKeys), Surfaces(after.Data, "fillingSurfaces", fillKeys), initial);
            Describe(lines, "Note clinique", Str(before.Data, "note", ""), Str(after.Data, "note", ""), initial);
            // Keys already handled above are excluded, so each field is reported at most once.
            var others = before.Data.Keys.Union(after.Data.Keys).Except(toothFields.Select(c => c.Field))
                .Except(new[] { "note", "caries", "fillingSurfaces" })
                .Where(key => CompareValue(before.Data, key) != CompareValue(after.Data, key)).ToList();
            if (others.Remove("mods"))
            {
                Func<ToothSnapshot, string> mods = tooth => string.Join(", ", Keys(tooth.Data, "mods").Distinct().OrderBy(k => k)
                    .Select(k => k == "inflammation" ? NativeLanguage.Text("Inflammation") : k == "parodontal" ? NativeLanguage.Text("Atteinte parodontale") : k));
                Describe(lines, "Observations", mods(before), mods(after), initial);
            }
            if (others.Remove("interventions")) lines.Add(NativeLanguage.Text("Interventions associées modifiées"));
            if (others.Count > 0) lines.Add(NativeLanguage.Text("Autres observations cliniques modifiées"));
            return lines;
        }

        /// <summary>
        /// events maps a tooth key to its history lines in the order Compare produced them. latest
        /// is the open snapshot that Append draws and describes.
        /// </summary>
        internal sealed class DocumentHistory
        {
            readonly Dictionary<string, List<string>> events = new Dictionary<string, List<string>>();
            readonly IDictionary<string, object> latest;
            readonly string patient;

            internal DocumentHistory(object snapshot, string patientId = null)
            {
                latest = Map(snapshot);
                patient = patientId;
            }

            /// <summary>
            /// Gives the oldest version a starting point that keeps its dentition and global
            /// status. Any tooth data it holds is then reported as initial values.
            /// </summary>
            static IDictionary<string, object> Baseline(IDictionary<string, object> version)
            {
                return new Dictionary<string, object> {
                    {"dentition", Str(version, "dentition")}, {"globalStatus", Str(version, "globalStatus")}};
            }

            /// <summary>
            /// A tooth counts as primary if it is marked milktooth, or if the dentition is PRIMARY
            /// and the tooth has no selection. Primary labelling is only applied when the units
            /// digit is 5 or less, so 14 can be primary but 16 cannot. The numbering system
            /// defaults to FDI.
            /// </summary>
            static string Number(IDictionary<string, object> version, int position, ToothSnapshot tooth)
            {
                var primary = tooth.Selection == "milktooth"
                    || Str(version, "dentition") == "PRIMARY" && tooth.Selection == "none";
                return Label(position, primary && position % 10 <= 5, Str(version, "numbering", "FDI"));
            }

            /// <summary>
            /// Each line starts with the date, if updatedAt parses, and the version number. A null
            /// older side means the newer version is compared with its own baseline in initial
            /// mode. A tooth gets a line only if something changed, including a newly linked
            /// radiograph event.
            /// </summary>
            internal void Compare(IDictionary<string, object> older, IDictionary<string, object> newer)
            {
                DateTimeOffset updated;
                var prefix = DateTimeOffset.TryParse(Str(newer, "updatedAt"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out updated)
                    ? updated.ToString("d MMM yyyy", NativeLanguage.Culture) + " · " : "";
                prefix += NativeLanguage.Text("Version") + " " + Str(newer, "version");
                foreach (var key in jaws.SelectMany(jaw => jaw))
                {
                    var position = int.Parse(key, System.Globalization.CultureInfo.InvariantCulture);
                    var before = new ToothSnapshot(older ?? Baseline(newer), key, position, patient);
                    var after = new ToothSnapshot(newer, key, position, patient);
                    var changed = ToothChanges(before, after, older == null);
                    if (after.Radiograph != null && after.RadiographEvent != before.RadiographEvent)
                        changed.Add(NativeLanguage.Text("Radiographie associée"));
                    if (changed.Count == 0) continue;
                    List<string> list;
                    if (!events.TryGetValue(key, out list)) events.Add(key, list = new List<string>());
                    list.Add(prefix + " · " + NativeLanguage.Text("Dent ") + Number(newer, position, after) + " — " + string.Join(" · ", changed));
                }
            }

            internal static async Task<DocumentHistory> Load(ClinicApi api, string patientId,
                    object snapshot, CancellationToken token)
            {
                var history = new DocumentHistory(snapshot, patientId);
                var current = history.latest;
                var currentId = Str(current, "id");
                var prefix = "patient/" + Uri.EscapeDataString(patientId) + "/odontogram/";
                // seen drops ids repeated across pages. needsCurrent turns true once the open
                // version appears, and the listed versions before it are skipped.
                var seen = new HashSet<string>(); var needsCurrent = false;
                for (var page = 1; ; page++)
                {
                    var page1 = Map(await api.DashboardReadAsync(prefix + "versions?page=" + page, token));
                    var versions = Get(page1, "items") as object[];
                    // A page without an items array, or an empty page that still reports more,
                    // means the listing cannot be trusted.
                    if (versions == null || versions.Length == 0 && Flag(page1, "hasMore", false))
                        throw HistoryUnavailable();
                    foreach (var raw in versions.Select(Map))
                    {
                        var id = Str(raw, "id");
                        if (!seen.Add(id)) continue;
                        if (!needsCurrent)
                        {
                            if (id != currentId) continue;
                            // The listed version of the open document must match the loaded
                            // snapshot, or the comparisons would start from the wrong state.
                            if (Str(raw, "version") != Str(current, "version")) throw HistoryUnavailable();
                            needsCurrent = true;
                            continue;
                        }
                        var detail = Map(await api.DashboardReadAsync(prefix + Uri.EscapeDataString(id), token));
                        token.ThrowIfCancellationRequested();
                        // The fetched detail must match the listed id and version and carry chart
                        // data.
                        if (Str(detail, "id") != id || Str(detail, "version") != Str(raw, "version")
                            || Get(detail, "chartData") == null) throw HistoryUnavailable();
                        // The fetched version is the older side against the previously compared
                        // one, and it then becomes the newer side for the next entry.
                        history.Compare(detail, current);
                        current = detail;
                    }
                    if (!Flag(page1, "hasMore", false)) break;
                }
                token.ThrowIfCancellationRequested();
                // If the open version was never listed, no history is produced. Otherwise the last
                // version reached is compared with its baseline.
                if (!needsCurrent) throw HistoryUnavailable();
                history.Compare(null, current);
                return history;
            }

            static InvalidOperationException HistoryUnavailable()
            {
                return new InvalidOperationException(NativeLanguage.Text("L’historique de l’odontogramme est indisponible. Rouvrez le document."));
            }

            /// <summary>
            /// The arcade graphic comes first, with the teeth that have events passed in as a set.
            /// Teeth are listed in jaws order. Each shows its number, its current state described
            /// against the baseline, and its history lines. KeepWithNext keeps the headings on the
            /// same page as the text that follows them.
            /// </summary>
            internal void Append(System.Windows.Documents.FlowDocument page)
            {
                page.Blocks.Add(new System.Windows.Documents.BlockUIContainer(DocumentArcades(latest, new HashSet<string>(events.Keys))));
                if (events.Count == 0)
                {
                    page.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(NativeLanguage.Text("Aucun changement enregistré sur les dents."))));
                    return;
                }
                foreach (var key in jaws.SelectMany(jaw => jaw).Where(events.ContainsKey))
                {
                    var position = int.Parse(key, System.Globalization.CultureInfo.InvariantCulture);
                    var state = new ToothSnapshot(latest, key, position, patient);
                    var explanation = ToothChanges(new ToothSnapshot(Baseline(latest), key, position, null), state, true);
                    page.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(NativeLanguage.Text("Dent ") + Number(latest, position, state)))
                    { KeepWithNext = true, FontWeight = FontWeights.Bold, FontSize = 18, Margin = new Thickness(0, 14, 0, 4) });
                    page.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(explanation.Count > 0 ? string.Join(" · ", explanation) : NativeLanguage.Text("Aucune observation particulière dans cette version.")))
                    { Margin = new Thickness(0, 0, 0, 5) });
                    page.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(NativeLanguage.Text("Historique")))
                    { KeepWithNext = true, FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 2, 0, 2) });
                    foreach (var change in events[key])
                        page.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(change))
                        { FontSize = 13, Margin = new Thickness(8, 1, 0, 3) });
                }
            }
        }

        /// <summary>
        /// Values and Names are parallel arrays, and a value's index gives its display name.
        /// </summary>
        sealed class ToothChoice
        {
            internal readonly string Field, Title, Default;
            internal readonly string[] Values, Names;
            internal readonly string Code, Template;
            internal ToothChoice(string field, string title, string defaultValue, string[] values, string[] names) { Field = field; Title = title; Default = defaultValue; Values = values; Names = names; }
            /// <summary>
            /// One state of a tooth: its value, the code drawn on the tooth, its artwork template and
            /// its name. It is a one-value choice of the toothSelection field.
            /// </summary>
            internal ToothChoice(string value, string code, string template, string name) : this("toothSelection", name, value, new[] { value }, new[] { name }) { Code = code; Template = template; }
            /// <summary>
            /// An unknown value is shown unchanged rather than failing.
            /// </summary>
            internal string Caption(string value) { int i = Array.IndexOf(Values, value); return i < 0 ? value : NativeLanguage.Text(Names[i]); }
        }

        sealed partial class RadiographDraft : StackPanel
        {
            readonly PatientChart chart;
            readonly string tooth;
            readonly Button choose, remove;
            FileInfo localFile;
            long fileLength;
            DateTime fileStamp;
            DayRow selected;
            bool imported, selectionChanged;
            internal readonly PatientChartRadioReview Review;
            internal string Tooth { get { return tooth; } }
            /// <summary>
            /// True if the document selection was reset or the review itself reports edits.
            /// </summary>
            internal bool Changed { get { return selectionChanged || Review.Changed; } }

            /// <summary>
            /// Clearing the review with null discards any review state tied to the previous
            /// selection.
            /// </summary>
            void ResetReview() { selectionChanged = true; Review.Restore(null); }

            /// <summary>
            /// The selected stored document takes precedence over a local file. With neither, the
            /// name is empty.
            /// </summary>
            internal string FileName { get { return selected == null ? localFile == null ? "" : localFile.Name : selected.Text("name"); } }

            internal bool Imported { get { return imported; } }

            internal event Action SelectionUpdated;
            /// <summary>
            /// Exposes the event's current delegate so the class can invoke its listeners.
            /// </summary>
            Action SelectionListeners { get { return SelectionUpdated; } }
            internal bool HasFile { get { return selected != null || localFile != null; } }
            internal string DocumentId { get { return selected == null ? "" : selected.Id; } }


            /// <summary>
            /// DICOM Part 10 files carry "DICM" after a 128-byte preamble, so streams of at least
            /// 132 bytes are checked there. The position is reset to 0 before either decoder reads.
            /// The reader is opened with leaveOpen, so disposing it leaves the stream open for
            /// decoding.
            /// </summary>
            static BitmapSource Decode(Stream stream)
            {
                using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, true))
                    if (stream.Length >= 132)
                    {
                        stream.Position = 128;
                        var dicom = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) == "DICM"; stream.Position = 0;
                        if (dicom) return NativeRecordDicom.Read(stream);
                    }
                return PatientFilesPane.DecodeImage(stream, 1600);
            }
        }
    }
}
