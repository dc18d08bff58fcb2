/*
 * Shows a patient's appointments and care data inside a WPF panel, and writes appointment status
 * changes through the clinic API. Appointments are looked up in the visit-progress snapshot held
 * in progress. A status change goes through a button, then an inline confirmation, then a PUT,
 * then a full reload, and finally the appointment block is redrawn. Permission checks on access
 * decide which blocks and actions appear. Loosely typed service rows are read through small
 * null-tolerant helpers. Invoices arrive separately through UpdateBilling and are indexed by
 * billing key, so each timeline node can label its own invoices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CyteRel.Native {
  sealed partial class PatientCarePane : StackPanel {
    /// <summary>
    /// patientPath and clinicalPath are built once in the constructor from the escaped patient id,
    /// and every read and write path is based on them.
    /// </summary>
    readonly ClinicApi api; readonly string patientId, patientPath, clinicalPath; readonly DayProfile access;
    readonly Action<string> setStatus; readonly Action expired;
    /// <summary>
    /// Every API call receives this token, and failures are reported only while it is not
    /// cancelled.
    /// </summary>
    CancellationToken lifetime;
    /// <summary>
    /// The visit-progress snapshot. It is null until the first load, and after LoadVisitProgress it
    /// is at least an empty dictionary.
    /// </summary>
    IDictionary<string, object> progress;
    List<IDictionary<string, object>> records, plans, entries;
    /// <summary>
    /// Invoices grouped by the (kind, id, step) tuple that BillingKey computes for each invoice
    /// context.
    /// </summary>
    ILookup<Tuple<string, string, string>, IDictionary<string, object>> timelineInvoices;
    /// <summary>
    /// billingRevision goes up by one on every accepted UpdateBilling call.
    /// </summary>
    int billingRevision; bool writing;
    readonly List<IDictionary<string, object>> planDraft = new List<IDictionary<string, object>>();
    /// <summary>
    /// Text typed into Input boxes that were given a draft key, so rebuilding a form restores what
    /// the user had typed.
    /// </summary>
    readonly Dictionary<string, string> drafts = new Dictionary<string, string>();

    internal PatientCarePane(ClinicApi api, string patientId, DayProfile access, Action<string> setStatus, Action expired) {
      this.api = api; this.patientId = patientId; this.access = access; this.setStatus = setStatus; this.expired = expired;
      patientPath = "patients/" + Uri.EscapeDataString(patientId); clinicalPath = patientPath + "/clinical";
      Margin = new Thickness(0, 8, 0, 15);
    }

    /// <summary>
    /// Returns null for an empty id or without APPOINTMENT_VIEW. Otherwise it searches session
    /// appointments, then standalone ones, then those nested in planned sessions, and the first id
    /// match wins. Planned sessions without an appointment yield null entries, which Str reads as
    /// "" and so never match.
    /// </summary>
    IDictionary<string, object> FindAppointment(string id) {
      return string.IsNullOrEmpty(id) || !access.Can("APPOINTMENT_VIEW") ? null :
        Rows(Get(progress, "sessionAppointments")).Concat(Rows(Get(progress, "standaloneAppointments")))
          .Concat(Rows(Get(progress, "plannedSessions")).Select(session => Get(session, "appointment") as IDictionary<string, object>))
          .FirstOrDefault(appointment => Str(appointment, "id") == id);
    }
    Task OpenPlannedAppointment(string id, string title, IDictionary<string, object> record, IDictionary<string, object> pending) {
      var panel = Drawer(title); AddSessionAppointment(panel, id);
      // The record-session button appears only with CLINICAL_MANAGE and only when some planned
      // session links this record's id to the pending step's id.
      if (record != null && pending != null && access.Can("CLINICAL_MANAGE") && Rows(Get(progress, "plannedSessions")).Any(s => Str(s, "interventionId") == Str(record, "id") && Str(s, "plannedSessionId") == Str(pending, "id")))
        ActionButton(panel, NativeLanguage.Text("Enregistrer cette séance"), () => PlanStepForm(record, pending, null, false));
      return Done();
    }
    void AddSessionAppointment(Panel parent, string id) {
      // Nothing is added when the appointment cannot be found.
      var appointment = FindAppointment(id); if (appointment == null) return;
      var section = new StackPanel();
      var border = new Border { Child = section, Padding = new Thickness(14, 6, 14, 10), Margin = new Thickness(0, 6, 0, 8), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
      // Colours are resource references, so a theme switch restyles the block without rebuilding
      // it.
      border.SetResourceReference(Border.BackgroundProperty, "PatientSurface"); border.SetResourceReference(Border.BorderBrushProperty, "PatientBorder");
      parent.Children.Add(border);
      ShowAppointmentStatus(section, appointment);
    }
    void ShowAppointmentStatus(StackPanel section, IDictionary<string, object> appointment) {
      // The section is cleared first because this method also redraws the block after a
      // confirmation is dismissed or a save completes.
      section.Children.Clear();
      string status = Str(appointment, "status");
      bool present = Flag(appointment, "inWaitingRoom");
      // A patient in the waiting room is labelled checked_in, whatever the stored status says.
      Text(section, NativeLanguage.Text("Rendez-vous") + " · " + DayLabels.Status(present ? "checked_in" : status), true);
      Text(section, LocalDate(Str(appointment, "startAt")));
      // Actions require all of the following: the patient is not yet present, the user has
      // APPOINTMENT_MANAGE, progress has a sessionAppointments key, and the status is scheduled,
      // confirmed or pending_confirmation.
      if (present || !access.Can("APPOINTMENT_MANAGE") || !progress.ContainsKey("sessionAppointments") || (status != "scheduled" && status != "confirmed" && status != "pending_confirmation")) return;
      var actions = new WrapPanel(); section.Children.Add(actions);
      if (status != "confirmed")
        AppointmentChoice(actions, section, appointment, "Confirmer le rendez-vous", "Confirmer ce rendez-vous", "confirmed");
      DateTimeOffset start;
      // No-show is offered only once the start time has passed. A startAt with no offset is read
      // as UTC, and an unparsable one hides the button.
      if (DateTimeOffset.TryParse(Str(appointment, "startAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out start) && start <= DateTimeOffset.UtcNow)
        AppointmentChoice(actions, section, appointment, "Marquer absent", "Signaler l’absence du patient", "no_show");
      // Cancel is offered for every status that reaches this point.
      AppointmentChoice(actions, section, appointment, "Annuler le rendez-vous", "Annuler ce rendez-vous", "cancelled");
    }
    /// <summary>
    /// Pressing the button replaces the block with a yes/no prompt. Retour only redraws the status
    /// without writing, while Confirmer runs SaveAppointmentStatus with the target status.
    /// </summary>
    void AppointmentChoice(Panel actions, StackPanel section, IDictionary<string, object> appointment, string label, string question, string target) {
      var button = ActionButton(actions, NativeLanguage.Text(label), delegate {
        section.Children.Clear();
        var confirmation = Text(section, NativeLanguage.Text(question) + " ?", true);
        confirmation.TextAlignment = TextAlignment.Center; confirmation.FontSize = 20;
        Text(section, LocalDate(Str(appointment, "startAt"))).TextAlignment = TextAlignment.Center;
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center }; section.Children.Add(buttons);
        var back = ActionButton(buttons, NativeLanguage.Text("Retour"), () => { ShowAppointmentStatus(section, appointment); return Done(); });
        back.SetResourceReference(StyleProperty, "DashButton");
        var confirm = ActionButton(buttons, NativeLanguage.Text("Confirmer"), () => SaveAppointmentStatus(section, appointment, target));
        confirm.SetResourceReference(StyleProperty, "DashButton");
        confirm.SetResourceReference(Control.BackgroundProperty, "PatientPrimary"); confirm.SetResourceReference(Control.ForegroundProperty, "PatientOnPrimary");
        confirm.SetResourceReference(ContentControl.ContentTemplateProperty, "PrimaryActionLabel"); confirm.MinWidth = 120;
        // Keyboard focus starts on Retour rather than on the button that writes.
        back.Focus(); return Done();
      });
      button.SetResourceReference(StyleProperty, "DashButton");
      if (target == "cancelled") button.SetResourceReference(Control.ForegroundProperty, "PatientDanger");
    }
    async Task SaveAppointmentStatus(StackPanel section, IDictionary<string, object> appointment, string target) {
      try {
        // The PUT sends the new status together with the version and duration fields as they were
        // read with the appointment.
        var data = new Dictionary<string, object> { { "status", target }, { "version", Get(appointment, "version") }, { "durationMinutes", Get(appointment, "durationMinutes") }, { "durationMinutesVersion", Get(appointment, "durationMinutesVersion") } };
        await Write("appointments/" + Uri.EscapeDataString(Str(appointment, "id")), data, HttpMethod.Put);
        setStatus(NativeLanguage.Text("Rendez-vous mis à jour."));
        // The status line is set before the reload, so the user gets feedback even while the
        // refresh is still loading.
        await RefreshAppointment(section, Str(appointment, "id"), NativeLanguage.Text("Rendez-vous mis à jour."));
      } catch { if (!lifetime.IsCancellationRequested) setStatus(NativeLanguage.Text("Le rendez-vous a changé.")); }
    }
    async Task RefreshAppointment(StackPanel section, string id, string message) {
      // Records each known appointment as "id|version" before reloading, so the reloaded copy can
      // be compared with it.
      var before = Rows(Get(progress, "standaloneAppointments")).Concat(Rows(Get(progress, "sessionAppointments"))).Select(a => Str(a, "id") + "|" + Str(a, "version")).ToArray();
      await LoadAsync(lifetime);
      var appointment = FindAppointment(id);
      Window owner = Window.GetWindow(this);
      bool shown = PatientWorkspace.IsDrawer(owner, section);
      // If the appointment has disappeared or is now cancelled, its block is emptied, and the
      // drawer is hidden when this section is the drawer's content.
      if (appointment == null || Str(appointment, "status") == "cancelled") {
        if (shown) PatientWorkspace.HideDrawer(owner);
        section.Children.Clear();
        return;
      }
      string after = Str(appointment, "id") + "|" + Str(appointment, "version");
      // If the pair existed before, the version did not move and the block is simply redrawn. For
      // example, "a1|3" before and "a1|4" after means a new version, so the drawer variant with
      // the message is used.
      if (before.Contains(after)) { ShowAppointmentStatus(section, appointment); return; }
      await LoadAppointmentDrawer(section, id, message);
    }

    static IDictionary<string, object> Map(object value) {
      // null and any non-dictionary value become an empty dictionary, so callers never receive
      // null.
      return value as IDictionary<string, object> ?? new Dictionary<string, object>();
    }
    static object Get(IDictionary<string, object> row, string key) {
      object value;
      // A null row or a missing key both give null.
      return row == null || !row.TryGetValue(key, out value) ? null : value;
    }
    static string Str(IDictionary<string, object> row, string key) {
      // null becomes "", and numbers are formatted with the invariant culture, so id comparisons
      // never see null.
      return Convert.ToString(Get(row, key), CultureInfo.InvariantCulture);
    }
    static bool Flag(IDictionary<string, object> row, string key) {
      // Only a boxed true counts; the string "true" does not.
      return Equals(Get(row, key), true);
    }
    static List<IDictionary<string, object>> Rows(object value) {
      // Only object[] values are read, and elements that are not dictionaries are dropped.
      // Anything else, null included, gives an empty list.
      return (value as object[] ?? new object[0]).OfType<IDictionary<string, object>>().ToList();
    }
    static string First(params string[] values) {
      // Returns the first value that is not blank, or "" when all are blank.
      return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
    }
    static string LocalDate(string raw) {
      DateTimeOffset parsed;
      // Text that cannot be parsed is returned unchanged, and an offset-free value is read as
      // local time.
      if (!DateTimeOffset.TryParse(raw, DayLabels.French, DateTimeStyles.AssumeLocal, out parsed)) return raw;
      // Input longer than ten characters is taken to carry a time and is shown with hours and
      // minutes. A ten-character date-only value is shown as a date alone.
      return parsed.ToLocalTime().ToString(raw.Length > 10 ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy", NativeLanguage.Culture);
    }
    static string Enc(IDictionary<string, object> row) { return Uri.EscapeDataString(Str(row, "id")); }
    static string RecordTitle(IDictionary<string, object> row) {
      // Falls back from the plan title to the type, then to the generic label.
      return First(Str(row, "planTitle"), Str(row, "type"), NativeLanguage.Text("Plan de traitement"));
    }
    internal static string State(string status) {
      switch (status) {
        case "draft": return NativeLanguage.Text("Brouillon");
        case "proposed": return NativeLanguage.Text("Proposé");
        case "accepted": return NativeLanguage.Text("Accepté");
        case "declined": return NativeLanguage.Text("Refusé");
        case "completed": return NativeLanguage.Text("Terminé");
        case "in_progress":
        // Both spellings of the in-progress status map to the same label.
        case "en cours": return NativeLanguage.Text("En cours");
        case "cancelled": return NativeLanguage.Text("Annulé");
        // Unknown statuses are passed to the translator as they are.
        default: return NativeLanguage.Text(status);
      }
    }
    static TextBlock Text(Panel panel, string value, bool heading = false) {
      var block = new TextBlock { Text = value, FontSize = heading ? 17 : 14, FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, heading ? 10 : 3, 0, 5) };
      block.SetResourceReference(TextBlock.ForegroundProperty, heading ? "PatientText" : "PatientMuted");
      panel.Children.Add(block);
      return block;
    }
    static void Themed(Control control) {
      control.SetResourceReference(Control.ForegroundProperty, "PatientText");
      control.SetResourceReference(Control.BackgroundProperty, "PatientSurface");
      control.SetResourceReference(Control.BorderBrushProperty, "PatientBorder");
    }
    TextBox Input(Panel panel, string label, string initial = "", string draft = null, bool multiline = false) {
      Text(panel, label);
      string saved;
      // A saved draft wins over the initial value, so reopening a form keeps the user's unsent
      // text.
      var box = new TextBox { Text = draft != null && drafts.TryGetValue(draft, out saved) ? saved : initial, Padding = new Thickness(8), AcceptsReturn = multiline, TextWrapping = TextWrapping.Wrap, MinHeight = multiline ? 72 : 34, Margin = new Thickness(0, 0, 0, 5) };
      // The visible label is also the box's accessible name.
      AutomationProperties.SetName(box, label);
      Themed(box);
      panel.Children.Add(box);
      if (draft != null) box.TextChanged += delegate { drafts[draft] = box.Text; };
      return box;
    }
    StackPanel Drawer(string title) {
      var panel = new StackPanel { Margin = new Thickness(4, 0, 4, 10) };
      // The drawer is shown before the caller fills the panel, so content added afterwards appears
      // inside the open drawer.
      PatientWorkspace.ShowDrawer(this, title, panel, false);
      return panel;
    }
    /// <summary>
    /// An already-completed task, used by handlers that finish synchronously.
    /// </summary>
    Task Done() { return Task.FromResult(0); }
    Task<object> Read(string path) { return api.DashboardReadAsync(path, lifetime); }
    /// <summary>
    /// Writes default to POST when no method is given.
    /// </summary>
    Task<object> Write(string path, object data, HttpMethod method = null) {
      return api.DashboardWriteAsync(method ?? HttpMethod.Post, path, data, lifetime);
    }
    static string Enc(string value) { return Uri.EscapeDataString(value); }
    /// <summary>
    /// The key is the SHA-256 of the UTF-8 seed, written as 64 lowercase hex characters.
    /// </summary>
    internal static string Idempotency(string seed) {
      // The same seed always gives the same key, so the service recognises a resent write.
      using (var sha = System.Security.Cryptography.SHA256.Create())
        return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed)).Select(b => b.ToString("x2")));
    }
    /// <summary>
    /// A null origin falls back to this pane.
    /// </summary>
    void CloseDrawers(FrameworkElement origin) { PatientWorkspace.CloseDrawers(origin ?? this); }
    void Warning(Exception error) {
      // The message of an InvalidOperationException is shown as it is; every other error gets the
      // generic text.
      setStatus(error is InvalidOperationException ? error.Message : NativeLanguage.Text("Impossible d’effectuer cette opération sur le poste."));
    }
    async Task LoadVisitProgress(CancellationToken token) {
      // Only the visit progress is read again; records, plans and entries stay as loaded.
      var value = await Read(patientPath + "/visit-progress");
      // The check comes after the await, so a load that finishes after cancellation does not
      // overwrite progress.
      token.ThrowIfCancellationRequested();
      progress = Map(value);
    }
    /// <summary>
    /// The timeline is refreshed through the same full load.
    /// </summary>
    Task LoadTimeline(CancellationToken token) { return LoadAsync(token); }
    /// <summary>
    /// Redraws the workspace's visit banner after a write that can change the visit; with reload
    /// the pane reads everything again too.
    /// </summary>
    Task ShowVisit(bool reload) {
      // The banner is refreshed only when the pane sits inside a workspace.
      var workspace = PatientWorkspace.Owner(this);
      if (workspace != null) workspace.RefreshVisitBanner();
      return reload ? LoadAsync(lifetime) : Done();
    }
    Task ScheduleFollowUp(string followUpId, string encounterId, string title, string staffMemberId, string startAt, string nextAppointment) {
      // The booking carries the follow-up it serves; the form asks for practitioner and time.
      return AppointmentForm(title, new { followUpId, sourceEncounterId = encounterId });
    }
    Task LoadAppointmentDrawer(StackPanel section, string id, string message) {
      // A new version of the appointment: its block is rebuilt from the reloaded copy, followed by
      // the message.
      ShowAppointmentStatus(section, FindAppointment(id));
      // The message is appended below the redrawn status and action buttons.
      Text(section, message);
      return Done();
    }
    async Task AddDocuments(StackPanel panel, string interventionId, string stepId) {
      // The files tied to this plan (or to one of its steps) are listed under the plan.
      var context = new Dictionary<string, object> { { "interventionId", interventionId } };
      // stepId is added only when it is non-empty, so an empty step lists the files of the whole
      // plan.
      if (stepId != "") context["stepId"] = stepId;
      var files = new PatientFilesPane(PatientWorkspace.Owner(this), api, patientId, access, setStatus, expired, context, false);
      panel.Children.Add(files);
      await files.LoadAsync(lifetime);
    }

    static Tuple<string, string, string> BillingKey(IDictionary<string, object> context, string planId = "", bool wholePlan = false) {
      // The lookup goes encounter, then plan, then appointment, and returns null when none is
      // present. For example, interventionId "p1" with stepId "s2" gives ("plan","p1","s2"), or
      // ("plan","p1","") when wholePlan is set.
      string encounter = Str(context, "clinicalEntryId");
      if (encounter != "") return Tuple.Create("encounter", encounter, "");
      // The context's own intervention id wins over the planId passed in, which is only a
      // fallback.
      string plan = First(Str(context, "interventionId"), planId);
      if (plan != "") return Tuple.Create("plan", plan, wholePlan ? "" : Str(context, "stepId"));
      string appointment = Str(context, "appointmentId");
      return appointment != "" ? Tuple.Create("appointment", appointment, "") : null;
    }
    void IndexInvoices(IDictionary<string, object> snapshot) {
      // Items without a montant are skipped. Each remaining invoice is keyed from its context, its
      // interventionId and its wholePlan flag.
      timelineInvoices = Rows(Get(snapshot, "items")).Where(i => Get(i, "montant") != null)
        .ToLookup(i => BillingKey(Get(i, "context") as IDictionary<string, object>, Str(i, "interventionId"), Flag(i, "wholePlan")));
    }
    internal void UpdateBilling(IDictionary<string, object> snapshot) {
      // Updates are ignored after the pane's lifetime ends or without BILLING_MANAGE.
      if (lifetime.IsCancellationRequested || !access.Can("BILLING_MANAGE")) return;
      billingRevision++;
      IndexInvoices(snapshot);
      // The pane is redrawn only once progress has been loaded; before that, the index is just
      // stored.
      if (progress != null) Render();
    }
    string InvoiceLabels(Panel labels, Node node) {
      if (node.BillingSource == null || timelineInvoices == null) return "";
      // A key with no invoices yields an empty sequence, so nothing is drawn.
      var invoices = timelineInvoices[node.BillingSource];
      var active = invoices.Where(i => Str(i, "statut") != "annulée").ToList();
      var spoken = new List<string>();
      // Cancelled invoices are hidden while an active one exists. When all of them are cancelled,
      // only the first is shown.
      foreach (var invoice in active.Count > 0 ? active : invoices.Take(1)) {
        var row = new DayRow(invoice);
        bool cancelled = Str(invoice, "statut") == "annulée";
        // Paid requires a positive received amount and a remaining amount that is present and
        // exactly zero. For example, received 50 with remaining 30 is shown as partial instead.
        bool paid = !cancelled && row.Number("received") > 0 && Get(invoice, "remaining") != null && row.Number("remaining") == 0;
        string state = cancelled ? NativeLanguage.Text("Annulée") : paid ? NativeLanguage.Text("Payée") : row.Number("received") > 0 ? NativeLanguage.Text("Reste à payer ") + PatientBillingPane.Money(invoice, "remaining") : NativeLanguage.Text("À payer");
        string amount = PatientBillingPane.Money(invoice, "montant");
        var line = new DockPanel { Margin = new Thickness(0, 5, 0, 1) };
        if (paid) {
          var check = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = new SolidColorBrush(Color.FromRgb(24, 117, 65)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
            Child = new Path { Data = Geometry.Parse("M 0,4 L 3,7 L 9,0"), Stroke = Brushes.White, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
          line.Children.Add(check);
        }
        var text = new TextBlock { Text = amount + " · " + state, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, "PatientText");
        line.Children.Add(text);
        labels.Children.Add(line);
        spoken.Add(NativeLanguage.Text("Facture ") + amount + ", " + state);
      }
      // Returns the same lines as one comma-joined phrase for the caller.
      return string.Join(", ", spoken);
    }
    static DateTimeOffset? TimelineDate(Node node) {
      DateTimeOffset parsed;
      // Gives null when the date cannot be parsed, and reads offset-free values as local time.
      if (!DateTimeOffset.TryParse(node.Date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed)) return null;
      return parsed;
    }
  }
}
