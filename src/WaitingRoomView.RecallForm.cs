/*
 * Builds the waiting-room screens for finding patients, showing an entry's history, checking in
 * from the queue display, switching a room's display sound, editing a room and opening the recall
 * or arrival drawer. Searches are guarded by version counters: each new request increments a
 * counter, and a reply is applied only while its number is still the latest and the page token is
 * not cancelled. Server writes go through Write, Commit or SaveRecallChange, and the local copies
 * are then refreshed from the response or a new snapshot. Unauthorized errors are passed on to
 * Expire or rethrown, and other failures become localized notices.
 */
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Net.Http;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native
{
	public sealed partial class WaitingRoomView : CabinetPage
	{
		async System.Threading.Tasks.Task Patients()
		{
			// Incrementing searchVersion here makes any earlier call still waiting fail its
			// current(version) check, so only the newest query can fill the list.
			int version = ++searchVersion; string query = search.Text.Trim();
			// The old results are cleared before the wait so stale rows are not shown while the
			// new query is pending. An empty query only shows the prompt.
			patients.ItemsSource = null; tip.Text = query.Length == 0 ? NativeLanguage.Text("Saisissez un nom pour rechercher un patient.") : "Recherche…";
			if (query.Length == 0) return;
			try
			{
				// The 220 ms pause debounces typing, and staleness is checked both before and
				// after the request. Only the first page is asked for.
				await System.Threading.Tasks.Task.Delay(220, token); if (!current(version)) return; var page = await Api.SearchPatientsAsync(query, 1, token);
				if (!current(version)) return;
				// A single match is selected automatically. When HasNext is true, the tip asks for
				// a narrower query instead of paging.
				patients.ItemsSource = page.Items; if (page.Items.Count == 1) patients.SelectedIndex = 0;
				tip.Text = page.Items.Count == 0 ? NativeLanguage.Text("Aucun patient trouvé.") : page.HasNext ? NativeLanguage.Text("Précisez la recherche pour afficher plus de résultats.") : "";
			}
			catch (UnauthorizedAccessException) { if (!token.IsCancellationRequested) Expire(); }
			catch (OperationCanceledException) { }
			catch (Exception) { if (current(version)) tip.Text = NativeLanguage.Text("Recherche indisponible. Réessayez."); }
		}

		/// <summary>
		/// This async void wrapper lets find be used as an event-style call. Exceptions from find
		/// are not caught here.
		/// </summary>
		async void Find() { await find(); }

		async System.Threading.Tasks.Task HistoryDetailAsync(StackPanel panel, DayRow entry)
		{
			// Events are grouped by the day text of occurredAt, for example "3 mai 2024", and each
			// group gets its own timeline. Items with an empty key are added without a heading.
			var rows = Rows(await Read(EntryPath(entry) + "/history"), "events");
			foreach (var group in rows.GroupBy(item => Time(item, "occurredAt", "d MMMM yyyy")))
			{
				if (group.Key.Length > 0) { var heading = Label(group.Key, 13, true, true); heading.Margin = new Thickness(0, 10, 0, 6); panel.Children.Add(heading); }
				panel.Children.Add(ArrivalTimeline(group.ToList()));
			}
			if (rows.Count == 0) panel.Children.Add(Label(NativeLanguage.Text("Aucun événement enregistré."), 14));
		}

		async System.Threading.Tasks.Task DisplayCheckIn(QueueDisplayWindow display, DayRow appointment)
		{
			// The token is captured before any await so a later cancellation can be detected. The
			// board shows the appointment as being checked in until the finally block clears it.
			var token = Token; display.Board.ShowNotice(""); display.Board.SetCheckingIn(appointment.Id); revision++;
			try
			{
				// A failed post returns right away without refreshing the snapshot, but the
				// finally block still clears the checking-in marker.
				object response; try { response = await Write(System.Net.Http.HttpMethod.Post, Queue, new { appointment = appointment.Id }); ApplyEntryChange(response); display.Board.ShowNotice(NativeLanguage.Text("Arrivée enregistrée.")); }
				catch (UnauthorizedAccessException) { throw; }
				catch (Exception) { if (token.IsCancellationRequested) return; display.Board.ShowNotice(NativeLanguage.Text("Impossible de confirmer cette arrivée. Adressez-vous à l’accueil.")); }
				// The snapshot is fetched again even after a failed post. A failure here only
				// marks the display as disconnected.
				try { await FetchSnapshot(false); }
				catch (UnauthorizedAccessException) { throw; }
				catch (Exception) { if (!token.IsCancellationRequested) SetDisplayConnection(false); }
			}
			finally { display.Board.SetCheckingIn(""); }
		}

		/// <summary>
		/// This entry point for the display's sound toggle turns the exceptions that
		/// ToggleDisplaySoundAsync rethrows into session expiry or a page notice. Errors after
		/// cancellation are dropped.
		/// </summary>
		async void ToggleDisplaySound(int index, bool enabled, QueueDisplayWindow display)
		{
			var token = Token;
			try { await ToggleDisplaySoundAsync(index, enabled, display); }
			catch (UnauthorizedAccessException) { if (!token.IsCancellationRequested) Expire(); }
			catch (OperationCanceledException) { }
			catch (Exception) { if (!token.IsCancellationRequested) SetNotice(NativeLanguage.Text("Impossible de modifier le son. Réessayez."), true); }
		}

		async System.Threading.Tasks.Task ToggleDisplaySoundAsync(int index, bool enabled, QueueDisplayWindow display)
		{
			// The room id is read before the await so the response can be checked against the room
			// that was actually edited.
			var token = Token; var roomId = rooms[index].Id; revision++;
			if (display != null) { display.Board.ShowSoundNotice(""); display.SetSoundPending(true); }
			try
			{
				var response = await Write(Patch, RoomPath(rooms[index]) + "/sound", new { soundEnabled = enabled });
				var saved = new DayRow(response); var persistedRoom = saved.Child("room");
				// The change is accepted only if the returned room has the same id and its
				// soundEnabled equals the requested value.
				Require(persistedRoom != null && persistedRoom.Id == roomId && Equals(persistedRoom.Get("soundEnabled"), enabled), NativeLanguage.Text("Le réglage du son n’a pas été confirmé."));
				// The confirmed room data replaces the local entry before the queue views are
				// drawn again.
				rooms[index] = rooms[index].WithUpdate(persistedRoom); RenderQueueViews(true); SetNotice(enabled ? NativeLanguage.Text("Son du grand écran activé.") : NativeLanguage.Text("Son du grand écran désactivé."));
			}
			catch (Exception error) { if (display == null || token.IsCancellationRequested || error is UnauthorizedAccessException) throw; display.Board.ShowSoundNotice(NativeLanguage.Text("Impossible de modifier le son. Réessayez.")); }
			finally { if (display != null) display.SetSoundPending(false); }
		}

		void Room(DayRow room, bool isNew)
		{
			var drawer = Drawer(isNew ? NativeLanguage.Text("Nouvelle salle") : NativeLanguage.Text("Salle")); var panel = DrawerPanel(drawer);
			var name = Field(NativeLanguage.Text("Nom") + " *", room.Get("name")); var enabled = CheckBox(NativeLanguage.Text("Disponible"), room.Bool("active", true), 14); var sound = CheckBox(NativeLanguage.Text("Son du grand écran"), room.Bool("soundEnabled"), 14);
			var displayMessage = Field(NativeLanguage.Text("Message sur le grand écran"), room.Get("displayMessage"), 900); displayMessage.AcceptsReturn = true; displayMessage.Height = 96; displayMessage.VerticalContentAlignment = VerticalAlignment.Top; displayMessage.TextWrapping = TextWrapping.Wrap;
			panel.Children.Add(Label(NativeLanguage.Text("Message libre affiché sur le grand écran central. Aucune information de patient n’est affichée."), 13));
			panel.Children.AddRange(new UIElement[] { name, displayMessage, enabled, sound }); ReachCapability(panel);
			// The stored displayStyle is mapped to one of five known themes. An unknown theme, or
			// one that throws FormatException, leaves "light".
			string theme = "light"; foreach (var pair in new[] { CabinetPage.Pair("light", NativeLanguage.Text("Clair")), CabinetPage.Pair("dark", NativeLanguage.Text("Sombre")), CabinetPage.Pair("high-contrast-dark", NativeLanguage.Text("Maximum")), CabinetPage.Pair("high-contrast-light", NativeLanguage.Text("Jour")), CabinetPage.Pair("pastel", NativeLanguage.Text("Pastel")) }) try { if (pair.Key == new RoomAppearance(room.Child("displayStyle")).Theme) theme = pair.Key; } catch (FormatException) { }
			// If several snapshot styles share the theme id, the last match is kept.
			DayRow existingStyle = null; foreach (var candidate in Rows(Root("queue"), "displayStyles")) if (candidate.Id == theme) existingStyle = candidate;
			var style = Choice(NativeLanguage.Text("Ambiance"), "display-style", new[] { CabinetPage.Pair("light", NativeLanguage.Text("Clair")), CabinetPage.Pair("dark", NativeLanguage.Text("Sombre")), CabinetPage.Pair("high-contrast-dark", NativeLanguage.Text("Maximum")), CabinetPage.Pair("high-contrast-light", NativeLanguage.Text("Jour")), CabinetPage.Pair("pastel", NativeLanguage.Text("Pastel")) }, theme, 360);
			panel.Children.Add(style);
			panel.Children.Add(Label(NativeLanguage.Text("Professionnels affichés sur le grand écran"), 13, true));
			var staffPanel = new StackPanel(); panel.Children.Add(staffPanel);
			var chosen = new Dictionary<string, CheckBox>();
			Action<DayRow, HashSet<string>> addStaff = delegate(DayRow member, HashSet<string> assigned)
			{
				// A member is listed once, and only if it is active or already assigned to this
				// room. An inactive assigned member stays visible with an "Indisponible" suffix so
				// it can be unchecked.
				if (member.Id.Length == 0 || chosen.ContainsKey(member.Id) || !(member.Status == "active" || assigned.Contains(member.Id))) return;
				var selected = CheckBox(Join(new[] { member.Name, member.Status == "active" ? "" : NativeLanguage.Text("Indisponible") }), assigned.Contains(member.Id), 14); chosen.Add(member.Id, selected); staffPanel.Children.Add(selected);
			};
			Func<Task> loadStaff = async delegate
			{
				try
				{
					// Only one roster page of up to 50 members is requested. A new room has no
					// assignments to pre-check.
					var staff = await Api.SharedRosterAsync(null, suspended: false, pageSize: 50); var assigned = new HashSet<string>();
					if (!isNew) foreach (var member in StaffAssignments(room.Id)) assigned.Add(member.Id);
					foreach (var member in staff) addStaff(member, assigned);
					if (chosen.Count == 0) staffPanel.Children.Add(Caption(NativeLanguage.Text("Aucun compte professionnel disponible.")));
				}
				catch (UnauthorizedAccessException) { if (!Token.IsCancellationRequested) Expire(); }
				catch (System.Net.Http.HttpRequestException) { SetNotice(NativeLanguage.Text("Impossible de joindre le serveur. Vérifiez la connexion."), true); }
				catch (OperationCanceledException) { }
				catch (Exception) { SetNotice(NativeLanguage.Text("Impossible de charger les professionnels. Réessayez."), true); }
			};
			var save = Button(isNew ? NativeLanguage.Text("Créer la salle") : NativeLanguage.Text("Enregistrer"), true);
			save.Click += delegate
			{
				var selected = chosen.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToArray();
				// Saving needs a non-empty name and at least one checked member, so the request is
				// not sent while the roster is still loading or is empty.
				if (name.Text.Trim().Length == 0 || selected.Length == 0) { SetNotice(NativeLanguage.Text("Indiquez un nom et sélectionnez au moins un responsable.")); return; }
				// If the theme is unchanged and it matched a snapshot style, the room's stored
				// displayStyle is sent back unchanged. Otherwise a new style is built from the
				// chosen id and its palette.
				object appearance = existingStyle != null && Choice(style) == theme ? (object)room.Get("displayStyle") : new { id = Choice(style), theme = Palette(Choice(style)) };
				Commit(isNew ? System.Net.Http.HttpMethod.Post : System.Net.Http.HttpMethod.Put, isNew ? "queue/rooms" : RoomPath(room), new { name = name.Text.Trim(), staffMembers = selected, active = enabled.IsChecked == true, displayMessage = displayMessage.Text.Trim(), displayStyle = appearance, soundEnabled = sound.IsChecked == true }, isNew ? NativeLanguage.Text("Salle créée.") : NativeLanguage.Text("Réglages de la salle enregistrés."), false);
			};
			panel.Children.Add(save);
			if (!isNew) { var delete = Button(NativeLanguage.Text("Supprimer")); delete.Click += delegate { ConfirmDeleteRoom(room); }; panel.Children.Add(delete); }
			// The roster loads without being awaited, after the drawer's controls are built. Its
			// errors are handled inside loadStaff.
			_ = loadStaff();
		}

		private async Task OpenRecall(Panel recalls, PatientSummary patient, bool patientFixed, string currentRoom) {
			CancellationToken token = Token;
			ComboBox roomChoice = Combo();
			// The room the patient is already in is left out of the target list. When no current
			// room is given, the view's Room is used.
			string room = currentRoom == "" ? Room : currentRoom;
			roomChoice.ItemsSource = new[] { Pair("", NativeLanguage.Text("Choisir une salle"))
			}.Concat(RoomChoices().Where(item => item.Value != "" && item.Value != room)).ToList();
			roomChoice.SelectedIndex = 0;

			TextBox search = Text("", patientFixed ? NativeLanguage.Text("Rechercher un autre patient...") : NativeLanguage.Text("Nom, prénom, téléphone ou e-mail..."));
			ComboBox patients = Combo();
			TextBlock tip = Text("");
			TextBox note = LargeText("");
			StackPanel formHost = new() { Orientation = Orientation.Vertical };
			int searchVersion = 0;
			// A non-null recalls panel switches the drawer into recall mode. Without it, the
			// drawer records a new arrival in the queue.
			bool recall = recalls != null;
			if (patientFixed) {
				patients.ItemsSource = new[] { patient };
				patients.SelectedIndex = 0;
				search.Text = patient.Name;
				search.IsReadOnly = true;
				tip.Text = NativeLanguage.Text("Patient déjà référencé dans la salle d’attente.");
				note.AcceptsReturn = true;
				note.TextWrapping = TextWrapping.Wrap;
				note.MaxHeight = 120;
				note.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			}
			roomChoice.SelectionChanged += (_, _) => { if (Choice(roomChoice) != "" && patients.SelectedItem != null) ShowDrawerError(""); };
			// A reply is applied only while the drawer's token is live, its request number is
			// still the latest and formHost contains the search box.
			Func<int, bool> current = request => !token.IsCancellationRequested && request == searchVersion && formHost.IsAncestorOf(search);
			Func<Task> find = async () => {
				int request = ++searchVersion;
				string pattern = search.Text.Trim();
				// In recall mode, a one-letter pattern such as "a" is rejected before any request
				// is made. An empty pattern is still searched.
				if (recall && pattern != "" && pattern.Length < 2) {
					patients.ItemsSource = Array.Empty<PatientSummary>();
					patients.SelectedIndex = -1;
					tip.Text = NativeLanguage.Text("Saisissez au moins 2 caractères.");
					return;
				}
				List<PatientSummary>? results;
				try {
					results = await SearchPatientDirectory(pattern, 20, "waiting-room-recall", request);
				} catch {
					if (!current(request)) return;
					patients.ItemsSource = Array.Empty<PatientSummary>();
					patients.SelectedIndex = -1;
					tip.Text = NativeLanguage.Text("Recherche indisponible.");
					return;
				}
				if (!current(request)) return;
				// Successful results are stored in the patient page cache under the directory key
				// for the pattern and marked complete.
				patientPageCache?.Set(new PatientPage { SearchKey = PatientDirectoryQuery(pattern), Query = pattern,
					Limit = 20, Source = "waiting-room-recall", Results = results, Complete = true });
				patients.ItemsSource = results;
				patients.SelectedIndex = results.Count > 0 ? 0 : -1;
				tip.Text = results.Count > 0 ? Count(results.Count, "patient") :
					(recall ? NativeLanguage.Text("Aucun patient trouvé.") :
						NativeLanguage.Text("Aucun patient trouvé. Arrivée impossible."));
			};
			Footer(Action(recall ? NativeLanguage.Text("Enregistrer le rappel") : NativeLanguage.Text("Le patient est arrivé"), () => {
				var selection = patients.SelectedItem as PatientSummary;
				string targetRoom = Choice(roomChoice);
				if (targetRoom == "" || selection == null) {
					if (recall) ShowDrawerError(NativeLanguage.Text("Choisissez une salle et un patient."));
					else SetNotice(NativeLanguage.Text("Choisissez une salle et un patient."));
					return;
				}
				// In arrival mode, a patient who already has an active entry cannot be added a
				// second time.
				if (!recall && entries.Any(entry => Active(entry) && entry.Text("patientId") == selection.Id)) {
					SetNotice(NativeLanguage.Text("Ce patient est déjà dans la file d’attente."));
					return;
				}
				// A recall is saved with the trimmed note as its reason. An arrival posts only the
				// patient and the room.
				if (recall) SaveRecallChange(recalls!, "queue/recalls", new { patientId = selection.Id, roomCode = targetRoom, reason = note.Text.Trim() }, NativeLanguage.Text("Rappel enregistré."));
				else Commit(HttpMethod.Post, Queue, new { patientId = selection.Id, roomCode = targetRoom }, NativeLanguage.Text("Arrivée enregistrée."));
			}, true));
			ShowDrawer(recall ? NativeLanguage.Text("Rappel patient") : NativeLanguage.Text("Nouveau patient dans la file d’attente"), 1.15,
				(HorizontalAlignment.Left, NativeLanguage.Text("Salle de rappel"), roomChoice),
				(HorizontalAlignment.Stretch, NativeLanguage.Text("Rechercher un patient"),
					Grid(("*", (HorizontalAlignment.Stretch, search)), ("Auto", Button(NativeLanguage.Text("Rechercher"), () => _ = RunDrawerTask(find))), spacing: 8)),
				(HorizontalAlignment.Stretch, NativeLanguage.Text("Résultats"), patients), (HorizontalAlignment.Stretch, NativeLanguage.Text("Rappel et motif"), note));
			// Only the tip is placed in formHost. The drawer rows above hold the other controls.
			formHost.Children.Add(tip);
			patients.SelectionChanged += (_, _) => { if (patients.SelectedItem != null) ShowDrawerError(""); };
			search.KeyDown += (_, event_) => {
				if (event_.Key != Key.Enter) return;
				// Marking Enter as handled stops the key from reaching other handlers after the
				// search has been started.
				event_.Handled = true;
				_ = RunDrawerTask(find);
			};
			if (!patientFixed) {
				// Each keystroke increments searchVersion, so after the 350 ms wait only the last
				// keystroke passes current and runs find.
				search.TextChanged += async (_, _) => {
					int request = ++searchVersion;
					await Task.Delay(350, token);
					if (current(request)) await find();
				};
			} else {
				// With a fixed patient, one search is run at once for the pre-filled name. Its
				// results replace the single fixed item, and the first result is selected.
				find();
			}

		}
	}
}
