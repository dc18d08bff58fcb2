/*
 * Builds the team screens: the member directory's profile page, the employment record, leave
 * cards, the pay summary, and the form that creates or edits a pay slip. Most actions redraw the
 * page body through Screen, then add cards, facts and buttons. Writes go through Write, usually
 * wrapped in Send, and the page then reads members again before it opens the next screen. Pay
 * slips are read back per month, under the member's payslips path, with a year-month segment. The
 * Amount rules for money input are shared by the live preview and by saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace CyteRel.Native {
	// Équipe du cabinet : répertoire des membres, création d'un
	// collaborateur, dossier de chaque personne et demandes de congé.
	public sealed partial class TeamView : CabinetPage {
		/// <summary>
		/// The signed-in user's row; Currency reads the practice currency from it.
		/// </summary>
		DayRow me;
		int? pendingInvitations;
		bool openPayroll;

		/// <summary>
		/// A missing or null key gives an empty list rather than null, so callers can count and
		/// loop without checks.
		/// </summary>
		static List<DayRow> Rows(DayRow parent, string key) { return DayRow.List(parent.Get(key) ?? new object[0]); }

		static string Period(DayRow item, string start, string end) {
			return LocalDate(item.Text(start)) + " – " + LocalDate(item.Text(end));
		}

		/// <summary>
		/// Only a boxed boolean true counts, so a string "true" or a number 1 reads as false.
		/// </summary>
		static bool Flag(DayRow item, string key) { return Equals(item.Get(key), true); }

		/// <summary>
		/// Any change to a text box, date picker or combo box marks the page dirty. Other control
		/// types passed in are ignored.
		/// </summary>
		void Track(params Control[] inputs) {
			foreach (var control in inputs) {
				var text = control as TextBox;
				var date = control as DatePicker;
				var box = control as ComboBox;
				if (text != null) text.TextChanged += delegate { Dirty = true; };
				if (date != null) date.SelectedDateChanged += delegate { Dirty = true; };
				if (box != null) box.SelectionChanged += delegate { Dirty = true; };
			}
		}




		/// <summary>
		/// The card title is the person's name, or the leave type when the row has no staff member.
		/// The type is added as a separate fact only when the name took the title.
		/// </summary>
		StackPanel LeaveCard(DayRow item) {
			var person = item.Child("staffMember");
			var panel = Card(Body, First(person == null ? "" : person.Text("name"), Lookup(LeaveTypes, item.Text("type"))));
			panel.Children.Add(Label(Period(item, "startDate", "endDate"), 16, true));
			if (person != null) Fact(panel, NativeLanguage.Text("Type de congé"), Lookup(LeaveTypes, item.Text("type")));
			Fact(panel, NativeLanguage.Text("Statut"), Lookup(Decisions, item.Status));
			Fact(panel, NativeLanguage.Text("Note"), item.Text("note"));
			Fact(panel, NativeLanguage.Text("Commentaire"), item.Text("reviewComment"));
			var approver = item.Child("approver");
			if (approver != null) Fact(panel, NativeLanguage.Text("Responsable"), approver.Text("name"));
			return panel;
		}




		/// <summary>
		/// Only members who are active and have a monthly salary above zero are counted. With none,
		/// the total shows zero and a notice explains why.
		/// </summary>
		void SalarySummary() {
			Screen(NativeLanguage.Text("Récapitulatif de la paie"), Directory, TitleText);
			var active = members.Where(delegate (DayRow m) { return m.Status == "active" && m.Number("monthlySalary") > 0; }).ToList();
			var panel = Card(Body, NativeLanguage.Text("Masse salariale mensuelle"));
			panel.Children.Add(Label(DayLabels.Money(active.Sum(delegate (DayRow m) { return m.Number("monthlySalary"); }), Currency), 26, true));
			if (active.Count == 0) panel.Children.Add(Label(NativeLanguage.Text("Aucun salaire mensuel renseigné pour les membres actifs."), 14, false));
			foreach (var member in active) Fact(panel, member.Name, DayLabels.Money(member.Number("monthlySalary"), Currency));
		}

		string Currency { get { return me.Text("practiceCurrency"); } }


		/// <summary>
		/// The month segment, in year-month form, is appended by callers, for example in
		/// SlipDetails and on edit in SlipForm.
		/// </summary>
		static string SlipsPath(DayRow member) { return MemberPath(member) + "/employment-records/payslips"; }

		/// <summary>
		/// Always two decimals with a dot, whatever the culture; for example 1234.5 becomes
		/// "1234.50".
		/// </summary>
		static string MoneyText(decimal amount) { return amount.ToString("0.00", CultureInfo.InvariantCulture); }

		/// <summary>
		/// The month record is read again, and the slip is matched by id in "paySlipForms" when it
		/// is a draft, or in "paySlips" otherwise. Without a match, only a notice is shown.
		/// </summary>
		async Task SlipDetails(DayRow staff, DayRow item, DayRow scope) {
			var id = item.Id;
			var row = Rows(await ReadRow(SlipsPath(staff) + "/" + item.Text("periodStart").Substring(0, 7)), item.Status == "draft" ? "paySlipForms" : "paySlips").FirstOrDefault(delegate (DayRow r) { return r.Id == id; });
			Screen(staff.Name, delegate { Run(delegate { return Payroll(staff); }); }, NativeLanguage.Text("Paie"));
			if (row == null) { Body.Children.Add(Notice(NativeLanguage.Text("Cette fiche n’est pas accessible."))); return; }
			var panel = Card(Body, row.Text("periodStart").Substring(0, 7) + " · " + Lookup(PayStates, row.Status));
			Fact(panel, NativeLanguage.Text("Paiement à recevoir"), DayLabels.Money(row.Number("paidAmount"), row.Text("practiceCurrency")));
			Fact(panel, NativeLanguage.Text("Consultations en cabinet valides du mois·supplément calcul soigné"), row.Text("paidOnlineVisioConsultationCountDuringTheMonth"));
			Fact(panel, NativeLanguage.Text("Consultations visioconsultation terminées du mois·supplément calcul soigné"), row.Text("paidCompletedOnlineVisioConsultationCountDuringTheMonth"));
			Fact(panel, NativeLanguage.Text("Ligne de salaire"), row.Text("grossLabel"));
			Fact(panel, NativeLanguage.Text("Calcul effectué le"), Date(row.Text("authorizedAt")));
			// Every action button needs a non-null scope, so a slip opened without one is
			// read-only.
			if (scope != null) Button(panel, row.Status == "draft" ? NativeLanguage.Text("Modifier la fiche de paie") : NativeLanguage.Text("Modifier les montants"), delegate { SlipForm(new[] { staff }, row, scope); }, true);
			// Deleting is offered only for drafts. On success, Send reloads the members and
			// returns to the member's payroll.
			if (scope != null && row.Status == "draft") Button(panel, NativeLanguage.Text("Supprimer la fiche de paie"), delegate { if (Confirm(NativeLanguage.Text("Supprimer définitivement cette fiche de paie ?"))) Send(delegate { return Write(HttpMethod.Delete, SlipsPath(staff) + "/" + row.Id, null); }, delegate { Run(delegate { return Payroll(staff); }); }); });
			if (scope != null && row.Get("pdfAttachmentId") != null) Button(panel, NativeLanguage.Text("Télécharger le pdf"), delegate { Download(row.Text("pdfAttachmentId"), row); });
			// Shown for every status except paid, and it posts to a slip-level route rather than
			// the member path.
			if (scope != null && row.Status != "paid") Button(panel, NativeLanguage.Text("Marquer comme payé"), delegate { if (Confirm("Confirmer le paiement de cette fiche ?")) Send(delegate { return Write(HttpMethod.Post, "pay-slips/" + row.Id + "/mark-paid", null); }, delegate { Run(delegate { return Payroll(staff); }); }); }, true);
		}

		// The slip's stored PDF is saved where the user chooses.
		void Download(string attachmentId, DayRow slip) {
			// The suggested name ends with the slip's year and month, taken from the first seven
			// characters of periodStart.
			var dialog = new SaveFileDialog { FileName = NativeLanguage.Text("Fiche de paie") + " " + slip.Text("periodStart").Substring(0, 7) + ".pdf", Filter = "PDF|*.pdf" };
			// Cancelling the dialog returns before anything is created on disk.
			if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
			// The attachment id is URL-escaped, and the confirmation notice appears only after the
			// copy has finished.
			Run(async delegate { using (var target = File.Create(dialog.FileName)) await Api.CopyFileAsync("api/attachments/" + Uri.EscapeDataString(attachmentId), target, Token); SetNotice(NativeLanguage.Text("Fiche de paie enregistrée.")); });
		}

		// The heading shown while a saved slip is read back: the section, the member and the
		// slip's currency.
		void BreadCrumb(string section) { Screen(section, delegate { Run(delegate { return Payroll(null); }); }, TitleText); }
		/// <summary>
		/// After a save, this label carries the member's name above the currency summary.
		/// </summary>
		void ContextTitle(string title) { Body.Children.Add(Label(title, 17, true)); }
		void ContextSummary(string summary) { Body.Children.Add(Notice(summary)); }

		/// <summary>
		/// A null original means create mode, with an empty row standing in for current. Options is
		/// the list of selectable members, and scope is passed back to Payroll and to SlipDetails.
		/// </summary>
		void SlipForm(IEnumerable<DayRow> options, DayRow original, DayRow scope) {
			var create = original == null;
			var current = original ?? new DayRow(new Dictionary<string, object>());
			var staff = options.ToList();
			Screen(create ? "Créer une fiche de paie" : NativeLanguage.Text("Modifier la fiche de paie"), delegate {
				if (create) { Run(delegate { return Payroll(scope); }); return; }
				if (current.Get("grossAmount") != null && Flag(current, "agreementsComplete") && Confirm("Revenir à la proposition calculée ? Votre saisie actuelle sera remplacée."))
					Run(async delegate { current = await ReadRow(SlipsPath(members.First(delegate (DayRow m) { return m.Id == current.Text("staffMemberId"); })) + "/" + current.Text("periodStart").Substring(0, 7)); Screen(NativeLanguage.Text("Modifier la fiche de paie"), delegate { Run(delegate { return Payroll(current); }); }, NativeLanguage.Text("Paie")); SlipForm(options, current, scope); });
				else Run(delegate { return Payroll(scope); }); }, NativeLanguage.Text("Paie"));
			var panel = Card(Body, null);
			var employee = Select(panel, NativeLanguage.Text("Membre"), staff.Select(delegate (DayRow m) { return Pair(m.Id, m.Name); }), "");
			// The member can be changed only when creating and when there is more than one choice.
			employee.IsEnabled = create && staff.Count > 1;
			// The default period is the current calendar month: the first day, and the day before
			// the first of the next month.
			var defaultStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
			var start = Date(panel, NativeLanguage.Text("Début de période"), First(current.Text("periodStart"), defaultStart.ToString("yyyy-MM-dd")));
			var end = Date(panel, NativeLanguage.Text("Fin de période"), First(current.Text("periodEnd"), defaultStart.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd")));
			var basis = Select(panel, NativeLanguage.Text("Base de calcul"), new[] { Pair("net", "Salaire net de base"), Pair("gross", "Salaire brut") }, current.Get("grossAmount") == null ? "net" : "gross");
			// When creating, the first member's monthly salary fills the field. When editing a
			// net-based slip, the base is rebuilt as net − bonus + deduction, so net 2100 with
			// bonus 200 and deduction 100 shows 2000.
			var salary = Input(panel, NativeLanguage.Text("Salaire de base (") + Currency + ")", create ? First(staff.First().Text("monthlySalary"), "0") : MoneyText(current.Get("grossAmount") == null ? current.Number("netAmount") - current.Number("bonusAmount") + current.Number("deductionAmount") : current.Number("grossAmount")));
			var bonus = Input(panel, NativeLanguage.Text("Primes"), First(current.Text("bonusAmount"), "0"));
			var deduct = Input(panel, NativeLanguage.Text("Retenues"), First(current.Text("deductionAmount"), "0"));
			// Choosing another member refills the base salary with that member's monthly salary; the
			// form stays in creation mode. When editing, changing the basis redraws the whole form
			// from the current row, so values typed but not yet saved are replaced.
			employee.SelectionChanged += delegate { salary.Text = First(staff.First(delegate (DayRow m) { return m.Id == employee.SelectedValue + ""; }).Text("monthlySalary"), "0"); };
			basis.SelectionChanged += delegate { if (create) return; Screen(NativeLanguage.Text("Créer une fiche de paie"), delegate { Run(delegate { return Payroll(current); }); }, NativeLanguage.Text("Paie")); SlipForm(options, current, scope); };
			// Only the first two pay states are offered, and draft is dropped when editing. The
			// default is the row's status, or draft.
			var state = Select(panel, NativeLanguage.Text("Statut"), PayStates.Take(2).Where(delegate (KeyValuePair<string, string> v) { return create || v.Key != "draft"; }), First(current.Status, "draft"));
			Track(start, end, basis, salary, bonus, deduct, state, employee);
			var preview = Label("", 17, true);
			panel.Children.Add(preview);
			// The preview reruns on every keystroke in salary, bonus or deduction. Gross here
			// means salary + bonus − deduction. Amount rejects bad input, so a half-typed or blank
			// value shows the same error notice as on save.
			Action total = delegate { var gross = Amount(salary.Text) + Amount(bonus.Text) - Amount(deduct.Text); var baseSet = salary.Text.Trim().Replace(" ", "").Replace(',', '.') != "";
			// The specialist case holds only when the profile text has at least 12 characters and
			// characters 8–9 read "02".
			var specialist = scope == null || scope.Text("professionalProfile").Length < 12 ? false : scope.Text("professionalProfile").Substring(8, 2) == "02";
			// The salary threshold used below: 5000 for the specialist case, 4000 otherwise.
			var sixth = specialist ? 5000 : 4000;
			var percent = decimal.Compare(gross, sixth) >= 0 ? 70192 : decimal.Compare(gross, sixth - 1) > 0 ? 70145 : decimal.Compare(gross, 4000) >= 0 ? 52162/10.0m : decimal.Compare(gross, 4000 - 1) > 0 ? 52145/10.0m : 0;
			// When the salary field is not blank after spaces are removed, the estimate is just
			// the parsed salary. So salary 2000 with bonus 300 and deduction 100 still previews
			// 2000.
			var net = baseSet ? Amount(salary.Text) : percent == 0 ? 0 : percent <= 100 ? gross * percent / 100 : percent == 52162 ? 0.52162m * gross - Math.Max(0, gross - 4000) * 0.02162m : percent == 52145 ? 0.52145m * gross - Math.Max(0, gross - 3999) * 0.02145m : gross - gross/(100 - percent) * percent;
			preview.Text = NativeLanguage.Text("Estimation du") + " · " + NativeLanguage.Text("Salaire de base") + " = " + DayLabels.Money(net, Currency); };
			salary.TextChanged += delegate { Run(delegate { total(); return Task.CompletedTask; }); };
			bonus.TextChanged += delegate { Run(delegate { total(); return Task.CompletedTask; }); };
			deduct.TextChanged += delegate { Run(delegate { total(); return Task.CompletedTask; }); };
			// Draws the preview once, so it is filled before the first keystroke.
			total();
			Button(panel, NativeLanguage.Text("Enregistrer"), delegate { Run(async delegate {
				var periodStart = Iso(start); var periodEnd = Iso(end);
				// ParseExact throws on a date that is not in ISO form, which stops the save before
				// any request.
				DateTime.ParseExact(periodStart, "yyyy-MM-dd", CultureInfo.InvariantCulture); DateTime.ParseExact(periodEnd, "yyyy-MM-dd", CultureInfo.InvariantCulture);
			// Ordinal comparison is enough because both values are ISO dates.
			if (periodEnd.CompareTo(periodStart) < 0) throw new FormatException();
			// A period longer than 62 days is refused.
			if ((DateTime.Parse(periodEnd) - DateTime.Parse(periodStart)).TotalDays > 62) throw new FormatException();
			// When creating, the member comes from the picker; when editing, from the slip's own
			// staffMemberId.
			var member = options.First(delegate (DayRow m) { return m.Id == (create ? employee.SelectedValue + "" : current.Text("staffMemberId")); });
				// Validates all three amounts up front, so bad input fails before the confirmation
				// prompt or any request.
				Amount(salary.Text); Amount(bonus.Text); Amount(deduct.Text);
				// Saving an existing slip as paid asks first; answering No aborts without writing.
				if (!create && state.SelectedValue + "" == "paid" && !Confirm(NativeLanguage.Text("Marquer cette fiche comme payée ?"))) return;
				var body = new Dictionary<string, object>();
				// Only creation sends the period, basis and amounts, with the basis upper-cased,
				// for example "NET".
				if (create) { body.Add("periodStart", periodStart); body.Add("periodEnd", periodEnd); body.Add("basisType", (basis.SelectedValue + "").ToUpperInvariant()); body.Add("netAmount", MoneyText(Amount(salary.Text))); body.Add("bonusAmount", MoneyText(Amount(bonus.Text))); body.Add("deductionAmount", MoneyText(Amount(deduct.Text))); body.Add("agreementsComplete", false); }
				else if (current.Get("grossAmount") == null) body.Add("agreementsComplete", true);
				// Status is sent only with the manage permission; otherwise the chosen state is
				// ignored.
				if (Can("STAFF_PAYROLL_MANAGE")) { body.Add("status", state.SelectedValue + ""); }
				DayRow result;
				// Creation posts to a month segment of six digits, the year and month without a
				// dash, and reads the new slip from the response's "result" child. The edit
				// PATCHes the response row directly.
				if (create) { body.Add("regenerateRequests", false); result = new DayRow(await Write(HttpMethod.Post, SlipsPath(member) + "/" + periodStart.Replace("-", "").Substring(0, 6) + "/requests", body)).Child("result"); }
				else result = new DayRow(await Write(new HttpMethod("PATCH"), SlipsPath(member) + "/" + current.Text("periodStart").Substring(0, 7) + "/requests/" + current.Id, body));
				BreadCrumb(NativeLanguage.Text("Paie")); ContextTitle(member.Name); ContextSummary(result.Text("practiceCurrency"));
				// Opens the saved slip through the same path used to view it, so it is read back
				// from the server.
				Run(delegate { return SlipDetails(member, result, scope); });
			}); }, true);
		}

		/// <summary>
		/// Editing, photo and status actions require STAFF_MANAGE and a member who is not inactive.
		/// Contact, work, identity and notes cards need STAFF_PERSONAL_VIEW.
		/// </summary>
		void Profile(DayRow m) {
			Screen(m.Name, Directory, TitleText);
			if (Can("STAFF_MANAGE") && m.Status != "inactive") Button(Actions, NativeLanguage.Text("Modifier la fiche"), delegate { Edit(m); }, true);
			var header = Card(Body, null);
			var top = new StackPanel { Orientation = Orientation.Horizontal };
			header.Children.Add(top);
			top.Children.Add(Avatar(m, 64));
			var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			top.Children.Add(who);
			// The role label sits beside the 64-pixel avatar.
			who.Children.Add(Label(Lookup(Roles, RoleKey(m)), 17, true));
			var status = new WrapPanel(); who.Children.Add(status);
			if (IsSelf(m)) Badge(status, NativeLanguage.Text("Vous"), true);
			Badge(status, Lookup(Statuses, m.Status), m.Status == "active");
			if (m.Status == "inactive") {
				header.Children.Add(Label(NativeLanguage.Text("Cette fiche est en lecture seule."), 14, false, true));
				if (Can("STAFF_MANAGE")) Fact(header, NativeLanguage.Text("Motif de désactivation"), m.Text("deactivationReason"));
			}
			var actions = new WrapPanel();
			Body.Children.Add(actions);
			// The record view gets a flag telling whether the member is the user, which lets it
			// show pay slips without the payroll permission.
			Button(actions, NativeLanguage.Text("Dossier"), delegate { Run(delegate { return EmploymentRecordView.Load(this, m, IsSelf(m)); }); }, true);
			if (IsSelf(m) && m.Status != "inactive") Button(actions, NativeLanguage.Text("Mes congés"), delegate { Run(delegate { return LeaveList(true); }); });
			if (Can("STAFF_LEAVE_VIEW")) Button(actions, NativeLanguage.Text("Congés"), delegate { Run(delegate { return MemberLeave(m); }); });
			if (Can("STAFF_PAYROLL_VIEW")) Button(actions, NativeLanguage.Text("Paie"), delegate { Run(delegate { return Payroll(m); }); });
			if (Can("STAFF_PERSONAL_VIEW")) {
				var contact = Card(Body, NativeLanguage.Text("Coordonnées"));
				Values(contact, m, "email", "E-mail", "phone", "Téléphone", "address", "Adresse");
				var work = Card(Body, NativeLanguage.Text("Informations professionnelles"));
				Fact(work, NativeLanguage.Text("Date d’embauche"), LocalDate(m.Text("hireDate")));
				Values(work, m, "speciality", "Spécialité", "license", "Numéro professionnel");
				var identity = Card(Body, NativeLanguage.Text("Identité"));
				Fact(identity, NativeLanguage.Text("Date de naissance"), LocalDate(m.Text("dateOfBirth")));
				Fact(identity, NativeLanguage.Text("Genre"), Lookup(Genders, m.Text("gender")));
				Card(Body, NativeLanguage.Text("Notes")).Children.Add(Label(First(m.Text("notes"), NativeLanguage.Text("Aucune note renseignée.")), 14, false));
			}
			var access = Card(Body, NativeLanguage.Text("Accès à l’application"));
			access.Children.Add(Label(AccessLabel(m), 14, false));
			// Needs the status-change check, RBAC_MANAGE and a member who is not inactive.
			if (CanChangeStatus(m) && Can("RBAC_MANAGE") && m.Status != "inactive") Button(access, NativeLanguage.Text("Modifier les droits d’accès"), delegate { Run(delegate { return EditAccess(m); }); }, false, true);
			if (Can("STAFF_MANAGE") && m.Status != "inactive") {
				// Photo buttons go into the header card, not the action row.
				var photo = Button(header, m.Text("photo") == "" ? "Ajouter une photo" : NativeLanguage.Text("Changer la photo"), delegate { PickPhoto(m); }, false, true);
				AutomationProperties.SetName(photo, NativeLanguage.Text("Modifier la photo de profil"));
				if (m.Text("photo") != "") Button(header, NativeLanguage.Text("Retirer la photo"), delegate { EditPhoto(m); }, false, true);
			}
		}

		// Removes the stored photo; the cached image is dropped and the profile read again.
		void EditPhoto(DayRow m) {
			Run(async delegate {
				await Write(HttpMethod.Delete, MemberPath(m) + "/photo", null);
				photos.Remove(m.Id);
				await AfterMember(m.Id);
			});
		}

		// The member's employment record: its leave requests and, for the member or a payroll
		// viewer, its pay slips.
		static class EmploymentRecordView {
			/// <summary>
			/// One read returns both the leave requests and the pay slips. Non-owners without
			/// STAFF_PAYROLL_VIEW stop after the leave section.
			/// </summary>
			internal static async Task Load(TeamView page, DayRow m, bool self) {
				var record = new DayRow(await page.Read(MemberPath(m) + "/employment-records"));
				page.Screen(NativeLanguage.Text("Dossier de ") + m.Name, delegate { page.Profile(m); }, m.Name);
				var leave = Rows(record, "leaveRequests");
				page.Card(page.Body, NativeLanguage.Text("Congés")).Children.Add(Label(leave.Count == 0 ? NativeLanguage.Text("Aucun congé enregistré.") : leave.Count + NativeLanguage.Text(" demande(s) de congé"), 14, false, true));
				foreach (var item in leave) page.LeaveCard(item);
				if (!self && !page.Can("STAFF_PAYROLL_VIEW")) return;
				var slips = page.Card(page.Body, NativeLanguage.Text("Fiches de paie"));
				foreach (var slip in Rows(record, "payslips")) page.Button(slips, Period(slip, "periodStart", "periodEnd") + " · " + Lookup(PayStates, slip.Status), delegate { page.Run(delegate { return page.PayrollSlip(m, slip, m); }); });
				// A single child means only the card title is present, so no slip button was
				// added.
				if (slips.Children.Count == 1) slips.Children.Add(Label(NativeLanguage.Text("Aucune fiche de paie."), 14, false, true));
			}
		}

		bool Confirm(string question) {
			// No is the default button, so pressing Enter declines.
			return MessageBox.Show(Window.GetWindow(this), question, TitleText, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
		}

		// Runs a write; once it succeeds the input counts as saved, the members are read again
		// and the next screen opens.
		void Send(Func<Task> write, Action after) {
			// Dirty is cleared only after the write succeeds. The next screen opens after the
			// refreshed members are loaded.
			Run(async delegate { await write(); Dirty = false; await RefreshMembers(); after(); });
		}

		/// <summary>
		/// Pairs alternate field key and label, for example "email", "E-mail".
		/// </summary>
		void Values(Panel panel, DayRow m, params string[] pairs) {
			for (var i = 0; i < pairs.Length; i += 2) Fact(panel, pairs[i + 1], m.Text(pairs[i]));
			// When nothing beyond the panel's first child was added, a placeholder is shown.
			if (panel.Children.Count == 1) panel.Children.Add(Label(NativeLanguage.Text("Non renseigné"), 14, false, true));
		}



		async Task AfterMember(string id) {
			// The members are read again, as a bare list, and the saved one opens.
			await RefreshMembers();
			// If the member is no longer in the refreshed list, the directory opens instead.
			var row = members.FirstOrDefault(delegate (DayRow r) { return r.Id == id; });
			if (row != null) { Profile(row); return; }
			Directory();
		}

		void ChangeStatus(DayRow m) {
			// Silently does nothing when the member's status may not be changed.
			if (!CanChangeStatus(m)) return;
			var activate = m.Status == "inactive";
			Screen((activate ? "Réactiver" : "Désactiver") + NativeLanguage.Text(" le membre"), Directory, TitleText);
			var panel = Card(Body, m.Name);
			panel.Children.Add(Label(activate ? NativeLanguage.Text("Le membre retrouvera son accès après connexion.") : NativeLanguage.Text("Le membre perdra son accès au cabinet. Son dossier sera conservé."), 14, false));
			// A reason is asked for only when deactivating, and is capped at 2000 characters.
			var reason = activate ? null : Input(panel, NativeLanguage.Text("Motif de désactivation"), "", true);
			if (reason != null) { reason.MaxLength = 2000; reason.TextChanged += delegate { Dirty = true; }; }
			var actions = new WrapPanel();
			panel.Children.Add(actions);
			Button(actions, NativeLanguage.Text("Annuler"), delegate { Go(Directory); });
			Button(actions, activate ? "Réactiver" : "Désactiver", delegate {
				// Reactivation sends an empty reason. The directory opens after the write and the
				// member refresh.
				Send(delegate { return Write(new HttpMethod("PATCH"), MemberPath(m) + "/status", new Dictionary<string, object> { { "status", activate ? "ACTIVE" : "INACTIVE" }, { "deactivationReason", activate ? "" : reason.Text.Trim() } }); }, Directory);
			}, true);
		}

		StackPanel Field(Panel parent) {
			var panel = new StackPanel { MinWidth = 180, Margin = new Thickness(0, 3, 12, 5) };
			parent.Children.Add(panel);
			return panel;
		}

		Panel Fields(string title) {
			var panel = Card(Body, title);
			var grid = new UniformGrid { Columns = 2 };
			// Two columns at 560 pixels wide or more, and one below.
			grid.SizeChanged += delegate (object o, SizeChangedEventArgs e) { grid.Columns = e.NewSize.Width >= 560 ? 2 : 1; };
			panel.Children.Add(grid);
			return grid;
		}

		/// <summary>
		/// An empty value is accepted. Otherwise, the parsed address must equal the whole input, so
		/// display-name forms or surrounding text are refused.
		/// </summary>
		static bool ValidEmail(string s) {
			if (s == "") return true;
			try { return new MailAddress(s).Address == s; } catch (FormatException) { return false; }
		}

		static decimal Amount(string raw) {
			decimal value;
			// Spaces are removed and a comma becomes the decimal point, so " 1 234,5 " parses to
			// 1234.5. Signs and thousands separators fail to parse, and "12,345" fails the
			// rounding check.
			Require(decimal.TryParse(raw.Trim().Replace(" ", "").Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && value >= 0 && decimal.Round(value, 2) == value, NativeLanguage.Text("Saisissez un montant positif ou nul avec deux décimales maximum."));
			return value;
		}
	}
}
