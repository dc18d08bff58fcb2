/*
 * Builds two settings screens on this partial page: the satisfaction survey results and the
 * payroll reminder settings. Results fetches one page of survey results for an event kind, a reply
 * filter and a date range, then rebuilds the body: headline metrics, a filter card, a collapsible
 * summary per event, the paged list of invitations, and paging buttons. Each button calls Results
 * again with new arguments, so the screen's state lives only in its parameters and in the closures
 * built here. LoadPayrollRules reads the payroll settings and builds editable controls. Saving
 * checks the input, sends a PUT, clears Dirty and reloads the screen.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CyteRel.Native
{
    public sealed partial class SettingsView : CabinetPage
    {
        /// <summary>Each feedback event's results are shown to those who manage the surveys.</summary>
        bool HasPermission(string eventKind) => Can("NPS_MANAGE");

        /// <summary>
        /// kind and feedback must not be null, because Uri.EscapeDataString rejects null. from and
        /// to may be null, in which case they are sent as empty strings.
        /// </summary>
        async Task Results(int page, string kind, string feedback, string from, string to)
        {
            // Every request includes cabinet data and asks for pages of 10 items. The page number
            // comes from the caller, and the server's reply decides which page is actually shown
            // (see the paging code at the end).
            object data = await Read("nps/results?includeCabinet=1&pageSize=10&page=" + page
                + "&feedback=" + Uri.EscapeDataString(feedback)
                + "&eventKind=" + Uri.EscapeDataString(kind)
                + "&from=" + Uri.EscapeDataString(from ?? "")
                + "&to=" + Uri.EscapeDataString(to ?? ""));
            var row = new DayRow(data);
            Heading(null);
            Button(Actions, NativeLanguage.Text("Réglages des enquêtes"), () => Run(LoadSurveySettings), false, true);
            var overall = row.Child("summary");
            // allowed is every feedback event that passes HasPermission.
            var allowed = FeedbackEvents.Where(HasPermission).ToArray();
            // shown keeps the summary of each allowed event that is present in the reply. The
            // headline counts are summed over these summaries.
            var shown = allowed.Select(value => overall == null ? null : overall.Child(value)).Where(value => value != null).ToArray();
            // clinic narrows shown to the doctor_nps summary only, so the NPS headline ignores
            // every other event kind.
            var clinic = allowed.Where(value => value == "doctor_nps").Select(value => overall == null ? null : overall.Child(value)).Where(value => value != null).ToArray();
            var highlights = new UniformGrid { Columns = 3 };
            // The number of columns follows the grid's width. For example, 700 px gives 2 columns
            // and 500 px gives 1.
            highlights.SizeChanged += (sender, args) => highlights.Columns = highlights.ActualWidth < 640 ? 1 : highlights.ActualWidth < 960 ? 2 : 3;
            AutomationProperties.SetAutomationId(highlights, "SatisfactionHighlights");
            Body.Children.Add(highlights);
            var responses = shown.Sum(item => item.Number("responses"));
            SatisfactionMetric(highlights, "Réponses reçues", responses.ToString("N0", NativeLanguage.Culture), "M3,3 H21 V16 H10 L5,20 V16 H3 Z M7,8 H17 M7,12 H13", "");
            // For cabinet feedback the middle metric is the count of "Très bien" answers, because
            // that survey has no NPS score.
            if (kind == "cabinet_feedback")
            {
                var happy = shown.Sum(item => item.Number("promoters"));
                SatisfactionMetric(highlights, "Très bien", happy.ToString("N0", NativeLanguage.Culture), "M3,12 A9,9 0 1 0 21,12 A9,9 0 1 0 3,12 Z M8,14 Q12,20 16,14 M8,9 H9 M15,9 H16", "Positive");
            }
            else
            {
                var answered = clinic.Sum(item => item.Number("responses"));
                // NPS is 100 × (promoters − detractors) / responses. For example, 7 promoters and
                // 2 detractors out of 12 responses gives 100 × 5 / 12, about 41. When there are no
                // answers a dash is shown, so nothing is divided by zero.
                var score = clinic.Sum(item => item.Number("promoters") - item.Number("detractors"));
                SatisfactionMetric(highlights, "Score NPS", answered == 0 ? "—" : (100 * score / answered).ToString("+#0.#;-#0.#;0", NativeLanguage.Culture), "M3,20 H21 M5,16 L10,11 14,14 20,6 M15,6 H20 V11", "");
            }
            // Detractors across all shown events are the replies flagged for follow-up.
            var followUps = shown.Sum(item => item.Number("detractors"));
            SatisfactionMetric(highlights, "Retours à suivre", followUps.ToString("N0", NativeLanguage.Culture), "M4,19 V4 M5,5 Q9,2 13,5 Q17,8 20,5 V14 Q17,17 13,14 Q9,11 5,14", "Neutral");
            var controls = Card(Body, null);
            var inputs = new UniformGrid { Columns = 2 };
            inputs.SizeChanged += (sender, args) => inputs.Columns = inputs.ActualWidth < 640 ? 1 : 2;
            controls.Children.Add(inputs);
            // Each call adds a fresh panel to the inputs grid, so the four filters are laid out in
            // the order they are created.
            Func<StackPanel> field = () => { var panel = new StackPanel(); inputs.Children.Add(panel); return panel; };
            // The empty value means all events. The list offers every feedback event, not only the
            // allowed ones.
            var events = Select(field(), NativeLanguage.Text("Événement"), new[] { Pair("", NativeLanguage.Text("Tous les événements")) }.Concat(FeedbackEvents.Select(value => Pair(value, PatientWorkspace.FeedbackLabel(value)))), kind);
            var replies = Select(field(), NativeLanguage.Text("Afficher"), new[]
            {
                Pair("responded", NativeLanguage.Text("Réponses reçues")),
                Pair("detractors", NativeLanguage.Text("Retours à suivre")),
                Pair("", NativeLanguage.Text("Toutes les invitations et réponses"))
            }, feedback);
            var start = Date(field(), NativeLanguage.Text("Du"), from);
            var end = Date(field(), NativeLanguage.Text("Au"), to);
            start.Style = end.Style = (Style)FindResource("SatisfactionDateFilter");
            // When both dates are set, the start date must not be after the end date. Applying the
            // filters always goes back to page 1.
            Button(controls, NativeLanguage.Text("Appliquer les filtres"), () => Run(() => { Require(!start.SelectedDate.HasValue || !end.SelectedDate.HasValue || start.SelectedDate <= end.SelectedDate, NativeLanguage.Text("La date de début doit précéder la date de fin.")); return Results(1, Choice(events), Choice(replies), Iso(start), Iso(end)); }), true, false);
            // The lambda captures the page variable itself. Because page is reassigned further
            // down from the server's reply, Refresh reloads the page that was actually shown.
            Button(Actions, NativeLanguage.Text("Actualiser"), () => Run(() => Results(page, kind, feedback, from, to)), false, true);
            var stats = new UniformGrid { Columns = 2 };
            // The panel starts expanded only when a specific event kind is selected. With "all
            // events" it starts collapsed.
            var statsExpander = new Expander
            {
                Header = NativeLanguage.Text("Indicateurs de satisfaction"),
                Content = stats,
                Style = (Style)FindResource("FeedbackHistoryItem"),
                IsExpanded = kind != "",
                Margin = new Thickness(0, 0, 0, 14)
            };
            AutomationProperties.SetName(statsExpander, NativeLanguage.Text("Indicateurs de satisfaction"));
            Body.Children.Add(statsExpander);
            stats.SizeChanged += (sender, args) => stats.Columns = stats.ActualWidth < 600 ? 1 : 2;
            foreach (var value in allowed)
            {
                var summary = overall == null ? null : overall.Child(value);
                var card = Card(stats, PatientWorkspace.FeedbackLabel(value));
                // Cards with no responses show the empty note. A cabinet feedback card still lists
                // its three counts as zeros below the note.
                if (summary == null || summary.Number("responses") == 0) card.Children.Add(Label(NativeLanguage.Text("Aucune réponse pour le moment."), 13, false, true));
                if (value == "cabinet_feedback")
                {
                    Fact(card, NativeLanguage.Text("Très bien"), (summary == null ? 0 : summary.Number("promoters")).ToString(DayLabels.French));
                    Fact(card, NativeLanguage.Text("Correct"), (summary == null ? 0 : summary.Number("passives")).ToString(DayLabels.French));
                    Fact(card, NativeLanguage.Text("Mal passé"), (summary == null ? 0 : summary.Number("detractors")).ToString(DayLabels.French));
                }
                else if (summary != null)
                {
                    // A missing nps value shows a dash. Otherwise the score is printed with a sign
                    // and one decimal, for example "+41.7".
                    Fact(card, NativeLanguage.Text("Score NPS"), summary.Get("nps") == null ? "—" : summary.Number("nps").ToString("+#0.0;-#0.0;0", DayLabels.French));
                    Fact(card, NativeLanguage.Text("Réponses"), summary.Text("responses"));
                    Fact(card, NativeLanguage.Text("Taux de réponse"), summary.Get("responseRate") == null ? "—" : summary.Number("responseRate").ToString("0.#", DayLabels.French) + " %");
                }
            }
            // Any other value of feedback, including the empty "all" filter, gets the
            // invitations-and-responses title.
            var title = feedback == "detractors" ? "Retours à suivre" : feedback == "responded" ? "Réponses reçues" : "Invitations et réponses";
            var list = Card(Body, NativeLanguage.Text(title));
            var items = Rows(row, "items");
            if (items.Count == 0) list.Children.Add(Label(NativeLanguage.Text("Aucun résultat pour ces filtres."), 13, false, true));
            foreach (var item in items)
            {
                var block = new StackPanel { Margin = new Thickness(0, 8, 0, 5) };
                var itemBorder = new Border { Child = block, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 4, 0, 7) };
                itemBorder.SetResourceReference(Border.BorderBrushProperty, "PatientBorder");
                list.Children.Add(itemBorder);
                var header = new DockPanel();
                block.Children.Add(header);
                var response = item.Child("response");
                // The badge text depends on the item. Unanswered invitations show their status
                // label, cabinet feedback shows the sentiment label, and other answers show the
                // score, for example "8 / 10".
                var statusKey = response == null ? PatientWorkspace.FeedbackLabel(item.Status) : item.Text("eventKind") == "cabinet_feedback" ? PatientWorkspace.FeedbackLabel(response.Text("sentiment")) : response.Text("score") + " / 10";
                var tone = response == null ? "" : PatientWorkspace.FeedbackTone(response);
                var chip = Label(statusKey, 13, true, false);
                chip.Margin = new Thickness(0);
                // The tone picks the "Feedback…Text" and "Feedback…Gradient" resources. An empty
                // tone falls back to the muted and subtle keys. Resource references follow theme
                // changes at runtime.
                chip.SetResourceReference(TextBlock.ForegroundProperty, tone == "" ? "PatientMuted" : "Feedback" + tone + "Text");
                var badge = new Border { Child = chip, Padding = new Thickness(10, 4, 10, 4), CornerRadius = new CornerRadius(12), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                badge.SetResourceReference(Border.BackgroundProperty, tone == "" ? "PatientSubtle" : "Feedback" + tone + "Gradient");
                // The badge is docked to the right and added first, so the name added next fills
                // the rest of the header.
                DockPanel.SetDock(badge, Dock.Right);
                header.Children.Add(badge);
                var patientName = item.Text("patientName");
                // The name becomes a link only when the user may view patients and the item has a
                // patient id. Clicking it raises moduleRequested with that id if something is
                // subscribed.
                if (Can("PATIENT_VIEW") && item.Text("patientId") != "") Button(header, patientName, () => { if (moduleRequested != null) moduleRequested(item.Text("patientId")); }, false, true);
                else header.Children.Add(Label(patientName, 15, true, false));
                var eventName = PatientWorkspace.FeedbackLabel(item.Text("eventKind"));
                // The date shown is the submission time for answered items and the invitation's
                // creation time otherwise.
                var when = CabinetPage.LocalDate(response == null ? item.Text("createdAt") : response.Text("submittedAt"));
                block.Children.Add(Label(string.Join(" · ", new[] { eventName, when }), 13, false, true));
                if (response != null)
                {
                    if (response.Text("reason") != "") block.Children.Add(Label(PatientWorkspace.FeedbackLabel(response.Text("reason")), 13, false, true));
                    if (response.Text("comment") != "") block.Children.Add(Label(response.Text("comment"), 15, false, false));
                }
                // Each delivery adds one muted line in the form "channel · status".
                foreach (var delivery in Rows(item, "deliveries")) block.Children.Add(Label(PatientWorkspace.FeedbackLabel(delivery.Text("channel")) + " · " + PatientWorkspace.FeedbackLabel(delivery.Status), 12, false, true));
            }
            var controlsBar = new WrapPanel();
            list.Children.Add(controlsBar);
            // The page number is taken from the reply and kept at 1 or more. Every closure built
            // above or below that captures page sees this value.
            page = Math.Max(1, (int)row.Number("page"));
            if (page > 1) Button(controlsBar, NativeLanguage.Text("Page précédente"), () => Run(() => Results(page - 1, kind, feedback, from, to)), false, true);
            // The next-page button appears while items remain. For example, page 2 × 10 = 20 < 25
            // shows it, but page 3 gives 30, which is not below 25.
            if (page * row.Number("pageSize") < row.Number("total")) Button(controlsBar, NativeLanguage.Text("Page suivante"), () => Run(() => Results(page + 1, kind, feedback, from, to)), false, true);
        }

        async Task LoadPayrollRules()
        {
            object data = await Read("payroll/settings");
            var settings = new DayRow(data).Child("settings");
            // The back action of this screen reloads the settings overview through Load.
            Screen(NativeLanguage.Text("Paramètres de paie"), () => Run(Load), "Informations du cabinet");
            var card = Card(Body, NativeLanguage.Text("Rappels de paie"));
            CheckBox enabled = Toggle(card, NativeLanguage.Text("Activer les rappels de paie"), Flag(settings, "enabled"));
            DatePicker deadline = Date(card, NativeLanguage.Text("Date limite"), settings.Text("deadlineDate"));
            // Changing the deadline marks the page as having unsaved edits.
            deadline.SelectedDateChanged += (sender, args) => Dirty = true;
            CheckBox repeat = Toggle(card, NativeLanguage.Text("Répéter chaque mois"), Flag(settings, "repeatMonthly"));
            ComboBox completion = Option(card, NativeLanguage.Text("Paie considérée comme terminée"), new[] { Pair("validated", NativeLanguage.Text("Fiches validées")), Pair("paid", NativeLanguage.Text("Fiches payées")) }, settings.Text("completion"));
            Save(Actions, async () =>
            {
                // A deadline is required only when reminders are enabled.
                Require(enabled.IsChecked != true || deadline.SelectedDate.HasValue, NativeLanguage.Text("Choisissez la date limite de paie."));
                // The deadline is sent even when reminders are disabled, and completion carries
                // the value of the selected option.
                await Write(HttpMethod.Put, "payroll/settings", new { enabled = enabled.IsChecked == true, deadlineDate = Iso(deadline), repeatMonthly = repeat.IsChecked == true, completion = Choice(completion) });
                // Dirty is cleared before reloading, so the rebuilt screen starts clean. The
                // notice is set only after the reload has finished.
                Dirty = false;
                await LoadPayrollRules();
                SetNotice(NativeLanguage.Text("Rappels enregistrés."));
            });
        }
    }
}
