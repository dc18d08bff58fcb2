/*
 * Builds parts of the settings page: cabinet-information sections that send only the fields the
 * user changed, a card grid that lays those fields out in one or two columns, an SMS template
 * gallery and editor, and a messaging-channel configuration form. PracticeFields records, for each
 * input, a reader and the value shown when it was bound. Changes finds the edited fields and
 * checks them against the latest server document, Payload completes the request for the section's
 * endpoint, and Accept advances the baseline. Accept looks up every edit key in the payload, so it
 * needs the payload that Payload built from the same edits. The SMS and messaging editors save,
 * then rebuild their page from a fresh read, and the SMS editor re-reads the template first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyteRel.Native {
    // ────────────────── Paramètres ──────────────────
    public sealed partial class SettingsView : CabinetPage {
        // Cabinet information edits the current document instead of replacing it wholesale.
        // A field is saved only while the server value still matches this baseline or already holds the edit.
        private sealed class PracticeFields {
            private readonly SettingsView view;
            /// <summary>
            /// Server document as last known for this section. Changes compares the latest server
            /// values with it, and Accept replaces it after a save.
            /// </summary>
            private DayRow baseline;
            internal readonly string Endpoint;
            internal PracticeCard Section;
            /// <summary>
            /// Maps each field key to a reader of its control's current value. Dictionary.Add in
            /// Bind throws on a duplicate key, so each key can be bound only once.
            /// </summary>
            private readonly Dictionary<string, Func<string>> fields = new Dictionary<string, Func<string>>();
            /// <summary>
            /// Value each control held when it was bound, or after the last accepted save.
            /// HasChanges and Changes compare the readers against it.
            /// </summary>
            private readonly Dictionary<string, string> displayed = new Dictionary<string, string>();
            internal FrameworkElement Title {
                get { return Section.Heading; }
            }
            internal bool HasChanges {
                // Text fields are read trimmed, so adding only leading or trailing spaces does not
                // count as a change.
                get { return fields.Any(field => field.Value() != displayed[field.Key]); }
            }
            internal PracticeFields(SettingsView owner, DayRow initial, string endpoint, string title, string icon) {
                view = owner;
                baseline = initial;
                Endpoint = endpoint;
                Section = new PracticeCard(owner, title, icon);
            }
            /// <summary>
            /// Reads the control right away, so the control must already show its starting value
            /// when Bind is called.
            /// </summary>
            internal void Bind(string key, Func<string> read) {
                fields.Add(key, read);
                displayed.Add(key, read());
            }
            internal TextBox Line(string key, string caption, bool multi = false, bool fullWidth = false) {
                // Multi-line and full-width fields take a whole row of the card.
                var cell = Section.Cell(multi || fullWidth);
                var box = view.TextField(cell, NativeLanguage.Text(caption), baseline.Text(key), multi);
                box.Style = (Style)view.FindResource("DrawerInput");
                box.VerticalContentAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center;
                // Multi-line boxes start at 68 high and may grow to 136 before they scroll;
                // single-line boxes are 40.
                box.MinHeight = multi ? 68 : 40;
                if (multi) {
                    box.MaxHeight = 136;
                }
                StyleField(cell, box);
                if (key == "email" || key == "billingEmail" || key == "phone" || key == "taxId" || key == "year")
                    box.FlowDirection = FlowDirection.LeftToRight; // addresses, numbers, and tax identifiers read left to right
                // The trimmed text is both the change-detection value and the value sent, so
                // surrounding spaces never reach the server.
                Bind(key, () => box.Text.Trim());
                return box;
            }
            internal void Country() {
                // The placeholder pairs an empty key with a prompt and comes before the country
                // list.
                Options("country", "Pays *", new[] { Pair("", "Choisir un pays") }.Concat(Countries()));
            }
            internal void Options(string key, string caption, IEnumerable<KeyValuePair<string, string>> options) {
                var cell = Section.Cell();
                // Option labels are translated and their keys pass through unchanged, and the
                // baseline value for the key is handed to the combo box.
                var combo = view.Option(cell, NativeLanguage.Text(caption), options.Select(item => Pair(item.Key, NativeLanguage.Text(item.Value))), baseline.Text(key));
                StyleField(cell, combo);
                Bind(key, () => Choice(combo));
            }
            // Programmatic styling cannot match the current theme as well as the
            // theme's own template does, so it stays to the field-level chrome:
            // the caption becomes a real label for the assistive tree, and required
            // fields say so.
            private static void StyleField(StackPanel cell, Control control) {
                // Assumes the caption TextBlock is the cell's first child. The cast throws if
                // anything else is there.
                var label = (TextBlock)cell.Children[0];
                label.FontSize = 13;
                label.FontWeight = FontWeights.SemiBold;
                label.Margin = new Thickness(0, 0, 0, 6);
                control.Margin = new Thickness(0);
                AutomationProperties.SetLabeledBy(control, label);
                // Required-ness is read from the translated caption, so a field counts as required
                // only if its translation still ends with an asterisk, as in "Pays *".
                AutomationProperties.SetIsRequiredForForm(control, label.Text.TrimEnd().EndsWith("*", StringComparison.Ordinal));
            }
            internal Dictionary<string, object> Changes(DayRow latest) {
                var edits = new Dictionary<string, object>();
                foreach (var field in fields) {
                    var key = field.Key;
                    var value = field.Value();
                    // Unchanged fields are left out, so the section sends only what the user
                    // edited.
                    if (value == displayed[key]) {
                        continue;
                    }
                    // Example: the baseline city is "Lyon" and the user types "Paris". The check
                    // passes if the server still holds "Lyon" or already holds "Paris". If someone
                    // else saved "Nice", the check fails with the refresh message.
                    Require(latest.Text(key) == baseline.Text(key) || latest.Text(key) == value,
                        NativeLanguage.Text("Ce réglage a changé. Actualisez la page avant de le modifier."));
                    edits[key] = value;
                }
                return edits;
            }
            internal Dictionary<string, object> Payload(Dictionary<string, object> edits, DayRow latest) {
                // Works on a copy because Accept later casts each edit value to string, and the
                // year conversion below must not reach the edits.
                var patch = new Dictionary<string, object>(edits);
                if (Endpoint == "practice-details/save") {
                    // These endpoints take a full set of values, so fields the user did not touch
                    // are filled in from the latest server document.
                    FillMissing(patch, latest, "name", "phone", "address", "city", "email", "description");
                } else if (Endpoint == "professional-informations/save") {
                    FillMissing(patch, latest, "practiceType", "mainSpecialty", "year");
                    Require(!string.IsNullOrWhiteSpace((string)patch["practiceType"]),
                        NativeLanguage.Text("Choisissez un type de cabinet."));
                    int year;
                    // Integer style with the invariant culture allows surrounding spaces and a
                    // sign. Example: "1998" passes, while "1899", a future year, "-5" and "19a8"
                    // all fail the check.
                    Require(int.TryParse((string)patch["year"], NumberStyles.Integer, CultureInfo.InvariantCulture, out year) &&
                            year >= 1900 && year <= DateTime.Today.Year, NativeLanguage.Text("Saisissez une année de création valide."));
                    // The request carries the year as a number, while the edits keep the typed
                    // string.
                    patch["year"] = year;
                }
                return patch;
            }
            private static void FillMissing(Dictionary<string, object> patch, DayRow latest, params string[] required) {
                // Keys that are already present, meaning edited values, win over server values.
                foreach (var key in required)
                    if (!patch.ContainsKey(key)) patch[key] = latest.Text(key);
            }
            // Advance the comparison baseline only for fields the server accepted.
            internal void Accept(Dictionary<string, object> edits, Dictionary<string, object> payload) {
                var accepted = new Dictionary<string, object>();
                foreach (var edit in edits) {
                    // The displayed value takes the string the user saved, so HasChanges turns
                    // false again for this field.
                    displayed[edit.Key] = (string)edit.Value;
                    // The baseline gets the value as it was sent, so a saved year goes in as an
                    // int.
                    accepted[edit.Key] = payload[edit.Key];
                }
                // The next Changes call compares the server against the values just saved, not
                // against the document first loaded.
                baseline = baseline.WithUpdate(new DayRow(accepted));
            }
        }

        // A practice section: a headed card whose fields fill one or two columns, and whose
        // sentences span the card. Owns the grid, so the columns cannot drift apart.
        private sealed partial class PracticeCard {
            /// <summary>
            /// Every new cell re-runs the layout of the whole card.
            /// </summary>
            internal StackPanel Cell(bool span = false) {
                var cell = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
                fields.Children.Add(cell);
                if (span) {
                    fullWidth.Add(cell);
                }
                ArrangeFields();
                return cell;
            }
            private void ArrangeFields() {
                // Fields fill the card in rows of two; a sentence takes a row of its own.
                var slot = 0;
                foreach (UIElement cell in fields.Children) {
                    // When the card is not wide, every cell spans, which gives a single column.
                    var span = !wide || fullWidth.Contains(cell);
                    if (span && slot % 2 == 1) slot += 1;   // a sentence never shares a row
                    // Example: a normal field A, a sentence B and normal fields C and D. A gets
                    // slot 0 (row 0, left). B finds slot 1 odd, moves to 2, takes row 1, and moves
                    // the count to 4. C gets slot 4 (row 2, left) and D gets slot 5 (row 2,
                    // right), which ends at slot 6.
                    var row = slot / 2;
                    if (row == fields.RowDefinitions.Count)
                        fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(cell, row);
                    // Fields go in grid columns 0 and 2, and a span of 3 covers both plus column 1
                    // between them.
                    Grid.SetColumn(cell, (slot % 2) * 2);
                    Grid.SetColumnSpan(cell, span ? 3 : 1);
                    slot += span ? 2 : 1;
                }
                // Example: ending at slot 5 gives 3 rows. Trailing rows left from an earlier,
                // longer arrangement are removed.
                var rows = (slot + 1) / 2;
                while (fields.RowDefinitions.Count > rows)
                    fields.RowDefinitions.RemoveAt(fields.RowDefinitions.Count - 1);
            }
        }

        private async Task Sms(string language) {
            // Each call reloads the templates for the locale and builds the page again, which is
            // how the language switch and saves refresh it.
            var data = new DayRow(await Read("sms/templates?locale=" + language));
            Heading(null);
            var switches = new StackPanel { Width = 198, HorizontalAlignment = HorizontalAlignment.Left };
            Body.Children.Add(switches);
            // The picker offers only the first five languages.
            var lang = Select(switches, NativeLanguage.Text("Langue des modèles"), Languages.Take(5), language);
            // Picking another language reloads the page for that locale through Run.
            lang.SelectionChanged += (sender, args) => Run(() => Sms(Choice(lang)));
            Body.Children.Add(Label(NativeLanguage.Text("Les aperçus utilisent des données patient fictives."), 13, false, true));
            var examples = data.Child("previewVariables");
            var gallery = SmsGallery();
            var items = Rows(data, "templates");
            foreach (var item in items) {
                // Each card opens the editor for its own template item, passing the maxLength from
                // the response.
                var card = new SmsMessageCard(NativeLanguage.Text(EventName(item.Text("eventKey"))), language,
                    item.Text("message"), examples, () => SmsEditor(item, language, (int)data.Number("maxLength"), examples),
                    Flag(item, "enabled"), Strings(item.Get("variables"))) { Margin = new Thickness(5, 4, 5, 6) };
                gallery.Children.Add(card);
            }
            // An empty template list shows a message instead of leaving an empty gallery.
            if (items.Count == 0)
                Body.Children.Add(Label(NativeLanguage.Text("Aucun modèle SMS pour cette langue."), 14, false, false));
        }
        private void SmsEditor(DayRow item, string locale, int maxLength, DayRow examples) {
            var key = item.Text("eventKey");
            var layout = new Grid();
            // The message takes the width left by the preview, so that it wraps.
            layout.ColumnDefinitions.Add(new ColumnDefinition());
            // The preview column starts at zero width, and SizeChanged widens it once the layout
            // is measured.
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
            var message = TextField(layout, NativeLanguage.Text("Message"), item.Text("message"), true, 0);
            Grid.SetColumn(message.Parent as UIElement, 0);
            message.Style = (Style)FindResource("DrawerInput");
            message.VerticalContentAlignment = VerticalAlignment.Top;
            message.MinHeight = 116; message.AcceptsReturn = true; message.TextWrapping = TextWrapping.Wrap;
            var enabled = Check(layout, NativeLanguage.Text("Utiliser ce texte"), Flag(item, "enabled"), 1);
            var preview = new SmsMessageCard(null, locale, item.Text("message"), examples, () => Run(() => Sms(locale)), Flag(item, "enabled"), Strings(item.Get("variables")));
            GridRow(layout, preview, 2);
            // Below 680 the preview drops beneath the message and its switch instead of sitting
            // beside them.
            layout.SizeChanged += (sender, e) => {
                // Example: at 700 wide, column 1 gets 0.9 star and the preview moves to row 0 of
                // that column. At 600 wide, column 1 collapses and the preview goes under the
                // switch in row 2.
                bool wide = e.NewSize.Width >= 680;
                layout.ColumnDefinitions[1].Width = wide ? new GridLength(0.9, GridUnitType.Star) : new GridLength(0);
                Grid.SetColumn(preview, wide ? 1 : 0);
                Grid.SetRow(preview, wide ? 0 : 2);
                preview.Margin = wide ? new Thickness(12, 0, 0, 0) : new Thickness(0, 8, 0, 0);
            };
            // The preview shows the doctor's own unsaved words.
            message.TextChanged += (sender, args) => preview.ShowDraft(message.Text);
            Editor("Modifier le modèle SMS", "Écrivez le message envoyé aux patients.", () => Run(async () => {
                // The server renders the unsaved text, and its rendered body replaces what the
                // preview shows.
                var response = await Write(HttpMethod.Post, "sms/templates/preview", new { eventKey = key, locale, body = message.Text });
                var rendered = new DayRow(response);
                preview.Message.Text = rendered.Text("body");
            }), async () => {
                // Re-reads the locale's templates and picks out this event's template.
                var latest = Rows(new DayRow(await Read("sms/templates?locale=" + locale)), "templates").FirstOrDefault(r => r.Text("eventKey") == key);
                // Refuses the save if the template is gone, or if its message or enabled flag
                // changed since the editor opened.
                Require(latest != null && latest.Text("message") == item.Text("message") && Flag(latest, "enabled") == Flag(item, "enabled"), NativeLanguage.Text("Le modèle a changé. Rouvrez-le avant d’enregistrer."));
                object template;
                // The reset is sent only when both the text and the switch equal their defaults.
                // Otherwise the explicit body and switch are sent.
                if (message.Text == item.Text("defaultMessage") && enabled.IsChecked == Flag(item, "defaultEnabled")) {
                    // Saving the shipped text and switch removes the override row, so
                    // future application updates apply instead of being shadowed.
                    template = new { eventKey = key, reset = true };
                } else {
                    template = new { eventKey = key, body = message.Text, enabled = enabled.IsChecked == true };
                }
                await Write(HttpMethod.Put, "sms/templates", new { locale, templates = new[] { template } });
                // Cleared before the reload so that rebuilding the page is not treated as leaving
                // unsaved work.
                Dirty = false;
                await Sms(locale);
                SetNotice(NativeLanguage.Text("Modèle enregistré."));
            }, new[] {
                new KeyValuePair<string, Action>(NativeLanguage.Text("Utiliser le texte original"), () => { message.Text = item.Text("defaultMessage"); enabled.IsChecked = Flag(item, "defaultEnabled"); Dirty = true; })
            }, layout, () => Run(() => Sms(locale)));
        }

        private async Task Messaging() {
            // Each call reloads the channel settings and rebuilds the list of channel cards.
            var data = new DayRow(await Read("messaging/settings"));
            var channels = data.Child("channels");
            Heading(null);
            Button(Actions, NativeLanguage.Text("Utilisation"), ShowCurrentUsage, false, false);
            foreach (var channel in new[] { Pair("sms", NativeLanguage.Text("SMS")), Pair("whatsapp", NativeLanguage.Text("WhatsApp")), Pair("rcs", NativeLanguage.Text("RCS")) }) {
                // Channels missing from the response get no card. Cards follow the fixed order
                // SMS, WhatsApp, RCS.
                var sender = channels.Child(channel.Key);
                if (sender == null) continue;
                var card = Card(Body, channel.Value);
                Fact(card, NativeLanguage.Text("Expéditeur"), TeamView.First(sender.Text("displaySender"), sender.Text("sender"), "Non renseigné"));
                // A ready channel shows as ready even if it is also enabled. An enabled channel
                // that is not ready shows as still being configured.
                Fact(card, NativeLanguage.Text("Statut"), Flag(sender, "ready") ? "Prêt" : Flag(sender, "enabled") ? NativeLanguage.Text("Configuration en cours") : "Désactivé");
                Button(card, NativeLanguage.Text("Configurer ") + channel.Value, () => Sender(channel.Key, channel.Value, sender), false, true);
            }
        }
        private void Sender(string channel, string name, DayRow sender) {
            var form = new StackPanel();
            // Falls back to the sender value when the phone value is empty.
            var phone = TextField(form, NativeLanguage.Text("Numéro envoyeur"), sender.Text("phone") == "" ? sender.Text("sender") : sender.Text("phone"), false);
            phone.FlowDirection = FlowDirection.LeftToRight;
            var enabled = Check(form, NativeLanguage.Text("Utiliser ce canal"), Flag(sender, "enabled"), 0);
            // Only WhatsApp gets the automatic-reply switch. For other channels the variable stays
            // null.
            var assistant = channel == "whatsapp" ? Check(form, NativeLanguage.Text("Autoriser la réponse automatique"), Flag(sender, "assistantEnabled"), 0) : null;
            Editor(NativeLanguage.Text("Configurer ") + name, NativeLanguage.Text("Utilisez le numéro approuvé pour l’organisation."), (action, code) => Run(async () => {
                // Tests the number currently typed, not the saved one, and appends the server's
                // detail text to the page body.
                var status = new DayRow(await Write(HttpMethod.Post, "messaging/senders/test", new { channel, phone = phone.Text, action, code }));
                Body.Children.Add(Label(status.Text("detail")));
            }), async () => {
                    // The typed phone number goes out as the sender, with a fixed connection name
                    // of "public".
                    var patch = new Dictionary<string, object> { { "channel", channel }, { "enabled", enabled.IsChecked == true }, { "sender", phone.Text }, { "connectionName", "public" } };
                    var work = assistant;
                    // assistantEnabled is included only when the WhatsApp switch exists, so other
                    // channels never send it.
                    if (work != null) patch["assistantEnabled"] = work.IsChecked == true;
                    // Reloading after the save shows what persisted instead of this draft.
                    await Write(HttpMethod.Put, "messaging/settings", new { name = NativeLanguage.Text("Canaux"), settings = new { channels = new[] { patch } } });
                    Dirty = false;
                    // Rebuilds the channel cards from a fresh read before confirming the save.
                    await Messaging();
                    SetNotice(name + NativeLanguage.Text(" enregistré."));
                }, form);
        }
    }
}
