/*
 * Builds the group-message campaign composer: it loads communication metadata and saved templates,
 * offers the models that fit the chosen channel, and saves the composed campaign as a draft.
 * AvailableTemplates must run before the other instance members, because it fills metadata,
 * channel, identity and templates, which SupportsChannel, AvailableModels and Save then read. Save
 * sends the chosen model, action config and selected patients to the server, keeps the returned
 * item as the record for later updates, and then opens either the review or the composer again.
 * The static helpers turn server codes into translated labels and read loosely typed JSON values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace CyteRel.Native
{
    public partial class DashboardView : UserControl
    {
        private sealed partial class GroupMessageFlow
        {
            /// <summary>
            /// Keys are the channel codes sent to the server; the French labels are translated only
            /// when shown, in ChannelName. The order sms, email, whatsapp sets which channel
            /// AvailableTemplates picks first.
            /// </summary>
            private static readonly KeyValuePair<string, string>[] Channels = new[]{CabinetPage.Pair("sms", "SMS"), CabinetPage.Pair("email", "E-mail"), CabinetPage.Pair("whatsapp", "WhatsApp")};
            private static readonly KeyValuePair<string, string>[] Actions = new[] { CabinetPage.Pair("none", "Message informatif"), CabinetPage.Pair("appointment_confirmation", "Confirmer le rendez-vous"), CabinetPage.Pair("appointment_reschedule", "Changer de rendez-vous"), CabinetPage.Pair("dentist_absence", "Absence du dentiste"), CabinetPage.Pair("nps", "Satisfaction et avis Google") };
            /// <summary>
            /// The embedded resource is read and parsed once, on the first access to Value, and
            /// then shared. A Lazy built with a factory caches an exception thrown by it, so a
            /// failed read fails again on every later access.
            /// </summary>
            private static readonly Lazy<List<DayRow>> Presets = new Lazy<List<DayRow>>(() =>
            {
                using (Stream source = typeof(DashboardView).Assembly.GetManifestResourceStream("CyteRel.GroupMessagePresets.fr"))
                using (StreamReader reader = new StreamReader(source))
                {
                    return DayRow.List(new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()));
                }
            });
            private static string Exclusion(string reason)
            {
                // Both duplicate codes share one message, and any code not listed gets the generic
                // fallback text.
                switch (reason)
                {
                    case "opted_out": return NativeLanguage.Text("Le patient a refusé ce canal.");
                    case "no_consent": return NativeLanguage.Text("Accord non enregistré pour ce canal.");
                    case "invalid_email": return NativeLanguage.Text("Adresse e-mail manquante ou invalide.");
                    case "invalid_phone": return NativeLanguage.Text("Numéro de téléphone manquant ou invalide.");
                    case "duplicate_email":
                    case "duplicate_phone": return NativeLanguage.Text("Coordonnée déjà retenue pour cet envoi.");
                    case "message_too_long": return NativeLanguage.Text("Message trop long pour ce canal.");
                    case "action_public_url_required": return NativeLanguage.Text("Le lien patient nécessite une adresse publique accessible.");
                    case "action_appointment_missing": return NativeLanguage.Text("Aucun rendez-vous à venir dans la sélection.");
                    case "google_review_missing": return NativeLanguage.Text("Lien d’avis Google manquant dans les réglages.");
                    default: return NativeLanguage.Text("Destinataire indisponible pour ce message.");
                }
            }
            private static string ScheduledStatus(DayRow campaign)
            {
                switch (campaign.Status)
                {
                    case "draft": return NativeLanguage.Text("Brouillon");
                    // A queued campaign with no scheduled_at is waiting for an immediate send,
                    // while one with a time is programmed for later.
                    case "queued": return campaign.Text("scheduled_at") == "" ? NativeLanguage.Text("Mis en file d’envoi") : NativeLanguage.Text("Envoi programmé");
                    case "running": return NativeLanguage.Text("En cours d’envoi");
                    case "completed": return NativeLanguage.Text("Envoi terminé");
                    case "cancelled": return NativeLanguage.Text("Annulé");
                    case "failed": return NativeLanguage.Text("Échec d’envoi");
                    // Unknown statuses are shown raw and untranslated.
                    default: return campaign.Status;
                }
            }
            private static string DefaultAction(DayRow item)
            {
                return item.Text("event_kind") == "" ? "none" : item.Text("event_kind");
            }
            static string RecipientCount(int number)
            {
                // The suffix carries its own leading space, so 1 gives "1 patient" and both 0 and
                // 3 take the plural.
                return number + (number == 1 ? NativeLanguage.Text(" patient") : NativeLanguage.Text(" patients"));
            }
            static string ChannelName(string key)
            {
                // An unknown key makes FirstOrDefault return a default pair whose Value is null;
                // the key itself is returned only if the translation then yields null.
                return NativeLanguage.Text(Channels.FirstOrDefault(item => item.Key == key).Value) ?? key;
            }
            private static string[] Strings(object value)
            {
                // A value that is not an array gives an empty result, and elements that are not
                // strings are dropped, so {"a", 3, null} becomes ["a"].
                object[] values = value as object[] ?? new object[0];
                return values.OfType<string>().ToArray();
            }
            private static string Path(DayRow campaign)
            {
                // Escaping keeps an id that contains a slash or other reserved characters inside a
                // single path segment.
                return "communications/campaigns/" + Uri.EscapeDataString(campaign.Id);
            }
            private static bool Enabled(DayRow row, string key)
            {
                // Only a boxed boolean true counts; a missing row, a missing key, the string
                // "true" and the number 1 are all treated as disabled.
                return row != null && Equals(row.Get(key), true);
            }
            private static List<DayRow> Rows(DayRow row, string key)
            {
                // When the key is missing, an empty array is passed instead of null.
                return DayRow.List(row.Get(key) ?? new object[0]);
            }
            private bool SupportsChannel(KeyValuePair<string, string> item)
            {
                // If metadata has no channels child, Enabled gets null and reports the channel as
                // unsupported.
                return Enabled(this.metadata.Child("channels"), item.Key);
            }
            private bool MatchesComposerModel(DayRow row)
            {
                return row.Text("channel") == this.channel && !Enabled(row, "archived") && ValidModel(row);
            }
            // Preload metadata and model catalogues, then open the current editor.
            private async Task AvailableTemplates(CancellationToken token)
            {
                // Both requests start before either is awaited, so they run at the same time, and
                // WhenAll rethrows if either one fails.
                Task<object> metadataTask = this.view.api.DashboardReadAsync("communications/metadata", token);
                Task<object> templatesTask = this.view.api.DashboardReadAsync("communications/campaign-templates", token);
                await Task.WhenAll(metadataTask, templatesTask);
                // Cancellation is checked before any field changes, so a cancelled load leaves the
                // earlier state in place.
                token.ThrowIfCancellationRequested();
                this.metadata = new DayRow(metadataTask.Result);
                // A channel the user already chose is kept. Otherwise the first channel enabled in
                // the metadata wins, and if none is enabled, the default pair's null key falls
                // back to "sms".
                if (this.channel == "")
                {
                    KeyValuePair<string, string> first = Channels.FirstOrDefault(this.SupportsChannel);
                    this.channel = first.Key ?? "sms";
                }
                DayRow response = new DayRow(templatesTask.Result);
                this.identity = response.Child("email_identity");
                this.templates = Rows(response, "items");
                this.Composer();
            }
            private IEnumerable<DayRow> AvailableModels()
            {
                // The saved templates are materialised once, so the duplicate check below tests
                // the same set that was yielded.
                DayRow[] templates = this.templates
                    .Where(MatchesComposerModel)
                    .ToArray();
                // Because this method is an iterator, its filtering runs again each time the
                // result is enumerated, using the current channel and templates.
                foreach (DayRow template in templates)
                    yield return template;
                // SMS and e-mail also offer the built-in French starters.
                if (this.channel != "whatsapp")
                    foreach (DayRow preset in Presets.Value)
                    {
                        string name = preset.Text("name");
                        // A preset is hidden only when a saved French template has the same name;
                        // a saved "en" template with that name does not hide it.
                        if (!templates.Any(item => item.Text("language") == "fr" && item.Text("name") == name))
                            yield return preset.WithUpdate(new DayRow(new Dictionary<string, object> { {"channel", this.channel}, {"subject", name}, {"purpose", "transactional"}, {"email_style", this.channel == "email" ? "modern" : "plain"} }));
                    }
            }
            // Save the campaign as a draft, then open its review when asked.
            private async Task Save(bool review, CancellationToken token)
            {
                // The date is parsed only when the campaign is scheduled, and it must match the
                // exact minute-precision format with a literal T between date and time.
                CabinetPage.Require(!this.scheduled || DateTime.TryParseExact(this.localSchedule, "yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime sendAt), NativeLanguage.Text("Indiquez une date et une heure d’envoi valides."));
                CabinetPage.Require(this.model != null, NativeLanguage.Text("Choisissez un modèle."));
                IDictionary<string, object> savedConfig = this.model.Get("event_config") as IDictionary<string, object>;
                // The saved config is copied, so the edits below do not change the model's own
                // dictionary, and a missing or non-dictionary config starts empty.
                Dictionary<string, object> config = savedConfig == null ? new Dictionary<string, object>() : new Dictionary<string, object>(savedConfig);
                if (this.action == "appointment_confirmation" || this.action == "appointment_reschedule" || this.action == "dentist_absence")
                {
                    // A new draft gathers the ids of the appointments in every selected audience
                    // group, dropping empty ids and duplicates, while a reopened campaign keeps
                    // its saved appointment ids.
                    string[] appointments = !this.reopening
                        ? this.audience
                            .Where(patient => this.selected.Contains(patient.Key))
                            .SelectMany(patient => patient)
                            .Select(visit => visit.Data.Id)
                            .Where(id => id != "")
                            .Distinct()
                            .ToArray()
                        : this.savedAppointments;
                    // Limit bounds the count, and the message is shown both when nothing is
                    // selected and when too much is selected.
                    CabinetPage.Require(appointments.Length > 0 && appointments.Length <= Limit, NativeLanguage.Text("Pour ce modèle, sélectionnez entre 1 et 500 rendez-vous dans le calendrier."));
                    config["appointment_ids"] = appointments;
                }
                // An informative message carries no config at all, while other actions such as nps
                // keep the saved config unchanged.
                if (this.action == "none")
                    config.Clear();
                // Empty purpose and style fall back to transactional and plain. scheduled_at is
                // always sent as null, and the local schedule goes only with a scheduled campaign.
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    {"name", this.model.Text("name")},
                    {"channel", this.channel},
                    {"body", this.model.Text("body")},
                    {"subject", this.model.Text("subject")},
                    {"purpose", this.model.Text("purpose") == "" ? "transactional" : this.model.Text("purpose")},
                    {"provider_template", this.model.Get("provider_template")},
                    {"email_style", this.model.Text("email_style") == "" ? "plain" : this.model.Text("email_style")},
                    {"email_signature", this.model.Get("email_signature")},
                    {"event_kind", this.action},
                    {"event_config", config},
                    {"patient_ids", this.selected.ToArray()},
                    {"scheduled_at", null},
                    {"scheduled_local", this.scheduled ? this.localSchedule : null}
                };
                // A first save posts to the campaign collection, while later saves put to the
                // record's own path and echo back the revision last read from the server.
                string path = this.record == null ? Campaigns : Path(this.record);
                if (this.record != null)
                    payload["revision"] = this.record.Get("revision");
                object result = await this.view.api.DashboardWriteAsync(this.record == null ? HttpMethod.Post : HttpMethod.Put, path, payload, token);
                token.ThrowIfCancellationRequested();
                // The returned item replaces the record, so the next save becomes an update of
                // this draft rather than a new one.
                this.record = new DayRow(result).Child("item");
                CabinetPage.Require(this.record != null && this.record.Id != "", NativeLanguage.Text("Le brouillon du cabinet est illisible."));
                // With review requested, the saved campaign is loaded for review; otherwise the
                // composer is rebuilt with a confirmation message.
                if (review)
                    await this.Load(token);
                else
                    this.Composer("Brouillon enregistré.", false);
            }
        }
    }
}
