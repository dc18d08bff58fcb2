/*
 * Runs the multi-patient messaging flow in the dashboard's side drawer: choosing recipients from
 * the calendar's visible appointments, then a channel, template, patient action and optional send
 * time, and browsing saved drafts and sends. Each screen method clears the drawer through Screen
 * and rebuilds it from the fields, so the selection, channel, model, action and schedule outlive
 * the screens. Audience opens the flow; SelectPatients and LoadComposer lead to Composer, and Save
 * hands the result to the API. History lists stored sends, and Reopen loads one back into the same
 * fields before returning to the composer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native {
    public partial class DashboardView {
        private sealed partial class GroupMessageFlow {
            /// <summary>
            /// Relative API path for campaigns; History appends a query string to list them.
            /// </summary>
            private const string Campaigns = "communications/campaigns";
            /// <summary>
            /// Highest number of patients one send can target, enforced by the audience tile, each
            /// checkbox and the bulk select.
            /// </summary>
            private const int Limit = 500;
            private readonly DashboardView view;
            /// <summary>
            /// One group per patient id, each holding that patient's visible appointments; its Key
            /// is the id that goes into the selection.
            /// </summary>
            private readonly System.Collections.Generic.IList<System.Linq.IGrouping<string, AgendaVisit>> audience;
            /// <summary>
            /// Selected patient ids, compared ordinally to match the grouping; kept across screens
            /// so going back keeps the checkmarks.
            /// </summary>
            private readonly System.Collections.Generic.HashSet<string> selected = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            private System.Collections.Generic.List<DayRow> templates = new System.Collections.Generic.List<DayRow>();
            /// <summary>
            /// Read by Composer for the per-channel status (its channels child) and for the
            /// practice time zone it displays.
            /// </summary>
            private DayRow metadata;
            /// <summary>
            /// Supplies sample values so template previews show realistic text.
            /// </summary>
            private DayRow identity;
            /// <summary>
            /// Empty until a channel radio is chosen or a draft is reopened; changing it drops the
            /// chosen model and action.
            /// </summary>
            private string channel = "";
            private DayRow model;
            /// <summary>
            /// Action asked of the patient; "none" is the reset value used when the channel changes
            /// or a new message starts.
            /// </summary>
            private string action = "none";
            private bool scheduled;
            /// <summary>
            /// Practice-local send time as date, a literal T, then the typed time text; empty when
            /// no date is picked.
            /// </summary>
            private string localSchedule = "";
            /// <summary>
            /// The saved send being edited; set by Reopen and cleared when a new message starts.
            /// </summary>
            private DayRow record;
            /// <summary>
            /// True after Reopen, so the Back buttons lead to History instead of the patient
            /// picker.
            /// </summary>
            private bool reopening;
            /// <summary>
            /// Appointment ids read from a reopened draft's event_config; empty for a new message.
            /// </summary>
            private string[] savedAppointments = new string[0];
            private System.Windows.Controls.Panel Body {
                get {
                    return view.PaneBody;
                }
            }
            /// <summary>
            /// Getting the footer also makes its container visible, so any screen that adds a
            /// button shows the footer bar.
            /// </summary>
            private System.Windows.Controls.Panel Footer {
                get {
                    view.PaneFooterBox.Visibility = System.Windows.Visibility.Visible;
                    return view.PaneFooter;
                }
            }
            /// <summary>
            /// Visits sharing a patient id fall into one group, and the groups are sorted by the
            /// name on each group's first visit, ignoring case under the current culture.
            /// </summary>
            internal GroupMessageFlow(DashboardView view, AgendaVisit[] appointments) {
                this.view = view;
                audience = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.GroupBy(appointments, (AgendaVisit visit) => visit.Data.Text("patientId"), StringComparer.Ordinal),
                        (System.Linq.IGrouping<string, AgendaVisit> patient) => System.Linq.Enumerable.First(patient).Patient,
                        StringComparer.CurrentCultureIgnoreCase));
            }
            /// <summary>
            /// Resetting the drawer first removes the previous screen's controls, which every
            /// screen here relies on before it rebuilds.
            /// </summary>
            private void Screen(string title, string step = null) {
                view.ResetDrawer();
                view.PaneTitle.Text = title;
                if (step != null)
                    view.Note(Body, step);
            }
            private System.Windows.Controls.Button Button(System.Windows.Controls.Panel panel, string text, System.Action click, bool primary = false) {
                return view.ActionButton(panel, text, click, primary);
            }
            /// <summary>
            /// The note is a polite live region, so screen readers announce status text without
            /// interrupting.
            /// </summary>
            private void Info(string text) {
                var note = view.Note(Body, text);
                System.Windows.Automation.AutomationProperties.SetLiveSetting(note, System.Windows.Automation.AutomationLiveSetting.Polite);
            }
            /// <summary>
            /// First screen: send to every visible patient at once, or go pick some, with a link to
            /// saved sends.
            /// </summary>
            internal void Audience() {
                Screen(NativeLanguage.Text("Contacter plusieurs"), NativeLanguage.Text("Destinataires"));
                view.Note(Body, NativeLanguage.Text("Le groupe respecte la période et les filtres affichés dans le calendrier."));
                // Choosing all patients replaces any earlier selection with every group key and
                // goes straight to the template step.
                var allPatients = Tile(Body, NativeLanguage.Text("Tous les patients affichés"), RecipientCount(audience.Count), delegate {
                    selected.Clear();
                    selected.UnionWith(System.Linq.Enumerable.Select(audience, (System.Linq.IGrouping<string, AgendaVisit> patient) => patient.Key));
                    LoadComposer();
                });
                // Enabled only for 1 to 500 patients; with 501 the user must pick by hand or
                // narrow the calendar.
                allPatients.IsEnabled = audience.Count > 0 && audience.Count <= Limit;
                var choosePatients = Tile(Body, NativeLanguage.Text("Choisir les patients"), NativeLanguage.Text("Cochez les patients à contacter parmi les rendez-vous affichés."), delegate { SelectPatients(); });
                choosePatients.IsEnabled = audience.Count > 0;
                if (audience.Count > Limit)
                    Info(NativeLanguage.Text("Sélectionnez jusqu’à 500 patients ou réduisez la période du calendrier."));
                if (audience.Count == 0)
                    Info(NativeLanguage.Text("Aucun patient à contacter avec les filtres actuels."));
                Button(Footer, NativeLanguage.Text("Brouillons et envois"), delegate { History(); });
            }
            /// <summary>
            /// Picker screen: a search box filters the patient list, checkboxes edit the selection,
            /// and the next button stays disabled while nothing is selected.
            /// </summary>
            private void SelectPatients() {
                Screen(NativeLanguage.Text("Contacter plusieurs"), NativeLanguage.Text("Destinataires · Choisir les patients"));
                var search = view.Input(NativeLanguage.Text("Rechercher dans la sélection du calendrier"), "", 120);
                var summary = new WrapPanel(); Body.Children.Add(summary);
                var count = view.Note(Body, ""); System.Windows.Automation.AutomationProperties.SetLiveSetting(count, System.Windows.Automation.AutomationLiveSetting.Polite);
                var list = new StackPanel(); Body.Children.Add(list);
                Button(Footer, NativeLanguage.Text("Retour"), delegate { Audience(); });
                var next = Button(Footer, NativeLanguage.Text("Choisir un modèle"), delegate { LoadComposer(); }, true);
                // Filled by each render and read by the bulk select button, so that button acts on
                // the current search results only.
                System.Collections.Generic.List<System.Linq.IGrouping<string, AgendaVisit>> visible = null;
                // Refreshes the announced count and the next button after every selection change.
                var sync = new System.Action(() => {
                    count.Text = RecipientCount(selected.Count);
                    next.IsEnabled = selected.Count > 0;
                });
                // Rebuilds the list from scratch on every keystroke; each row shows the first
                // visit's day, time and practitioner, leaving out empty values.
                var render = new System.Action(() => {
                    var query = CabinetPage.Clean(search.Text);
                    visible = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(audience, (System.Linq.IGrouping<string, AgendaVisit> item) => CabinetPage.Clean(System.Linq.Enumerable.First(item).Patient).Contains(query)));
                    list.Children.Clear();
                    foreach (var patient in visible) {
                        var row = System.Linq.Enumerable.First(patient);
                        var details = view.Line(list, row.Patient, string.Join(" · ", System.Linq.Enumerable.Where(new[] { row.DayTime, row.Practitioner }, (string value) => value != "")));
                        // IsChecked is set before the handlers are attached, so restoring an
                        // existing checkmark does not fire Checked.
                        var choice = new System.Windows.Controls.CheckBox { Content = NativeLanguage.Text("Sélectionner"), IsChecked = selected.Contains(patient.Key), Margin = new System.Windows.Thickness(0, 4, 0, 7) };
                        System.Windows.Automation.AutomationProperties.SetName(choice, NativeLanguage.Text("Sélectionner ") + row.Patient);
                        choice.Checked += delegate {
                            // At the limit the box is unticked again; that raises Unchecked, whose
                            // Remove finds nothing to remove and only resyncs the count.
                            if (selected.Count >= Limit) { choice.IsChecked = false; view.PaneError.Text = NativeLanguage.Text("La sélection est limitée à 500 patients."); return; }
                            selected.Add(patient.Key); sync();
                        };
                        choice.Unchecked += delegate { selected.Remove(patient.Key); sync(); };
                        details.Children.Add(choice);
                    }
                    if (visible.Count == 0) view.Note(list, NativeLanguage.Text("Aucun patient ne correspond à cette recherche."));
                    sync();
                });
                Button(summary, NativeLanguage.Text("Sélectionner les résultats"), delegate {
                    // Adds unselected search results up to the remaining room: with 480 selected
                    // and 50 unselected matches, only the first 20 are added.
                    selected.UnionWith(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(visible, (System.Linq.IGrouping<string, AgendaVisit> patient) => !selected.Contains(patient.Key)).Take(Limit - selected.Count), (System.Linq.IGrouping<string, AgendaVisit> patient) => patient.Key));
                    render();
                });
                Button(summary, NativeLanguage.Text("Effacer la sélection"), delegate { selected.Clear(); render(); });
                // Every edit re-renders, and checkmarks survive because they are read back from
                // the selection.
                search.TextChanged += delegate { render(); };
                render();
                search.Focus();
            }
            /// <summary>
            /// Shows a loading note with retry and back buttons, then loads the templates in the
            /// background.
            /// </summary>
            private void LoadComposer() {
                Screen(NativeLanguage.Text("Contacter plusieurs"), NativeLanguage.Text("Message · Choisir un modèle"));
                Info(NativeLanguage.Text("Chargement des modèles du cabinet…"));
                Button(Footer, NativeLanguage.Text("Réessayer"), delegate { LoadComposer(); });
                Button(Footer, NativeLanguage.Text("Retour"), reopening ? new System.Action(History) : SelectPatients);
                WithWork(AvailableTemplates);
            }
            private void Composer() { Composer("", focusChannel: false); }
            /// <summary>
            /// Rebuilt on every change of channel or model; focusChannel puts focus back on the
            /// radio just chosen, since the old one is replaced.
            /// </summary>
            private void Composer(string notice, bool focusChannel = false) {
                Screen(NativeLanguage.Text("Contacter plusieurs"), NativeLanguage.Text("Message · ") + RecipientCount(selected.Count));
                if (notice != "") Info(notice);
                Body.Children.Add(CabinetPage.Label(NativeLanguage.Text("Canal d’envoi"), 16, true));
                var channels = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new System.Windows.Thickness(0, 4, 0, 10) };
                System.Windows.Automation.AutomationProperties.SetName(channels, NativeLanguage.Text("Canal d’envoi"));
                Body.Children.Add(channels);
                foreach (var entry in Channels) {
                    var key = entry.Key;
                    var chosen = NativeLanguage.Text(entry.Value);
                    // Checked is set in the initializer before the handler is attached, so drawing
                    // the current channel does not trigger another rebuild.
                    var radio = new System.Windows.Controls.RadioButton {
                        Content = chosen, Tag = view.FindResource("GroupChannel." + key), Style = (Style)view.FindResource("DentalRadioTile"), ContentTemplate = (DataTemplate)view.FindResource("GroupChannelContent"), Margin = new System.Windows.Thickness(3, 0, 3, 0), IsChecked = key == channel
                    };
                    System.Windows.Automation.AutomationProperties.SetName(radio, chosen);
                    System.Windows.Automation.AutomationProperties.SetAutomationId(radio, "GroupChannel-" + key);
                    // Assistive tech hears whether each channel is ready or still needs setup on
                    // this machine.
                    System.Windows.Automation.AutomationProperties.SetItemStatus(radio, NativeLanguage.Text(Enabled(metadata.Child("channels"), key) ? "Prêt" : "À configurer"));
                    channels.Children.Add(radio);
                    radio.Checked += delegate {
                        // Reselecting the current channel does nothing; another channel clears the
                        // model and action because templates depend on the channel.
                        if (key == channel) return;
                        channel = key; model = null; action = "none"; Composer("", focusChannel: true);
                    };
                    if (focusChannel && key == channel) radio.Focus();
                }
                // An unconfigured channel does not block anything; it only shows a warning that a
                // draft can still be saved.
                if (!Enabled(metadata.Child("channels"), channel))
                    Info(NativeLanguage.Text("Ce canal n’est pas configuré sur ce poste. Tu peux enregistrer le brouillon."));
                Body.Children.Add(CabinetPage.Label(NativeLanguage.Text("Choisir un modèle"), 16, true));
                var tiles = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 }; Body.Children.Add(tiles);
                // Two tile columns from 420 pixels wide, one below that.
                tiles.SizeChanged += (sender, e) => tiles.Columns = e.NewSize.Width >= 420 ? 2 : 1;
                foreach (var item in AvailableModels()) {
                    var language = LanguageName(item);
                    // The tile matching the current model is highlighted and tagged so focus can
                    // find it after a rebuild.
                    var selectedModel = MatchesModel(item);
                    var tile = Tile(tiles, item.Text("name"), language, delegate {
                        // Composer replaces every tile, so the button that was clicked no longer
                        // exists when focus is restored.
                        model = item; action = DefaultAction(item); Composer();
                        // Restore keyboard focus to the newly selected model tile
                        var focusTarget = Body.Children.OfType<System.Windows.Controls.Primitives.UniformGrid>()
                            .SelectMany(grid => grid.Children.OfType<System.Windows.Controls.Button>())
                            .FirstOrDefault(button => System.Windows.Automation.AutomationProperties.GetItemStatus(button) == NativeLanguage.Text("Modèle sélectionné"));
                        // When no tile carries the selected status, focus is left where it is.
                        if (focusTarget != null) focusTarget.Focus();
                    }, selectedModel);
                    if (selectedModel) { System.Windows.Automation.AutomationProperties.SetItemStatus(tile, NativeLanguage.Text("Modèle sélectionné")); }
                }
                if (tiles.Children.Count == 0) Info(NativeLanguage.Text("Aucun modèle compatible. Les modèles WhatsApp approuvés se configurent dans le Centre de documents."));
                if (model != null) {
                    // The preview fills the template with sample values; for email the subject
                    // becomes the line's title.
                    var preview = Example(model.Text("body"));
                    view.Line(Body, channel == "email" ? Example(model.Text("subject")) : NativeLanguage.Text("Aperçu du modèle"), preview);
                    var actions = System.Linq.Enumerable.Select(Actions, (System.Collections.Generic.KeyValuePair<string, string> pair) => CabinetPage.Pair(pair.Key, NativeLanguage.Text(pair.Value)));
                    // The recall option is offered only when it is already the action, so a
                    // default or saved recall action can still be shown and kept.
                    if (action == "recall_offer") actions = System.Linq.Enumerable.Concat(actions, new[] { CabinetPage.Pair("recall_offer", NativeLanguage.Text("Proposer un créneau en rappel")) });
                    var chooseAction = Choices(actions, action);
                    view.Field(NativeLanguage.Text("Action demandée au patient"), chooseAction);
                    chooseAction.SelectionChanged += delegate { action = Choice(chooseAction); };
                }
                var plan = new System.Windows.Controls.CheckBox { Content = NativeLanguage.Text("Programmer l’envoi"), IsChecked = scheduled, Margin = new System.Windows.Thickness(0, 13, 0, 5), MinHeight = 36 }; Body.Children.Add(plan);
                // Splitting on T gives the date and the time; an empty schedule gives one empty
                // part, so neither the date nor the time is filled.
                var currentTime = localSchedule.Split('T');
                var hasDate = DateTime.TryParseExact(currentTime[0], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var chosenDate);
                var date = new System.Windows.Controls.DatePicker { SelectedDate = hasDate ? new DateTime?(chosenDate.Date) : null }; view.Field(NativeLanguage.Text("Date d’envoi"), date);
                var time = view.Input(NativeLanguage.Text("Heure d’envoi (HH:mm)"), currentTime.Length > 1 ? currentTime[1] : "", 5); time.FlowDirection = System.Windows.FlowDirection.LeftToRight;
                var zone = view.Note(Body, NativeLanguage.Text("Fuseau horaire du cabinet · ") + metadata.Text("timezone"));
                var updateSchedule = new System.Action(() => {
                    scheduled = plan.IsChecked == true;
                    // Shows or hides the date, time, zone note and the labels tied to the date and
                    // time boxes together with the checkbox.
                    foreach (var element in System.Linq.Enumerable.Concat(new System.Windows.UIElement[] { date, time, zone }, System.Linq.Enumerable.Where(Body.Children.OfType<System.Windows.Controls.Label>(), label => label.Target == date || label.Target == time))) element.Visibility = Show(scheduled);
                    // The time text is stored trimmed but not checked here; a date is kept even
                    // while scheduling is unticked.
                    localSchedule = date.SelectedDate.HasValue ? date.SelectedDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "T" + time.Text.Trim() : "";
                });
                plan.Checked += delegate { updateSchedule(); }; plan.Unchecked += delegate { updateSchedule(); };
                date.SelectedDateChanged += delegate { updateSchedule(); }; time.TextChanged += delegate { updateSchedule(); };
                // Run once so hidden fields and the stored schedule match the checkbox before any
                // user input.
                updateSchedule();
                Button(Footer, NativeLanguage.Text("Retour"), reopening ? new System.Action(History) : SelectPatients);
                // A draft needs a model; review also needs at least one recipient.
                Button(Footer, NativeLanguage.Text("Enregistrer le brouillon"), delegate { Save(false); }).IsEnabled = model != null;
                Button(Footer, NativeLanguage.Text("Vérifier avant l’envoi"), delegate { Save(true); }, true).IsEnabled = model != null && selected.Count > 0;
            }
            /// <summary>
            /// Two templates match when name, body and subject are equal; ids are compared only
            /// when the current model has one.
            /// </summary>
            private bool MatchesModel(DayRow candidate) {
                return model != null && candidate.Text("name") == model.Text("name") && candidate.Text("body") == model.Text("body") && candidate.Text("subject") == model.Text("subject") && (model.Id == "" || model.Id == candidate.Id);
            }
            private string Example(string text) {
                return SmsMessageCard.RenderDraft(text, SmsMessageCard.CampaignSamples(identity), null);
            }
            private void Save(bool review) {
                // Runs the save through the shared background runner; review chooses between
                // saving a draft and checking before sending.
                WithWork(token => Save(review, token));
            }
            /// <summary>
            /// Lists up to 50 stored sends as buttons; clicking one loads its details in place of
            /// the list.
            /// </summary>
            private void History() {
                Screen(NativeLanguage.Text("Contacter plusieurs"), NativeLanguage.Text("Brouillons et envois"));
                Button(Footer, NativeLanguage.Text("Actualiser"), delegate { History(); });
                // Starting over clears the selection, model, record, channel, action and schedule
                // before showing the recipient screen again.
                Button(Footer, NativeLanguage.Text("Nouveau message"), delegate { selected.Clear(); model = record = null; reopening = scheduled = false; channel = ""; action = "none"; localSchedule = ""; Audience(); }, true);
                WithWork(async token => {
                    var rows = Rows(new DayRow(await view.api.DashboardReadAsync(Campaigns + "?limit=50", token)), "items");
                    foreach (var row in rows) {
                        // Each row's handler captures its own row, so the details and Reopen act
                        // on the send that was clicked.
                        var line = Button(view.PaneBody, DescribeCampaign(row), () => WithWork(async token => {
                            // The list is cleared at once so a loading note shows while the
                            // details load.
                            Footer.Children.Clear(); Body.Children.Clear(); Info(NativeLanguage.Text("Chargement des informations de deuxième niveau de l’envoi…"));
                            var detail = new DayRow(await view.api.DashboardReadAsync(Path(row) + "?summaryBuckets=14", token));
                            // A send counts as sent once its summary reports at least one executed
                            // recipient; only unsent ones can be edited.
                            var sent = detail.Child("summary").Number("executed") > 0;
                            Body.Children.Clear(); Info(CampaignSummary(detail));
                            var occurredAt = detail.Text("occurredAt");
                            if (occurredAt != "") view.Line(Body, NativeLanguage.Text("Date d’envoi"), CabinetPage.Date(occurredAt));
                            var schedule = LocalSchedule(detail.Text("occurredAt"));
                            // An unsent send shows its practice-local time, or Immédiat when the
                            // time cannot be read.
                            if (!sent) view.Line(Body, NativeLanguage.Text("Date d’envoi"), schedule == "" ? NativeLanguage.Text("Immédiat") : schedule);
                            else if (DateTime.TryParse(detail.Text("occurredAt"), out var scheduledAt) && scheduledAt.ToUniversalTime() > DateTime.UtcNow) { }
                            else view.Line(Body, NativeLanguage.Text("Suivi de l’envoi"), NativeLanguage.Text("Les destinataires sont passés par les fenêtres autorisées puis, si nécessaire, par l’opérateur SMS ou le service téléphonique du cabinet."));
                            // Only unsent sends get a Back button and the option to reopen them in
                            // the composer.
                            if (!sent) { Button(Footer, NativeLanguage.Text("Retour"), delegate { History(); }); Button(Footer, NativeLanguage.Text("Modifier ou relancer"), delegate { Reopen(row); }); }
                            Button(Footer, NativeLanguage.Text("Fermer"), delegate { view.CloseDrawer(); }, true);
                        }));
                    }
                    if (rows.Count == 0) Info(NativeLanguage.Text("Aucun envoi enregistré pour le moment."));
                });
            }
            /// <summary>
            /// A send as the history lists it: its name, channel and status.
            /// </summary>
            private static string DescribeCampaign(DayRow campaign) { return campaign.Text("name") + " · " + ChannelName(campaign.Text("channel")) + " · " + ScheduledStatus(campaign); }
            /// <summary>
            /// The details' heading: the send as listed, then how many recipients were already sent to.
            /// </summary>
            private static string CampaignSummary(DayRow detail) { return DescribeCampaign(detail) + Environment.NewLine + detail.Child("summary").Number("executed") + NativeLanguage.Text(" destinataire(s) déjà contacté(s)"); }
            /// <summary>
            /// An instant in the practice's zone, as the day view shows times; empty when it can't be read.
            /// </summary>
            private string LocalSchedule(string instant) { return DateTimeOffset.TryParse(instant, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? TimeZoneInfo.ConvertTime(at, view.zone).ToString("g", NativeLanguage.Culture) : ""; }
            /// <summary>
            /// Loads a saved send back into the composer: recipients, channel, default action and
            /// saved appointment ids. A stored scheduled_at is converted to practice-local
            /// wall-clock time so it can be edited in the same form it was typed; a zone that the system
            /// doesn't know falls back to the practice's own zone.
            /// </summary>
            private void Reopen(DayRow saved) { record = saved; model = saved; reopening = true; channel = saved.Text("channel"); action = DefaultAction(saved); selected.Clear(); selected.UnionWith(Strings(saved.Get("patient_ids"))); var config = saved.Get("event_config") as System.Collections.Generic.IDictionary<string, object>; savedAppointments = config != null && config.TryGetValue("appointment_ids", out var ids) ? Strings(ids) : new string[0]; scheduled = DateTimeOffset.TryParse(saved.Text("scheduled_at"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var occurredAt); TimeZoneInfo draftZone; try { draftZone = PracticeClock.Find(saved.Text("timezone")); } catch (TimeZoneNotFoundException) { draftZone = view.zone; } localSchedule = scheduled ? TimeZoneInfo.ConvertTime(occurredAt, draftZone).ToString("yyyy-MM-dd'T'HH:mm", System.Globalization.CultureInfo.InvariantCulture) : ""; LoadComposer(); }
            /// <summary>
            /// A tile is a full-width button holding a bold title and an optional muted detail
            /// line; the title is also its accessible name.
            /// </summary>
            private System.Windows.Controls.Button Tile(System.Windows.Controls.Panel parent, string title, string detail, System.Action open, bool active = false) {
                var button = Button(parent, title, open);
                var content = new System.Windows.Controls.StackPanel();
                content.Children.Add(CabinetPage.Label(title, 14, true));
                if (detail != "") content.Children.Add(CabinetPage.Label(detail, 12, muted: true));
                button.Content = content; button.Padding = new System.Windows.Thickness(13, 8, 13, 8); button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch; button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                System.Windows.Automation.AutomationProperties.SetName(button, title);
                // Resource references keep the highlight tied to the theme brushes instead of
                // copying the brushes once.
                if (active) { button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "PatientAccentSurface"); button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "PatientAccent"); }
                return button;
            }
            /// <summary>
            /// A usable template needs a name and body; email also needs a subject, WhatsApp needs
            /// a provider template with a name and language, and any other channel needs nothing
            /// more.
            /// </summary>
            private static bool ValidModel(DayRow item) {
                if (item.Text("name") == "" || item.Text("body") == "") return false;
                if (item.Text("channel") == "email") return item.Text("subject") != "";
                if (item.Text("channel") != "whatsapp") return true;
                var provider = item.Child("provider_template"); return provider != null && provider.Text("name") != "" && provider.Text("language") != "";
            }
            /// <summary>
            /// Known language codes get a display name; any other code, empty included, is shown as
            /// a predefined template.
            /// </summary>
            private static string LanguageName(DayRow row) { switch (row.Text("language")) { case "fr": return NativeLanguage.Text("Français"); case "ar": return NativeLanguage.Text("Arabe"); case "en": return NativeLanguage.Text("Anglais"); case "es": return NativeLanguage.Text("Espagnol"); case "de": return NativeLanguage.Text("Allemand"); default: return NativeLanguage.Text("Modèle prédéfini"); } }
        }
    }
}
