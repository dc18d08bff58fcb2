/*
 * Builds the survey settings screens from data read at "nps/settings" and "nps/templates". Each
 * survey event that has a rule gets a card of inputs and a closure that checks them and builds
 * that event's part of the payload. Save runs every closure and PUTs the results as one dictionary
 * keyed by event. The questionnaire list and the Google review screen are separate screens reached
 * from the action buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyteRel.Native
{
    public sealed partial class SettingsView : CabinetPage
    {
        private async Task LoadSurveySettings()
        {
            var current = await Read("nps/settings");
            var rules = new DayRow(current).Child("rules");
            // Templates are read once here and shared by the questionnaire button and every
            // event's questionnaire choice.
            var templates = Rows(new DayRow(await Read("nps/templates")), "items");
            Screen(NativeLanguage.Text("Réglages des enquêtes"), () => Run(Load), "Satisfaction");
            Button(Actions, NativeLanguage.Text("Questionnaires"), () => Templates(templates));
            Button(Actions, NativeLanguage.Text("Avis Google"), () => Run(Google));
            var entries = new Dictionary<string, Func<object>>();
            foreach (var key in SurveyEvents)
            {
                var rule = rules == null ? null : rules.Child(key);
                // Events without a rule get no card and no entry, so they are left out of the
                // saved dictionary; if "rules" is missing, the dictionary is empty.
                if (rule == null) { continue; }
                var card = Card(Body, EventName(key));
                var enabled = Toggle(card, NativeLanguage.Text("Activer l’enquête"), Flag(rule, "enabled"));
                var classes = Strings(rule.Get("channels"));
                var email = Toggle(card, NativeLanguage.Text("Par e-mail"), classes.Contains("email"));
                var sms = Toggle(card, NativeLanguage.Text("Par SMS"), classes.Contains("sms"));
                var delay = TextField(card, NativeLanguage.Text("Délai d’envoi (heures)"), rule.Text("delayHours"), false);
                // Only questionnaires whose eventKind matches this event are offered, as id/name
                // pairs, with the rule's current templateId preselected.
                var model = Option(card, NativeLanguage.Text("Questionnaire"), templates.Where(m => m.Text("eventKind") == key).Select(m => new KeyValuePair<string, string>(m.Text("id"), m.Text("name"))), rule.Text("templateId"));
                // The closure reads the controls only when Save calls it, so the checks see the
                // values at save time.
                entries[key] = () =>
                {
                    var hours = 0;
                    // The range is inclusive: "24" and "720" pass, while "-1", "721" and "abc"
                    // fail.
                    Require(int.TryParse(delay.Text, out hours) && hours >= 0 && hours <= 720, "Le délai doit être compris entre 0 et 720 heures.");
                    Require(email.IsChecked == true || sms.IsChecked == true, "Choisissez au moins un canal par enquête.");
                    // Unchecked channels become null and are filtered out, so with only SMS
                    // checked, channels is ["sms"].
                    return new { enabled = enabled.IsChecked == true, channels = new[] { email.IsChecked == true ? "email" : null, sms.IsChecked == true ? "sms" : null }.Where(s => s != null).ToArray(), delayHours = hours, templateId = Choice(model) };
                };
            }
            Save(Actions, async () =>
            {
                // Every closure runs here, so one failed check stops the whole save before
                // anything is written.
                await Write(HttpMethod.Put, "nps/settings", entries.ToDictionary(k => k.Key, k => k.Value()));
                await Saved();
            });
        }

        /// <summary>
        /// Reads the templates again and passes their items to the list overload.
        /// </summary>
        private async Task Templates()
        {
            Templates(Rows(new DayRow(await Read("nps/templates")), "items"));
        }

        /// <summary>
        /// The questionnaires the survey rules can choose from, each with the event it follows.
        /// </summary>
        private void Templates(List<DayRow> templates)
        {
            // The back action reloads the survey settings screen.
            Screen(NativeLanguage.Text("Questionnaires"), () => Run(LoadSurveySettings), NativeLanguage.Text("Réglages des enquêtes"));
            if (templates.Count == 0) Body.Children.Add(Label(NativeLanguage.Text("Aucun questionnaire enregistré."), 14, false, true));
            foreach (var template in templates)
            {
                var card = Card(Body, template.Text("name"));
                Fact(card, NativeLanguage.Text("Événement"), EventName(template.Text("eventKind")));
            }
        }

        private async Task Google()
        {
            var review = new DayRow(await Read("nps/google-review")).Child("googleReview");
            Screen(NativeLanguage.Text("Avis Google"), () => Run(Load), "Satisfaction");
            var card = Card(Body, null);
            var enabled = Toggle(card, NativeLanguage.Text("Proposer de laisser un avis Google"), Flag(review, "enabled"));
            var url = TextField(card, NativeLanguage.Text("Lien Google du cabinet"), review.Text("url"), false);
            Save(Actions, async () =>
            {
                // The link is trimmed, and an unset toggle counts as disabled.
                await Write(HttpMethod.Put, "nps/google-review", new { enabled = enabled.IsChecked == true, url = url.Text.Trim() });
                await Saved();
            });
        }
    }
}
