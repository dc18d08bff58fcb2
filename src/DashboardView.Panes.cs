/*
 * Builds the contents of the dashboard's side drawer: a confirmation step in front of each write,
 * the list of pending actions, the stock summary with its shortcut tiles, appointment details, the
 * patient and appointment forms, and the callback list. Writes from these panes go through
 * ConfirmWrite, which stores one pending delegate in confirmAction. ConfirmActionClick runs that
 * delegate, and ResetConfirmation clears it and restores the drawer. The appointment pane keeps
 * its summary control in visitCategory, so RefreshVisitDetailsCategory can update it after new
 * data arrives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Threading;
using System.Threading.Tasks;

namespace CyteRel.Native
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Puts the confirmation state back to idle: no pending delegate, no remembered focus, and
        /// the normal drawer shown again. Until this runs, ConfirmWrite refuses new requests
        /// because confirmAction is still set.
        /// </summary>
        private void ResetConfirmation()
        {
            confirmAction = null;
            confirmationFocus = null;
            confirmFromDrawer = false;
            ConfirmArea.Visibility = Visibility.Collapsed;
            Drawer.Visibility = Visibility.Visible;
            ConfirmActions.IsEnabled = true;
            ConfirmQuestion.Text = ConfirmDetail.Text = "";
        }

        private void ConfirmWrite(string title, string detail, HttpMethod method, string path, object payload, Action completed = null)
        {
            // Only one confirmation can be pending, and none can start while a save is running. A
            // second request in either case is dropped silently rather than queued.
            if (saving || confirmAction != null) return;
            // Records whether the drawer was already open before the confirmation. If it was not,
            // a fresh drawer is opened just to host the question. The result is kept in
            // confirmFromDrawer.
            bool wasOpen = Overlay.Visibility == Visibility.Visible;
            if (!wasOpen) OpenDrawer(title, false);
            confirmFromDrawer = wasOpen;
            // The element that had keyboard focus is remembered here, because focus is about to
            // move to the question text.
            confirmationFocus = Keyboard.FocusedElement;
            // Nothing is sent yet. The method, path, payload and completion callback are captured
            // in a delegate that only ConfirmActionClick invokes.
            confirmAction = delegate { Commit(method, path, payload, completed); };
            ConfirmQuestion.Text = title + " ?";
            ConfirmDetail.Text = detail;
            // Clears any error left from an earlier attempt so it does not appear next to the new
            // question.
            PaneError.Text = "";
            Drawer.Visibility = Visibility.Collapsed;
            ConfirmArea.Visibility = Visibility.Visible;
            ConfirmQuestion.Focus();
        }

        private void ConfirmActionClick(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a save is running or when nothing is pending. The delegate is
            // not cleared here, so confirmAction stays set after it runs.
            if (saving || confirmAction == null) return;
            confirmAction();
        }

        private void PatientLink(Panel parent, string id, string name)
        {
            // Adds no button without PATIENT_VIEW permission or without a patient id, so callers
            // can pass rows that lack a patient.
            if (!Can("PATIENT_VIEW") || string.IsNullOrEmpty(id)) return;
            // OpenPatient is checked when the button is clicked, not when it is built, so a
            // handler attached later still works.
            ActionButton(parent, NativeLanguage.Text("Ouvrir le dossier patient"), delegate { if (OpenPatient != null) OpenPatient(new PatientSummary { Id = id, DisplayName = name }); }, false);
        }

        private void ActionsClick(object sender, RoutedEventArgs e)
        {
            OpenDrawer(NativeLanguage.Text("Actions à traiter"), false);
            if (Can("STAFF_VIEW"))
                ActionButton(PaneBody, NativeLanguage.Text("Présences de l’équipe"), TeamPresencePane, false);
            // Shows every insight item except those of kind "confirmation". A missing Insights
            // entry simply yields no rows here.
            List<DayRow> alerts = RowsAt(Insights, "items").Where(delegate(DayRow i) { return i.Text("kind") != "confirmation"; }).ToList();
            // The empty message tells apart a loaded but empty list from insights that were never
            // loaded.
            if (alerts.Count == 0) Note(PaneBody, data.ContainsKey(Insights) ? NativeLanguage.Text("Aucune action à traiter.") : NativeLanguage.Text("Actions indisponibles."));
            foreach (DayRow row in alerts)
            {
                WrapPanel line = Line(PaneBody, row.Text("title"), row.Text("detail"));
                // Matches the alert to a loaded visit by appointmentId. The button to view the
                // appointment appears only when that visit is in the current visits list.
                AgendaVisit visit = visits.FirstOrDefault(delegate(AgendaVisit v) { return v.Data.Id == row.Text("appointmentId"); });
                if (visit != null) ActionButton(line, NativeLanguage.Text("Voir le rendez-vous"), delegate { VisitDetailsPane(visit); }, false);
                PatientLink(line, row.Text("patientId"), row.Text("patientName"));
            }
        }

        private void TeamPresencePane()
        {
            if (Can("STAFF_VIEW") && OpenTeam != null) OpenTeam();
        }

        private void StockPane()
        {
            OpenDrawer(NativeLanguage.Text("Stock du cabinet"), false);
            // The five counters are drawn only when a stock summary object exists. The shortcut
            // tiles below are added either way, each according to its own permission.
            DayRow summary = ObjectAt(Stock);
            if (summary == null) Note(PaneBody, NativeLanguage.Text("Inventaire indisponible."));
            else
            {
                foreach (KeyValuePair<string, string> pair in new[] {
                    Pair("productsCount", NativeLanguage.Text("Produits")), Pair("outOfStock", NativeLanguage.Text("En rupture")),
                    Pair("critical", NativeLanguage.Text("Stock faible")), Pair("expired", NativeLanguage.Text("Périmés")),
                    Pair("expiringSoon", NativeLanguage.Text("Péremption proche")) })
                    Line(PaneBody, pair.Value, summary.Number(pair.Key).ToString());
            }
            // A single-row UniformGrid gives each added tile an equal width, so from zero to three
            // columns appear depending on permissions.
            UniformGrid actions = new UniformGrid { Rows = 1, Margin = new Thickness(0, 14, 0, 4) };
            PaneBody.Children.Add(actions);
            if (Can("STOCK_VIEW")) StockAction(actions, "Voir les produits", "M2,5 L10,1 18,5 10,9 Z M2,5 V14 L10,18 18,14 V5 M10,9 V18", delegate { OpenCatalog(false); });
            if (Can("STOCK_MANAGE")) StockAction(actions, "Ajouter un produit", "M3,5 H8 L10,7 H17 V17 H3 Z M10,9 V15 M7,12 H13", delegate { OpenCatalog(true); });
            if (Can("STOCK_VIEW")) StockAction(actions, "Historique des mouvements", "M2,9 A8,8 0 1 1 4,16 M2,4 V9 H7 M10,5 V10 L14,12", ReadMovements);
        }

        /// <summary>
        /// Starts from a standard ActionButton and replaces its content with an icon badge above a
        /// wrapped label. The name is set explicitly because the button's content is now a panel,
        /// not plain text.
        /// </summary>
        private void StockAction(Panel parent, string title, string icon, Action open)
        {
            string label = NativeLanguage.Text(title);
            Button button = ActionButton(parent, label, open, false);
            button.Style = (Style)FindResource("DashButton");
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Padding = new Thickness(5, 10, 5, 10);
            button.Margin = new Thickness(3, 0, 3, 0);
            StackPanel content = new StackPanel();
            // Geometry.Parse reads path markup, so a malformed icon string throws here when the
            // pane is built.
            Path glyph = new Path { Data = Geometry.Parse(icon), Style = (Style)FindResource("DashIcon"), Width = 19, Height = 19 };
            Border marker = new Border { Child = glyph, Width = 35, Height = 35, CornerRadius = new CornerRadius(12), HorizontalAlignment = HorizontalAlignment.Center };
            marker.SetResourceReference(Border.BackgroundProperty, "PatientAccentSurface");
            content.Children.Add(marker);
            content.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 7, 0, 0), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, FontSize = 13 });
            button.Content = content;
            AutomationProperties.SetName(button, label);
        }
        private void OpenCatalog(bool create)
        {
            if (OpenProducts != null) OpenProducts(create);
        }

        /// <summary>
        /// Called after data reloads, it keeps an open appointment pane in step with the refreshed
        /// visits list. It does nothing if the pane is hidden or no appointments are loaded.
        /// </summary>
        private void RefreshVisitDetailsCategory()
        {
            if (!VisitDetailsVisible || !data.ContainsKey("appointments")) return;
            // Relies on visitCategory having been filled with an AgendaVisit by VisitDetailsPane.
            AgendaVisit previous = (AgendaVisit)visitCategory.Content;
            AgendaVisit latest = visits.FirstOrDefault(delegate(AgendaVisit v) { return v.Data.Id == previous.Data.Id; });
            // If the appointment no longer appears in the refreshed list, the drawer is closed
            // instead of showing stale details.
            if (latest == null) { CloseDrawer(); return; }
            // A change of status or of remote mode changes which action buttons apply, so the
            // whole pane is rebuilt. Other changes only refresh the summary.
            if (latest.Status != previous.Status || latest.IsRemote != previous.IsRemote) { VisitDetailsPane(latest); return; }
            // Setting Content to null first forces WPF to apply the template again, even when the
            // new value would compare equal to the current one.
            visitCategory.Content = null;
            visitCategory.Content = latest;
            AutomationProperties.SetName(visitCategory, latest.CareLabel == "" ? NativeLanguage.Text("Catégorie indisponible") : latest.CareDescription);
        }

        /// <summary>
        /// A primary button takes the accent brushes. The danger colour applies only to buttons
        /// that are not primary. The parsed icon is stored in Tag, not in Content.
        /// </summary>
        private void VisitAction(Panel parent, string label, string icon, Action action, bool primary = false, bool danger = false)
        {
            Button button = ActionButton(parent, label, action, false);
            button.Style = (Style)FindResource("AppointmentAction");
            button.Tag = Geometry.Parse(icon);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Margin = new Thickness(0, 0, 0, 6);
            AutomationProperties.SetName(button, label);
            if (primary)
            {
                button.SetResourceReference(Control.BackgroundProperty, "PatientPrimary");
                button.SetResourceReference(Control.BorderBrushProperty, "PatientPrimary");
                button.SetResourceReference(Control.ForegroundProperty, "PatientOnPrimary");
            }
            else if (danger) button.SetResourceReference(Control.ForegroundProperty, "PatientDanger");
        }

        private void VisitDetailsPane(AgendaVisit visit)
        {
            if (visit == null) return;
            DayRow row = visit.Data;
            OpenDrawer(NativeLanguage.Text("Rendez-vous"), false);
            visitCategory = new ContentControl { Content = visit, ContentTemplate = (DataTemplate)FindResource("AppointmentSummary"), HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 12) };
            AutomationProperties.SetName(visitCategory, visit.CareLabel == "" ? NativeLanguage.Text("Catégorie indisponible") : visit.CareDescription);
            PaneBody.Children.Add(visitCategory);
            if (!string.IsNullOrWhiteSpace(row.Text("notes"))) Note(PaneBody, row.Text("notes"));
            StackPanel actions = new StackPanel { Margin = new Thickness(0, 3, 0, 0) };
            PaneBody.Children.Add(actions);
            // The id is escaped so that any character in it stays inside a single path segment.
            string path = "appointments/" + Uri.EscapeDataString(row.Id);
            string id = row.Text("patientId");
            // The text shown under each confirmation question: the patient name, a new line, then
            // the start time formatted in the UI culture.
            string appointment = visit.Patient + Environment.NewLine + visit.LocalStart.ToString(NativeLanguage.Text("dddd d MMMM yyyy 'à' HH:mm"), NativeLanguage.Culture);
            // Check-in, confirm, edit, no-show and cancel are offered only for these three
            // statuses. Only the video and patient buttons do not depend on them.
            bool actionable = new[] { "scheduled", "confirmed", "pending_confirmation" }.Contains(visit.Status);
            // Check-in needs both queue permissions, loaded queue data, an on-site visit, and a
            // start date equal to Today.
            bool queueCheckIn = actionable && Can("QUEUE_MANAGE") && Can("QUEUE_VIEW") && data.ContainsKey("queue") && !visit.IsRemote && visit.LocalStart.Date == Today;
            bool patient = Can("PATIENT_VIEW") && !string.IsNullOrEmpty(id);
            if (queueCheckIn) VisitAction(actions, NativeLanguage.Text("Enregistrer l’arrivée"), "M 2,8 H 12 M 8,4 L 12,8 8,12 M 6,2 H 15 V 14 H 6", delegate { ConfirmWrite(NativeLanguage.Text("Enregistrer l’arrivée du patient"), appointment, HttpMethod.Post, "queue", new { appointmentId = row.Id }); }, true);
            if (visit.IsRemote && OpenVideo != null && Can("APPOINTMENT_VIEW")) VisitAction(actions, NativeLanguage.Text("Ouvrir la visioconsultation"), "M 1,4 H 10 V 12 H 1 Z M 10,7 L 15,4 V 12 L 10,9 Z", delegate { OpenVideo(row.Id); }, true);
            // Only one button should be highlighted. The patient button is primary only when there
            // is no check-in button. For an on-site visit today with all rights, check-in is
            // primary and the patient and confirm buttons are not.
            if (patient) VisitAction(actions, NativeLanguage.Text("Ouvrir le dossier patient"), "M 2,4 H 6 L 8,6 H 14 V 13 H 2 Z", delegate { if (OpenPatient != null) OpenPatient(new PatientSummary { Id = id, DisplayName = visit.Patient }); }, !queueCheckIn);
            if (actionable && Can("APPOINTMENT_MANAGE"))
            {
                if (visit.Status != "confirmed") VisitAction(actions, NativeLanguage.Text("Confirmer le rendez-vous"), "M 2,8 L 6,12 14,4", delegate { ConfirmWrite(NativeLanguage.Text("Confirmer ce rendez-vous"), appointment, HttpMethod.Put, path, new { status = "confirmed" }); }, !queueCheckIn && !patient);
                VisitAction(actions, NativeLanguage.Text("Modifier le rendez-vous"), "M 3,11 L 10,4 13,7 6,14 2,15 Z M 11,3 L 12,2 15,5 14,6", delegate { VisitForm(visit); });
                // Absence can be reported only once the start time has passed, with the current
                // time taken in the practice's zone.
                if (visit.LocalStart <= TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime) VisitAction(actions, NativeLanguage.Text("Marquer absent"), "M 8,2 A 6,6 0 1 1 7.99,2 Z M 8,5 V 8 L 10,10", delegate { ConfirmWrite(NativeLanguage.Text("Signaler l’absence du patient"), appointment, HttpMethod.Put, path, new { status = "no_show" }); });
                VisitAction(actions, NativeLanguage.Text("Annuler le rendez-vous"), "M 4,4 L 12,12 M 12,4 L 4,12", delegate { ConfirmWrite(NativeLanguage.Text("Annuler ce rendez-vous"), appointment, HttpMethod.Put, path, new { status = "cancelled" }); }, false, true);
            }
        }

        private void PatientFormClick(object s, RoutedEventArgs e) { PatientForm(); }

        /// <summary>
        /// The fields start from draft values, and remember copies their current text back into the
        /// draft so that input is not lost when the drawer closes.
        /// </summary>
        private void PatientForm()
        {
            OpenDrawer(NativeLanguage.Text("Ajouter un patient"), true);
            TextBox first = Input(NativeLanguage.Text("Prénom"), Draft("patient.first", ""), 100);
            TextBox last = Input(NativeLanguage.Text("Nom"), Draft("patient.last", ""), 100);
            TextBox phone = Input(NativeLanguage.Text("Téléphone"), Draft("patient.phone", ""), 20);
            TextBox email = Input(NativeLanguage.Text("E-mail"), Draft("patient.email", ""), 180);
            phone.FlowDirection = email.FlowDirection = FlowDirection.LeftToRight;
            remember = delegate { draft["patient.first"] = first.Text; draft["patient.last"] = last.Text; draft["patient.phone"] = phone.Text; draft["patient.email"] = email.Text; };
            ActionButton(PaneBody, NativeLanguage.Text("Créer le patient"), delegate
            {
                // Whitespace-only names count as empty. The error is shown in the pane, and
                // nothing is committed.
                if (first.Text.Trim().Length == 0 || last.Text.Trim().Length == 0) { PaneError.Text = NativeLanguage.Text("Le prénom et le nom sont requis."); return; }
                // The draft entries for the patient are forgotten only in the completion callback.
                // After a failed save the typed values remain available.
                Commit(HttpMethod.Post, "patient/save", new { firstName = first.Text.Trim(), lastName = last.Text.Trim(), phone = Optional(phone.Text), email = Optional(email.Text), tagIris = new string[0], medicalAlerts = new object[0] }, delegate { Forget("patient."); });
            }, true);
            first.Focus();
        }

        /// <summary>
        /// Turns blank or whitespace input into null so the optional field is left out of the
        /// payload. Other input is trimmed.
        /// </summary>
        private static string Optional(string text) { return string.IsNullOrWhiteSpace(text) ? null : text.Trim(); }


        private void VisitFormClick(object s, RoutedEventArgs e) { VisitForm(null); }

        private void VisitForm(AgendaVisit existing)
        {
            bool creating = existing == null;
            List<DayRow> active = staff.Where(delegate(DayRow s) { return s.Status == "active"; }).ToList();
            // Practitioners are found by case-insensitive substring matching on the role text, so
            // a role such as "Chirurgien-dentist" also matches.
            List<DayRow> doctors = active.Where(delegate(DayRow s) { return new[] { "dentist", "doctor", "hygien", "practitioner", "médecin", "medecin" }.Any(delegate(string role) { return s.Text("role").IndexOf(role, StringComparison.OrdinalIgnoreCase) >= 0; }); }).ToList();
            // If no active staff member has a matching role, all active staff are offered instead,
            // so the list is not empty.
            List<KeyValuePair<string, string>> doctorChoices = (doctors.Count == 0 ? active : doctors).Select(delegate(DayRow s) { return Pair(s.Id, s.Name); }).ToList();
            // When editing, the current practitioner is added even if that person is inactive or
            // not a practitioner, so the existing value stays selectable.
            if (!creating && !doctorChoices.Any(delegate(KeyValuePair<string, string> p) { return p.Key == existing.Data.Text("staffMemberId"); })) doctorChoices.Add(Pair(existing.Data.Text("staffMemberId"), existing.Practitioner));
            DateTimeOffset now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);
            DateTime localNow = now.DateTime;
            // A new appointment defaults to 9:00 on the date chosen in the agenda, or on Today if
            // none is chosen.
            DateTime initial = creating ? (AgendaDate.SelectedDate ?? Today).Date.AddHours(9) : existing.LocalStart;
            // For today, the time is rounded up to the next half hour that is strictly later. At
            // 10:07, 607 minutes divided by 30 gives 20; adding 1 and multiplying by 30 gives 630,
            // which is 10:30. Exactly 10:30 gives 11:00, and 23:45 rolls over to midnight of the
            // next day.
            if (creating && initial.Date == Today) initial = localNow.Date.AddMinutes(30 * (1 + (int)localNow.TimeOfDay.TotalMinutes / 30));
            EditAppointment(existing, initial, doctorChoices, new[] { Pair("on_site", NativeLanguage.Text("Au cabinet")), Pair("remote", NativeLanguage.Text("À distance")) }.ToList());
        }

        private static string CallbackHours(string window)
        {
            // Any value other than morning or afternoon, including null, falls through to the
            // evening range.
            switch (window)
            {
                case "morning": return NativeLanguage.Text("9 h – 13 h");
                case "afternoon": return NativeLanguage.Text("13 h – 17 h");
                default: return NativeLanguage.Text("17 h – 19 h");
            }
        }

        private void RenderCallbacks()
        {
            Callbacks.Children.Clear();
            // The callback box is shown only with both appointment permissions. Without them, the
            // list is cleared and left hidden.
            CallbackBox.Visibility = Show(Can("APPOINTMENT_VIEW") && Can("APPOINTMENT_MANAGE"));
            if (CallbackBox.Visibility != Visibility.Visible) return;
            DayRow page = ObjectAt(CallbackPath);
            if (page == null)
            {
                Note(Callbacks, NativeLanguage.Text("La liste des rappels est indisponible."));
                return;
            }
            List<DayRow> rows = DayRow.List(page.Get("items"));
            if (rows.Count == 0) Note(Callbacks, NativeLanguage.Text("Aucune demande de rappel en attente."));
            foreach (DayRow row in rows)
            {
                // A row is due only when "due" is exactly boolean true. A missing value or any
                // other value counts as not due.
                bool calling = row.Text("state") == "calling", due = Equals(row.Get("due"), true);
                string period = CallbackHours(row.Text("window"));
                string reason = row.Text("reason") == "preference" ? NativeLanguage.Text("Horaire demandé · ") + period : row.Text("reason") == "history" ? NativeLanguage.Text("Créneau suggéré par l’historique des appels · ") + period : NativeLanguage.Text("Premier créneau disponible · ") + period;
                // Rows that are calling take precedence over due rows. All other rows show the
                // time from which the call may be made, together with the reason.
                string detail = calling ? NativeLanguage.Text("Appel commencé · résultat à renseigner") : due ? NativeLanguage.Text("À rappeler maintenant · ") + reason : NativeLanguage.Text("À partir du ") + row.Instant("dueAt").ToString(NativeLanguage.Text("dd/MM à HH:mm"), NativeLanguage.Culture) + " · " + reason;
                WrapPanel line = Line(Callbacks, row.Text("name"), detail);
                // A call or result button is offered only to rows that can be acted on now.
                // Withdrawing is offered on every row.
                if (calling || due) ActionButton(line, calling ? NativeLanguage.Text("Renseigner le résultat") : NativeLanguage.Text("Appeler"), delegate { OpenCallback(row, calling); }, true);
                // Withdrawing goes through the confirmation step. The payload carries the callback
                // id and revision taken from the row as it was rendered.
                ActionButton(line, NativeLanguage.Text("Ne plus rappeler"), delegate { ConfirmWrite(NativeLanguage.Text("Retirer cette demande de rappel ?"), row.Text("name"), HttpMethod.Post, "booking-callbacks/" + Uri.EscapeDataString(row.Id), CallbackAction(row, "withdraw")); }, false);
            }
            DayRow stats = page.Child("stats");
            // The statistics line appears only when waitSeconds is present. The first-call rate is
            // left out when no callbacks have been completed, which also avoids dividing by zero.
            if (stats != null && stats.Get("waitSeconds") != null)
            {
                decimal completed = stats.Number("completed");
                // With 30 calls reached out of 40 completed, this shows "75 % … (30/40)".
                string rate = completed > 0 ? string.Format(DayLabels.French, NativeLanguage.Text("{0:0} % joints au premier appel ({1}/{2}) · "), 100 * stats.Number("reached") / completed, stats.Number("reached"), completed) : "";
                // Seconds are converted to minutes and rounded with decimal Math.Round, which
                // rounds halves to even, so 150 seconds shows as 2 minutes.
                Note(Callbacks, NativeLanguage.Text("Sur 90 jours · ") + rate + NativeLanguage.Text("Délai moyen avant le premier appel : ") + Math.Round(stats.Number("waitSeconds") / 60) + NativeLanguage.Text(" min"));
            }
        }

        /// <summary>
        /// Both numbers are cast to int. The revision is sent back together with the action.
        /// </summary>
        private static object CallbackAction(DayRow row, string action) { return new { action, callbackId = (int)row.Number("callbackId"), revision = (int)row.Number("revision") }; }

        /// <summary>
        /// FindResource throws if the PatientAccentSurface resource cannot be found.
        /// </summary>
        private Brush CalendarToday
        {
            get { return (Brush)FindResource("PatientAccentSurface"); }
        }
    }
}
