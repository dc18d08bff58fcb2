/*
 * Builds the WPF content for a waiting room page: staff checkboxes for a room, daily and monthly
 * queue statistics, the recall list, and the slot chooser used to offer a recall an appointment.
 * Each method reads JSON through Read, wraps it in DayRow, and adds labels, cards or controls to
 * the panel it is given. RefreshRecallList also stores the number of recalls in recallCount and
 * updates the recalls button when it exists. VoidRecall posts a change, closes the action drawer,
 * shows a notice and then rebuilds the recall list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
using Expander = System.Windows.Controls.Expander;
using RadioButton = System.Windows.Controls.RadioButton;

namespace CyteRel.Native;

public sealed partial class WaitingRoomView : CabinetPage
{
    /// <summary>
    /// Fills the chosen map, keyed by staff id, with one checkbox per selectable member, ticked
    /// when that member is already assigned to the room.
    /// </summary>
    async Task Configure(StackPanel staffPanel, Button save, DayRow room, bool isNew, Dictionary<string, CheckBox> chosen)
    {
        // A new room has no assigned staff, so only the staff list is used.
        var current = isNew ? [] : RoomStaff(room).ToArray();
        var assigned = new HashSet<string>(current.Select(item => item.Key));
        var staff = DayRow.List(await Read("staff-members"));
        // Active members plus any assigned member who is no longer active, the latter labelled
        // with "Indisponible"; the room's own pairs are appended and GroupBy keeps the first entry
        // per id, so the staff-list label wins over the room's label.
        var items = staff.Where(member => member.Status == "active" || assigned.Contains(member.Id)).Select(member => Pair(member.Id, Join(member.Name, member.Status == "active" ? "" : NativeLanguage.Text("Indisponible")))).Concat(current).GroupBy(item => item.Key).Select(group => group.First()).OrderBy(item => item.Value).ToList();
        foreach (var item in items)
            chosen[item.Key] = Check(staffPanel, item.Value, assigned.Contains(item.Key));
        if (items.Count == 0) staffPanel.Children.Add(Label(NativeLanguage.Text("Aucun responsable disponible."), 14, element: true));
        // Saving stays disabled when there is nobody to tick.
        save.IsEnabled = items.Count > 0;
    }

    /// <summary>
    /// Adds one summary line for the whole queue, then one fact line per room from the same
    /// statistics response.
    /// </summary>
    async Task Day(StackPanel day)
    {
        var value = await Read("queue/statistics");
        var data = new DayRow(value);
        day.Children.Add(Label(Join(data.Text("treated") + NativeLanguage.Text(" patient(s) reçu(s)"), data.Text("noShows") + NativeLanguage.Text(" absent(s)"), data.Text("waitingAverageMinutes") + NativeLanguage.Text(" min d’attente moyenne")), 14));
        foreach (var room in DayRow.List(data.Get("rooms"))) Fact(day, room.Text("roomName"), Join(room.Text("waiting") + NativeLanguage.Text(" en attente"), room.Text("treated") + NativeLanguage.Text(" reçu(s)"), room.Text("noShows") + NativeLanguage.Text(" absent(s)"), room.Text("waitingAverageMinutes") + NativeLanguage.Text(" min d’attente moyenne")));
    }

    void ShowMonthly(StackPanel report, DatePicker date) => Run(() => Monthly(report, date));

    async Task Monthly(StackPanel report, DatePicker date)
    {
        // Returns before clearing the panel, so the previous report stays on screen.
        if (date.SelectedDate == null) { SetNotice(NativeLanguage.Text("Choisissez le mois à afficher.")); return; }
        // Only year and month are sent; the chosen day is dropped.
        var month = date.SelectedDate.Value.ToString("yyyy-MM", DayLabels.French);
        var value = await Read($"queue/statistics/monthly?month={Uri.EscapeDataString(month)}");
        var rooms = Rows(value, "rooms");
        // Clearing happens after the await, so the old report remains visible while loading and is
        // kept if Read throws.
        report.Children.Clear();
        foreach (var room in rooms)
        {
            // An empty room name gets the "no room assigned" header, and the group opens by itself
            // only when the month has exactly one room.
            var group = new Expander{Header = Label(room.Text("roomName") == "" ? NativeLanguage.Text("Sans salle attribuée") : room.Text("roomName"), 15, true), Margin = new(0,3,0,8), IsExpanded = rooms.Count == 1};
            var days = new StackPanel{Margin = new(12,0,0,6)};
            // Days whose treated value is missing are skipped.
            foreach (var day in DayRow.List(room.Get("days")).Where(row => row.Get("treated") != null))
            {
                // A missing average is shown as a dash rather than a number.
                var average = day.Get("waitingAverageMinutes") == null ? "—" : day.Text("waitingAverageMinutes") + NativeLanguage.Text(" min");
                days.Children.Add(Label(Join(LocalDate(day.Text("date")), NativeLanguage.Text("Attente ") + average, day.Text("treated") + NativeLanguage.Text(" reçu(s)"), day.Text("noShows") + NativeLanguage.Text(" absent(s)")), 13));
            }
            group.Content = days;
            report.Children.Add(group);
        }
        if (rooms.Count == 0) report.Children.Add(Label(NativeLanguage.Text("Aucune donnée pour ce mois."), 14, element: true));
    }

    async Task RefreshRecallList(Panel list)
    {
        var items = Rows(await Read("queue/recalls"), "recalls");
        // The count is stored before the list is rebuilt so the button reflects the latest
        // response.
        recallCount = items.Count;
        if (recallsButton != null) UpdateRecallButton();
        list.Children.Clear();
        foreach (var recall in items)
        {
            var card = Card(list);
            var content = new DockPanel();
            card.Children.Add(content);
            // The offer button appears only for users who can manage and only on recalls still in
            // the "active" status.
            if (Manage && recall.Status == "active")
            {
                var menu = new StackPanel{VerticalAlignment = VerticalAlignment.Top, Margin = new(12,0,0,0)};
                // The menu is docked right and added before the text panel, so the last child, the
                // text, fills the remaining width.
                DockPanel.SetDock(menu, Dock.Right);
                content.Children.Add(menu);
                var offer = Button(menu, NativeLanguage.Text("Proposer un créneau"), () => this.OfferSlot(list, recall));
                AutomationProperties.SetName(offer, NativeLanguage.Text("Proposer un créneau"));
                offer.Margin = new(0);
                var face = new StackPanel{Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center};
                face.Children.Add(new System.Windows.Shapes.Path{Style = (Style)FindResource("DashIcon"), Margin = new(0,0,8,0), Data = Geometry.Parse("M3 5 H21 V21 H3 Z M3 10 H21 M7 2 V7 M17 2 V7 M9 16 H15 M12 13 V19")});
                var caption = Label(NativeLanguage.Text("Proposer un créneau"), 13, true);
                caption.Margin = new(0);
                caption.VerticalAlignment = VerticalAlignment.Center;
                caption.SetResourceReference(TextBlock.ForegroundProperty, "PatientAccent");
                face.Children.Add(caption);
                offer.Content = face;
            }
            var text = new StackPanel();
            content.Children.Add(text);
            text.Children.Add(Label(recall.Patient, 17, true));
            // Any status other than "offered" is shown as still to be called back.
            text.Children.Add(Label(Join(recall.Room, recall.Practitioner, recall.Status == "offered" ? NativeLanguage.Text("Créneau proposé") : NativeLanguage.Text("À rappeler")), 13, element:true));
            Fact(text, NativeLanguage.Text("Note"), recall.Text("note"));
            Fact(text, NativeLanguage.Text("Créneau proposé"), Time(recall, "offeredSlotAt", "dd/MM/yyyy · HH:mm"));
        }
        if (!items.Any()) list.Children.Add(Label(NativeLanguage.Text("Aucun rappel en cours."), 14));
    }

    /// <summary>
    /// Lets the user pick either a suggested slot, via radio buttons, or a released slot, via the
    /// combo box; the local selected variable is shared by all handlers and read by the confirm
    /// button.
    /// </summary>
    async Task OfferChoice(string path, StackPanel options, Panel list, DayRow recall, List<DayRow> suggested)
    {
        var others = new ComboBox();
        var released = DayRow.List(await Read($"appointments/released-slots?recallId={recall.Id}"));
        // The first empty pair stands for no released slot chosen.
        others.Items.Add(Pair("", ""));
        foreach (var slot in released) others.Items.Add(Pair(slot.Text("appointmentId"), Join(Time(slot, "startAt", "dd/MM/yyyy · HH:mm"), slot.Practitioner, slot.Text("durationMinutes") + NativeLanguage.Text(" min"))));
        others.SelectedIndex = 0;
        var radios = new List<RadioButton>();
        DayRow selected = null;
        // Picking a released slot unchecks every radio; going back to the empty entry restores the
        // slot of the checked radio, and FindIndex returning -1 makes ElementAtOrDefault give
        // null.
        others.SelectionChanged += (_, _) => { if (Choice(others) != "") { foreach (var radio in radios) radio.IsChecked = false; selected = released.First(slot => slot.Text("appointmentId") == Choice(others)); } else selected = suggested.ElementAtOrDefault(radios.FindIndex(r => r.IsChecked == true)); };
        var assistant = new Button { Content = NativeLanguage.Text("Comparer les créneaux"), Margin = new(0,6,8,6) };
        // The assistant receives the start time of the current selection, or null when nothing is
        // selected.
        assistant.Click += (_, _) => new ContextualAssistant(Api, "api/" + path + "/assistant", "Rappel patient · Créneaux disponibles", selected?.Text("startAt"), ["Comparer les créneaux", "Préparer une phrase pour l’appel"], Expire) { Owner = Window.GetWindow(this) }.ShowDialog();
        options.Children.Add(assistant);
        foreach (var slot in suggested)
        {
            var radio = Radio(options, $"{Time(slot, "startAt", "dd/MM/yyyy · HH:mm")} · {slot.Practitioner}", "option", false);
            // Checking a suggested slot resets the combo box to its empty entry before recording
            // the slot.
            radio.Checked += (_, _) => { if (others != null) others.SelectedIndex = 0; selected = slot; };
            radios.Add(radio);
        }
        var otherPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0,8,0,0) };
        // Shares the "option" group with the suggested radios, so checking it unchecks them and
        // clears the selection until a combo entry is picked.
        var otherChoice = Radio(otherPanel, NativeLanguage.Text("Choisir un autre créneau proposé"), "option", false);
        otherChoice.Checked += (_, _) => selected = null;
        options.Children.Add(otherPanel);
        // The combo box is usable only while the "other slot" radio is checked.
        others.IsEnabled = false;
        otherChoice.Checked += (_, _) => others.IsEnabled = true;
        otherChoice.Unchecked += (_, _) => others.IsEnabled = false;
        others.Margin = new(0,8,0,0);
        options.Children.Add(others);
        var confirm = Button(options, NativeLanguage.Text("Confirmer la proposition"), () =>
        {
            if (selected == null) { ShowDrawerError(NativeLanguage.Text("Choisissez un créneau.")); return; }
            // The payload is built from whichever slot row is selected, with durationMinutes cast
            // to an integer.
            SaveRecallChange(list, path + "/offer", new { appointmentId = selected.Get("appointmentId"), startAt = selected.Text("startAt"), staffMemberId = selected.Text("staffMemberId"), durationMinutes = (int)selected.Number("durationMinutes") }, "Proposition de créneau enregistrée.");
        });
        // With no slot of either kind, confirming is disabled; the hint is shown only when
        // suggested slots exist.
        if (suggested.Count == 0 && released.Count == 0) { confirm.IsEnabled = false; options.Children.Add(Label(NativeLanguage.Text("Aucun créneau affichable."), 13, element:true)); }
        else if (suggested.Count > 0) options.Children.Add(Label(NativeLanguage.Text("Choisissez un créneau libre, puis confirmez la proposition."), 13, element:true));
    }

    /// <summary>
    /// Wraps the shared radio factory and sets the group, so radios with the same group name
    /// exclude one another.
    /// </summary>
    RadioButton Radio(Panel parent, string label, string group, bool selected)
    {
        var radio = PatientPaneControls.Radio(parent, label);
        radio.GroupName = group;
        radio.IsChecked = selected;
        return radio;
    }

    /// <summary>
    /// Posts the change first; the drawer closes and the notice shows only if the write does not
    /// throw.
    /// </summary>
    async Task VoidRecall(Panel list, string path, object payload, string message)
    {
        await Write(HttpMethod.Post, path, payload);
        CloseActionDrawer();
        SetNotice(message);
        // Authorization and cancellation errors still propagate, while any other refresh failure
        // only extends the notice, since the write already succeeded.
        try { await RefreshRecallList(list); } catch (UnauthorizedAccessException) { throw; } catch (OperationCanceledException) { throw; } catch (Exception) { SetNotice(message + NativeLanguage.Text(" La liste n’a pas pu être actualisée.")); }
    }
}
