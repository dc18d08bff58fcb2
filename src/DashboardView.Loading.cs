/*
 * Loads the dashboard's day from the API, renders it, and handles drawer saves and drawer reads.
 * Reload starts one fetch per permitted endpoint at once and waits for all of them. It then
 * rebuilds the shared data and errors maps, the practice time zone, the visits list and both
 * filters before redrawing every panel. Commit writes through the open drawer and, on success,
 * starts a full Reload. The read token, the saving and loading flags and the pane token make a
 * newer or cancelled operation leave the UI alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CyteRel.Native {
  public partial class DashboardView : UserControl {
    /// <summary>
    /// When full is false, the practice, schedule and acts entries already in data are carried
    /// over. The other fetches are repeated.
    /// </summary>
    async void Reload(bool full = true) {
      // No reload starts during a save, since Commit triggers its own reload on success.
      if (api == null || saving) return;
      // The previous load's token is cancelled before read is replaced, so a slower earlier load
      // sees cancellation after its await and returns without touching data.
      Cancel(ref read);
      read = new CancellationTokenSource();
      var token = read.Token;
      loading = true;
      // The loading notice appears only when nothing is loaded yet, so a refresh keeps the current
      // panels on screen.
      if (data.Count == 0) { Notice.Text = NativeLanguage.Text("Chargement de la journée…"); NoticeBar.Visibility = Visibility.Visible; RetryDay.Visibility = Visibility.Collapsed; }
      var cached = new Dictionary<string, object>();
      // A partial refresh keeps the practice, schedule and acts already loaded;
      // a full refresh asks the server again.
      if (!full) foreach (var name in new[] { "practices/me", Schedule, Acts }) if (data.TryGetValue(name, out var value)) cached[name] = value;
      // Calls are declared immediately adjacent to the WhenAll that consumes them.
      // A single accidental sequential await makes the other API work pure latency and cannot look correct in review.
      var calls = new List<Task<Part>>();
      // A fetch is queued only when allowed is true. Every queued call starts at once and shares
      // the same token.
      Action<bool, string, string> add = (allowed, path, label) => { if (allowed) calls.Add(Fetch(path, label, token)); };
      add(Can("PRACTICE_VIEW"), "practices/me", "Fuseau horaire");
      add(Can("APPOINTMENT_VIEW"), "appointments", "Agenda");
      add(Can("QUEUE_VIEW"), "queue", "Salle d’attente");
      add(Can("STAFF_VIEW") || Can("APPOINTMENT_VIEW"), Team, "Équipe");
      add(Can("DASHBOARD_VIEW"), Metrics, "Activité");
      add(Can("DASHBOARD_VIEW"), Insights, "Actions à traiter");
      add(Can("STOCK_VIEW"), Stock, "Stock");
      add(Can("APPOINTMENT_MANAGE") && Can("APPOINTMENT_VIEW"), CallbackPath, "Rappels");
      add(Can("APPOINTMENT_MANAGE") && Can("APPOINTMENT_VIEW"), Requests, "Demandes du site");
      add(Can("PRACTICE_VIEW") && (Can("PRACTICE_MANAGE") || Can("APPOINTMENT_VIEW")), Schedule, "Horaires du cabinet");
      add(Can("PRACTICE_VIEW") && Can("APPOINTMENT_VIEW"), CapacityBlocks, "Disponibilité du cabinet");
      // setup also decides below whether an Acts failure is reported.
      bool setup = Can("PRACTICE_VIEW") && Can("CATALOG_MANAGE") && Can("PATIENT_VIEW");
      // && binds tighter than ||, so Acts loads for setup or for APPOINTMENT_VIEW together with
      // PATIENT_VIEW.
      add(setup || Can("APPOINTMENT_VIEW") && Can("PATIENT_VIEW"), Acts, "Actes");
      add(Can("PATIENT_VIEW") && Can("PATIENT_MANAGE") && !Can("DASHBOARD_VIEW"), FirstPatient, "Configuration des patients");
      try {
        // If any task throws, WhenAll rethrows and the catch blocks below handle it. Failures
        // returned as Part.Error are collected instead.
        Part[] all = await Task.WhenAll(calls);
        // A newer Reload cancelled this one during the await, so data and panels stay as that
        // newer load leaves them.
        if (token.IsCancellationRequested) return;
        data.Clear(); errors.Clear();
        foreach (var kv in cached) data[kv.Key] = kv.Value;
        // Fresh parts overwrite the carried-over entries. A failed Acts part is reported only when
        // setup is true; otherwise it is dropped and Acts stays absent from data.
        foreach (var p in all) { if (p.Error == null) data[p.Name] = p.Json; else if (p.Name != Acts || setup) errors.Add(p.Error); }
        var practice = ObjectAt("practices/me");
        zoneKnown = practice != null && practice.Text("timeZone").Length > 0;
        try { zone = PracticeClock.Find(practice == null ? "UTC" : practice.Text("timeZone")); }
        catch (TimeZoneNotFoundException) { zoneKnown = false; zone = TimeZoneInfo.Utc; errors.Add(NativeLanguage.Text("Fuseau du cabinet inconnu. Les horaires sont affichés en UTC.")); }
        TodayLabel.Text = Today.ToString("dddd d MMMM yyyy", NativeLanguage.Culture) + (!zoneKnown ? NativeLanguage.Text(" · UTC") : "");
        // adjusting stays true while the date picker and filters are set by code. It is cleared
        // after the filters and again in finally.
        adjusting = true;
        // Preserve the operator's reading date for ordinary refreshes. Otherwise
        // a writable user may inspect an actioned appointment and lose the date
        // they selected as soon as the drawer closes and reloads.
        if (AgendaDate.SelectedDate == null || AgendaDate.SelectedDate == lastToday) AgendaDate.SelectedDate = Today;
        lastToday = Today;
        queue = RowsAt("queue", "entries"); staff = RowsAt(Team, null);
        // Queue entries without an appointment id are skipped. For duplicates the latest check-in
        // wins, so entries at 9:00 and 9:30 for one appointment keep the 9:30 entry.
        var room = queue.Where(q => q.Text("appointmentId").Length > 0).GroupBy(q => q.Text("appointmentId")).ToDictionary(group => group.Key, group => group.OrderByDescending(q => q.Instant("checkedInAt")).First());
        var colors = CalendarActColors();
        visits.Clear();
        // Keep one row per appointment.
        foreach (DayRow i in RowsAt("appointments", null).GroupBy(v => v.Id).Select(group => group.First())) {
          // When no queue entry or act color matches, q and color stay null and AgendaVisit
          // receives null.
          room.TryGetValue(i.Id, out DayRow q); colors.TryGetValue(i.Treatment, out string color);
          visits.Add(new AgendaVisit(i, zone, q, color));
        }
        visits.Sort((a, b) => a.LocalStart.CompareTo(b.LocalStart));
        // The remote count is raised only when appointments actually loaded, so a missing
        // permission or a failed fetch never reports zero.
        if (data.ContainsKey("appointments") && RemoteCountChanged != null) RemoteCountChanged(visits.Count(v => v.IsRemote));
        var practitionerChoices = staff.Where(member => member.Status == "active").Select(member => Pair(member.Id, member.Name));
        FillFilter(PractitionerFilter, NativeLanguage.Text("Tous les praticiens"), visits.Select(v => Pair(v.Data.Text("staffMemberId"), v.Practitioner)).Concat(practitionerChoices));
        var statusChoices = new[] { "scheduled", "confirmed", "pending_confirmation", "waiting", "called", "checked_in", "in_care", "completed", "no_show", "cancelled" };
        // The fixed statuses keep their order, and any other status seen in visits is appended.
        // Distinct keeps each status once.
        FillFilter(StatusFilter, NativeLanguage.Text("Tous les statuts"), statusChoices.Concat(visits.Select(v => v.Status)).Distinct().Select(state => Pair(state, DayLabels.Status(state))));
        adjusting = false;
        RenderToday(); RenderAgenda(); RenderQueue(); RenderBookings(); RenderCallbacks(); RenderSetup();
        // All collected errors show one per line, and the bar hides when there are none.
        Notice.Text = string.Join(Environment.NewLine, errors); NoticeBar.Visibility = Show(errors.Count > 0); RetryDay.Visibility = Visibility.Visible;
      }
      catch (OperationCanceledException) { }
      catch (UnauthorizedAccessException) { if (!token.IsCancellationRequested) Expire(); }
      catch (Exception error) { if (!token.IsCancellationRequested) { Notice.Text = Message(error); NoticeBar.Visibility = Visibility.Visible; RetryDay.Visibility = Visibility.Visible; } }
      finally { if (!token.IsCancellationRequested) { adjusting = false; loading = false; if (pendingRemote) { pendingRemote = false; ScheduleRemote(); } } }
    }
    /// <summary>
    /// The phone is applied only while the token is live and the returned id matches the request.
    /// Other failures are swallowed, so the tile simply gets no phone.
    /// </summary>
    async void FillPatient(Tile tile, string patientId, CancellationToken token) {
      if (string.IsNullOrWhiteSpace(patientId)) return;
      try {
        DayRow p = new DayRow(await api.DashboardReadAsync("patients/" + Uri.EscapeDataString(patientId), token));
        if (!token.IsCancellationRequested && p.Id == patientId) tile.Phone = p.Text("phone");
      }
      catch (UnauthorizedAccessException) { if (!token.IsCancellationRequested) Expire(); }
      catch (Exception) { }
    }
    async void Commit(HttpMethod method, string path, object payload, Action completed = null) {
      // A second submit while saving, or a submit with no drawer open, is ignored.
      if (saving || pane == null) return;
      // The pane's token ties this write to the open drawer; closing it cancels the write's UI
      // updates.
      var token = pane.Token; saving = true;
      ConfirmActions.IsEnabled = ClosePane.IsEnabled = PaneBody.IsEnabled = PaneFooter.IsEnabled = false;
      PaneError.Text = NativeLanguage.Text("Enregistrement…");
      // saving is cleared before CloseDrawer and Reload, because Reload returns immediately while
      // saving is true.
      try { await api.DashboardWriteAsync(method, path, payload, token); if (token.IsCancellationRequested) return; saving = false; remember = null; CloseDrawer(); completed?.Invoke(); Reload(true); if (Can("DASHBOARD_VIEW")) LoadStats(); }
      catch (OperationCanceledException) { }
      catch (UnauthorizedAccessException) { if (!token.IsCancellationRequested) Expire(); }
      catch (Exception error) { if (!token.IsCancellationRequested) PaneError.Text = Message(error); }
      finally { if (!token.IsCancellationRequested) { saving = false; ConfirmActions.IsEnabled = ClosePane.IsEnabled = PaneBody.IsEnabled = PaneFooter.IsEnabled = true; } }
    }

    /// <summary>
    /// The drawer shows a loading note, then one line per patient with amounts received and, only
    /// when non-zero, refunded, formatted in the response currency.
    /// </summary>
    async void ReadDailyPayments() {
      CancellationToken token = OpenDrawer(NativeLanguage.Text("Encaissements du jour"), false);
      TextBlock status = Note(PaneBody, NativeLanguage.Text("Chargement…"));
      try {
        DayRow day = new DayRow(await api.DashboardReadAsync("dashboard/payments-today", token));
        if (token.IsCancellationRequested) return;
        // The loading note is removed before rows are added, so the "no payment" note or the rows
        // stand alone.
        PaneBody.Children.Remove(status);
        List<DayRow> patients = DayRow.List(day.Get("patients"));
        string currency = day.Text("currency");
        if (patients.Count == 0) Note(PaneBody, NativeLanguage.Text("Aucun paiement enregistré aujourd’hui."));
        foreach (DayRow row in patients) {
          WrapPanel line = Line(PaneBody, row.Patient, Combine(
            NativeLanguage.Text("Reçu ") + DayLabels.Money(row.Number("received"), currency),
            row.Number("refunded") == 0 ? "" : "Remboursé " + DayLabels.Money(row.Number("refunded"), currency)));
          PatientLink(line, row.Text("patientId"), row.Patient);
        }
      } catch (OperationCanceledException) { }
      catch (UnauthorizedAccessException) { if (!token.IsCancellationRequested) Expire(); }
      catch (Exception error) { if (!token.IsCancellationRequested) status.Text = Message(error); }
    }
    /// <summary>
    /// Only the first page of at most 25 movements is requested. The loading note is reused as the
    /// list's heading instead of being removed.
    /// </summary>
    async void ReadMovements() {
      CancellationToken token = OpenDrawer(NativeLanguage.Text("Mouvements de stock"), false);
      TextBlock status = Note(PaneBody, NativeLanguage.Text("Chargement…"));
      try {
        DayRow movement = new DayRow(await api.DashboardReadAsync("stock/movements?page=1&limit=25", token));
        if (token.IsCancellationRequested) return;
        List<DayRow> items = DayRow.List(movement.Get("items"));
        status.Text = items.Count == 0 ? NativeLanguage.Text("Aucun mouvement enregistré.") : NativeLanguage.Text("25 derniers mouvements au maximum");
        foreach (DayRow item in items) {
          DayRow product = item.Child("product");
          // Times are shown in the practice zone from the last Reload. Type "out" shows as Sortie
          // and every other type as Mouvement.
          Line(PaneBody, product == null ? NativeLanguage.Text("Produit") : product.Text("name"), Combine(TimeZoneInfo.ConvertTime(item.Instant("createdAt"), zone).ToString("g", NativeLanguage.Culture), item.Text("type") == "out" ? NativeLanguage.Text("Sortie") : NativeLanguage.Text("Mouvement"), item.Text("quantity")));
        }
      } catch (OperationCanceledException) { }
      catch (UnauthorizedAccessException) { if (!token.IsCancellationRequested) Expire(); }
      catch (Exception error) { if (!token.IsCancellationRequested) status.Text = Message(error); }
    }
  }
}
