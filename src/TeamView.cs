using System;
using System.Collections.Generic;
using System.Globalization;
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
		DayRow me;
		int? pendingInvitations;
		bool openPayroll;

		/// <summary>
		/// A missing key gives an empty list rather than null.
		/// </summary>
		static List<DayRow> Rows(DayRow parent, string key) { return DayRow.List(parent.Get(key) ?? new object[0]); }

		static string Period(DayRow item, string start, string end) {
			return LocalDate(item.Text(start)) + " – " + LocalDate(item.Text(end));
		}

		/// <summary>
		/// True only for a boxed true value. Strings such as "true" do not count.
		/// </summary>
		static bool Flag(DayRow item, string key) { return Equals(item.Get(key), true); }

		void Track(params Control[] inputs) {
			foreach (var control in inputs) {
				var text = control as TextBox;
				var date = control as DatePicker;
				var box = control as ComboBox;
				// Any edit to a tracked input marks the page dirty. Null entries, such as a
				// missing approver select, are skipped by the casts.
				if (text != null) text.TextChanged += delegate { Dirty = true; };
				if (date != null) date.SelectedDateChanged += delegate { Dirty = true; };
				if (box != null) box.SelectionChanged += delegate { Dirty = true; };
			}
		}

		async Task<List<DayRow>> ReadInvitations() { return Show(Rows(await Api("GET", "/team/invitations"), "invitations")); }

		void InviteForm() {
			Screen(NativeLanguage.Text("Inviter un membre"), delegate { Run(Invitations); }, NativeLanguage.Text("Invitations"));
			var panel = Card(Body, null);
			var first = Input(panel, NativeLanguage.Text("Prénom *"), "");
			var last = Input(panel, NativeLanguage.Text("Nom *"), "");
			var email = Input(panel, NativeLanguage.Text("E-mail *"), "");
			var role = Select(panel, NativeLanguage.Text("Rôle"), Roles.Skip(1).Take(5), "assistant");
			Track(first, last, email, role);
			Button(panel, NativeLanguage.Text("Envoyer l’invitation"), delegate {
				Send(delegate {
					return Api("POST", "/team/invitations", new Dictionary<string, object> { { "firstName", first.Text.Trim() }, { "lastName", last.Text.Trim() }, { "email", email.Text.Trim() }, { "role", role.SelectedValue + "" } });
				});
			}, true);
		}

		async Task MemberLeave(DayRow m) {
			ConfirmStart();
			OpenId = m.Id;
			Go(delegate { Run(delegate { return LeaveList(false); }); });
		}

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

		async Task LeaveList(bool personal) {
			Screen(personal ? NativeLanguage.Text("Mes congés") : NativeLanguage.Text("Demandes de congé"),
				delegate { Run(delegate { return LeaveList(personal); }); }, NativeLanguage.Text("Organisation du cabinet"), TeamMenu());
			if (personal)
				Button(Actions, NativeLanguage.Text("Demander un congé"), delegate { LeaveForm(null); }, true);
			var leaves = Rows(await Api("GET", "/team/leaves"), "leaves");
			var requests = Rows(await Api("GET", "/team/profile-change-requests"), "requests");
			// Only the first pending profile change is shown, and only in the team view, not in
			// the personal one.
			DayRow change = personal ? null : requests.FirstOrDefault(delegate (DayRow r) { return r.Status == "pending"; });
			if (change != null) {
				var panel = Card(Body, NativeLanguage.Text("Demandes de modification du profil"));
				panel.Children.Add(Label(change.Child("requester").Text("name"), 16, true));
				panel.Children.Add(Note(NativeLanguage.Text("La demande écrira uniquement les champs que le membre a indiqués.")));
				Button(panel, NativeLanguage.Text("Examiner"), delegate { Review(null, change); }, true);
			}
			if (leaves.Count == 0) Note(personal ? NativeLanguage.Text("Vous n’avez aucune demande de congé.") : NativeLanguage.Text("Aucune demande de congé pour le moment."));
			foreach (var item in leaves) {
				var panel = LeaveCard(item);
				if (item.Status == "pending") {
					if (personal) Button(panel, NativeLanguage.Text("Demander une modification"), delegate { LeaveForm(item); });
					if (personal) Button(panel, NativeLanguage.Text("Supprimer la demande"), delegate { Delete(item.Id, "/team/leaves/", delegate { return LeaveList(true); }); });
					if (!personal && Flag(item, "canReview")) { Button(panel, NativeLanguage.Text("Approuver"), delegate { Review(item, null); }); Button(panel, NativeLanguage.Text("Refuser"), delegate { Review(item, null); }); }
				} else Fact(panel, NativeLanguage.Text("Motif"), item.Text("reviewReason"));
			}
		}

		void LeaveForm(DayRow original) {
			var create = original == null;
			var m = original ?? new DayRow(new Dictionary<string, object>());
			Screen(create ? "Demander un congé" : "Demander une modification", delegate { Run(delegate { return LeaveList(true); }); }, NativeLanguage.Text("Mes congés"));
			var panel = Card(Body, null);
			var type = Select(panel, NativeLanguage.Text("Type de congé"), LeaveTypes, First(m.Text("type"), "annual"));
			var start = Date(panel, NativeLanguage.Text("Du *"), m.Text("startDate"));
			var end = Date(panel, NativeLanguage.Text("Au *"), m.Text("endDate"));
			var note = Input(panel, NativeLanguage.Text("Note"), m.Text("note"), true); note.MaxLength = 2000;
			// New requests can name an approver from the active members allowed to review leave,
			// excluding the owner account. The empty choice leaves the choice to the practice
			// managers.
			var approver = create ? Select(panel, NativeLanguage.Text("Responsable"), new[] { Pair("", NativeLanguage.Text("Responsables du cabinet")) }.Concat(members.Where(delegate (DayRow r) { return r.Id != "owner-account" && r.Status != "inactive" && Flag(r, "canReviewLeave"); }).Select(delegate (DayRow r) { return Pair(r.Id, r.Name); })), "") : null;
			Track(type, start, end, note, approver);
			Button(panel, NativeLanguage.Text("Envoyer la demande"), delegate {
				Send(delegate {
					var body = new Dictionary<string, object> { { "type", type.SelectedValue }, { "startDate", OptionalDate(start) }, { "endDate", OptionalDate(end) }, { "note", note.Text.Trim() } };
					if (!create) return Api("PATCH", "/team/leaves/" + m.Id, (object)body);
					// approverId is sent only when a specific approver is picked. Edits made
					// through PATCH never change the approver.
					if (!String.IsNullOrEmpty(approver.SelectedValue + "")) body.Add("approverId", approver.SelectedValue + "");
					return Api("POST", "/team/leaves", (object)body);
				});
			}, true);
		}

		async Task Review(DayRow leave, DayRow change) {
			var title = leave != null ? NativeLanguage.Text("Examiner la demande de congé") : NativeLanguage.Text("Examiner la modification du profil");
			ConfirmStart();
			Screen(title, delegate { Go(delegate { Run(leave != null ? (Func<Task>)delegate { return LeaveList(false); } : Invitations); }); }, NativeLanguage.Text("Organisation du cabinet"));
			var panel = Card(Body, leave != null ? leave.Child("staffMember").Text("name") : change.Child("requester").Text("name"));
			if (leave != null) {
				panel.Children.Add(Label(Period(leave, "startDate", "endDate"), 16, true));
				Fact(panel, NativeLanguage.Text("Type de congé"), Lookup(LeaveTypes, leave.Text("type")));
				Fact(panel, NativeLanguage.Text("Note"), leave.Text("note"));
			} else {
				panel.Children.Add(Note(NativeLanguage.Text("La demande écrira uniquement les champs que le membre a indiqués.")));
				foreach (var pair in FieldValues(DayRow.Map(change.Get("requestedChanges"))))
					Fact(panel, NativeLanguage.Text(pair.Key), Lookup(Roles, pair.Key) == "" ? pair.Value + "" : Lookup(Roles, pair.Key));
			}
			var comment = Input(panel, NativeLanguage.Text("Commentaire"), "", true); comment.MaxLength = 2000;
			Button(panel, NativeLanguage.Text("Approuver"), delegate {
				Send(delegate {
					var path = leave != null ? "/team/leaves/" + leave.Id : "/team/profile-change-requests/" + change.Id;
					return Api("POST", path + "/approve", new Dictionary<string, object> { { "comment", comment.Text.Trim() } });
				});
			}, true);
			TextBox reason = null;
			// A refused profile change sends its own reason field. A refused leave sends the
			// shared comment instead.
			if (leave == null) reason = Input(panel, NativeLanguage.Text("Motif du refus"), "", true);
			Button(panel, NativeLanguage.Text("Refuser"), delegate {
				Send(delegate {
					var path = leave != null ? "/team/leaves/" + leave.Id : "/team/profile-change-requests/" + change.Id;
					var body = leave != null ? new Dictionary<string, object> { { "comment", comment.Text.Trim() } } : new Dictionary<string, object> { { "reason", reason.Text.Trim() } };
					return Api("POST", path + "/reject", body);
				});
			}, false);
		}

		void SalarySummary() {
			Screen(NativeLanguage.Text("Récapitulatif de la paie"), Directory, TitleText);
			// Only active members with a positive monthly salary count toward the total. The total
			// is 0 when there are none.
			var active = members.Where(delegate (DayRow m) { return m.Status == "active" && m.Number("monthlySalary") > 0; }).ToList();
			var panel = Card(Body, NativeLanguage.Text("Masse salariale mensuelle"));
			panel.Children.Add(Label(DayLabels.Money(active.Sum(delegate (DayRow m) { return m.Number("monthlySalary"); }), Currency), 26, true));
			if (active.Count == 0) panel.Children.Add(Label(NativeLanguage.Text("Aucun salaire mensuel renseigné pour les membres actifs."), 14, false));
			foreach (var member in active) Fact(panel, member.Name, DayLabels.Money(member.Number("monthlySalary"), Currency));
		}

		string Currency { get { return me.Text("practiceCurrency"); } }

		async Task Payroll(DayRow member) {
			Screen(member.Name, delegate { Profile(member); }, NativeLanguage.Text("Organisation du cabinet"));
			// Deleted members get a notice instead of payroll data.
			if (member.Text("deletedAt") != "") { DeletedNotice(member); return; }
			var page = Rows(await Api("GET", MemberPath(member)), "pageItems");
			if (page.Count == 0) { Notice(NativeLanguage.Text("Membre introuvable")); return; }
			var item = page[0];
			// Users without payroll view rights may still see their own payroll.
			if (!Can("STAFF_PAYROLL_VIEW") && !IsSelf(item)) { AccessDenied(member.Name, RoleKey(item)); return; }
			// A null scope means the user manages payroll. Otherwise scope is the member's own
			// row, and it is passed to SlipDetails and SlipForm to decide which edit buttons
			// appear.
			var scope = Can("STAFF_PAYROLL_MANAGE") ? null : item;
			var grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			Body.Children.Add(grid);
			var left = new StackPanel(); Grid.SetColumn(left, 0); grid.Children.Add(left);
			var right = new StackPanel { Margin = new Thickness(12, 0, 0, 0) }; Grid.SetColumn(right, 1); grid.Children.Add(right);
			if (Can("STAFF_PAYROLL_MANAGE")) Button(left, NativeLanguage.Text("Créer une fiche de paie"), delegate { if (members == null) { Notice(null); return; } var choices = members.Where(delegate (DayRow m) { return m.Status == "active"; }).ToList(); if (choices.Count == 0) Notice(NativeLanguage.Text("Aucun membre actif n’est disponible.")); else SlipForm(choices, null, null); }, true);
			Card(left, NativeLanguage.Text("Salaire mensuel en cours"));
			// The salary shown comes from the row passed in, not from the freshly fetched item.
			var salary = member.Number("monthlySalary");
			left.Children.Add(Label(DayLabels.Money(salary, member.Text("practiceCurrency")), 22, true));
			if (salary == 0) left.Children.Add(Label(NativeLanguage.Text("Aucun salaire mensuel renseigné."), 14, false, true));
			// The draft forms are fetched once, before the month loop, and only for users who can
			// manage payroll. Everyone else sees an empty list and therefore only paid slips.
			var forms = Can("STAFF_PAYROLL_MANAGE") ? Rows(await Api("GET", SlipsPath(item) + "/31"), "paySlipForms") : new List<DayRow>();
			var seen = new HashSet<string>(); var rows = new List<DayRow>();
			// When payroll is opened for a given month, OpenId holds that month as an
			// invariant-culture date and the walk goes back from it; otherwise it starts from
			// today.
			var date = openPayroll ? DateTime.Parse(OpenId, CultureInfo.InvariantCulture) : DateTime.Today;
			// Walks back at most 30 months and stops once 15 slips or drafts are collected, so
			// each screen costs at most 30 month requests. For example, starting in March 2024
			// with i = 2 gives the key 202401.
			for (var i = 0; i < 30 && rows.Count < 15; i++) {
				var key = date.AddMonths(-i).ToString("yyyyMM", CultureInfo.InvariantCulture);
				var paid = Rows(await Api("GET", SlipsPath(item) + "/" + key), "paySlips").FirstOrDefault();
				// Drafts are matched to the month by their periodStart read as yyyy-MM-dd. A draft
				// whose date is in any other format makes ParseExact throw.
				var draft = forms.FirstOrDefault(delegate (DayRow r) { return r.Status == "draft" && DateTime.ParseExact(r.Text("periodStart"), "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("yyyyMM", CultureInfo.InvariantCulture) == key; });
				// A paid slip comes before a draft of the same month. The seen set keys on type
				// plus id, so a paid slip and a draft that share an id are both kept, while a
				// repeat of the same pair is listed once.
				foreach (var line in new[] { paid, draft }) if (line != null && rows.Count < 15) { var type = line == paid ? "paySlip" : "paySlipForm"; var id = line.Id; if (seen.Add(type + ":" + id)) rows.Add(line); }
			}
			Card(left, rows.Count == 0 ? NativeLanguage.Text("Aucune fiche de paie.") : NativeLanguage.Text("Fiches de paie"));
			foreach (var row in rows) { var b = Button(left, row.Text("periodStart").Substring(0, 7) + " · " + DayLabels.Money(row.Number("paidAmount"), member.Text("practiceCurrency")) + " · " + Lookup(PayStates, row.Status), delegate {
				if (row.Status == "draft") SlipForm(new[] { item }, row, scope);
				else SlipDetails(item, row, scope);
			}); b.HorizontalAlignment = HorizontalAlignment.Stretch; b.HorizontalContentAlignment = HorizontalAlignment.Left; }
			Card(right, NativeLanguage.Text("Règles de calcul"));
			right.Children.Add(Label(NativeLanguage.Text("Salaire en cabinet moins taxes, assurances, remboursements et autres retenues"), 14, false));
			Card(right, NativeLanguage.Text("Calcul pour dirigeant ou médecin associé (FCMS2)"));
			right.Children.Add(Label(NativeLanguage.Text("Salaire en cabinet moins honoraires de cession et cotisations des travailleurs indépendants"), 14, false));
			Card(right, NativeLanguage.Text("Règle de départ (congé ou absence)"));
			right.Children.Add(Label(NativeLanguage.Text("Salaire en cabinet / 30 x nombre de jours = salaire dû"), 14, false)); right.Children.Add(Label(NativeLanguage.Text("Cochez absence pour l’exclure de ce calcul. Sélectionnez un motif uniquement de type congé payé ou congé non payé, validé par le responsable."), 14, false));
		}

		static string SlipsPath(DayRow member) { return MemberPath(member) + "/employment-records/payslips"; }

		static string MoneyText(decimal amount) { return amount.ToString("0.00", CultureInfo.InvariantCulture); }

		async Task SlipDetails(DayRow staff, DayRow item, DayRow scope) {
			var id = item.Id;
			var row = Rows(await Api("GET", SlipsPath(staff) + "/" + item.Text("periodStart").Substring(0, 7)), item.Status == "draft" ? "paySlipForms" : "paySlips").FirstOrDefault(delegate (DayRow r) { return r.Id == id; });
			Screen(staff.Name, delegate { Run(delegate { return Payroll(staff); }); }, NativeLanguage.Text("Paie"));
			if (row == null) { Notice(NativeLanguage.Text("Cette fiche n’est pas accessible.")); return; }
			var panel = Card(Body, row.Text("periodStart").Substring(0, 7) + " · " + Lookup(PayStates, row.Status));
			Fact(panel, NativeLanguage.Text("Paiement à recevoir"), DayLabels.Money(row.Number("paidAmount"), row.Text("practiceCurrency")));
			Fact(panel, NativeLanguage.Text("Consultations en cabinet valides du mois·supplément calcul soigné"), row.Text("paidOnlineVisioConsultationCountDuringTheMonth"));
			Fact(panel, NativeLanguage.Text("Consultations visioconsultation terminées du mois·supplément calcul soigné"), row.Text("paidCompletedOnlineVisioConsultationCountDuringTheMonth"));
			Fact(panel, NativeLanguage.Text("Ligne de salaire"), row.Text("grossLabel"));
			Fact(panel, NativeLanguage.Text("Calcul effectué le"), CommentDate(row.Text("authorizedAt")));
			if (scope != null) Button(panel, row.Status == "draft" ? NativeLanguage.Text("Modifier la fiche de paie") : NativeLanguage.Text("Modifier les montants"), delegate { SlipForm(new[] { staff }, row, scope); }, true);
			if (scope != null && row.Status == "draft") Button(panel, NativeLanguage.Text("Supprimer la fiche de paie"), delegate { if (Confirm(NativeLanguage.Text("Supprimer définitivement cette fiche de paie ?"))) Send(delegate { return Api("DELETE", SlipsPath(staff) + "/" + row.Id); }); });
			if (scope != null && row.Get("pdfAttachmentId") != null) Button(panel, NativeLanguage.Text("Télécharger le pdf"), delegate { Download(row.Text("pdfAttachmentId"), row); });
			if (scope != null && row.Status != "paid") Button(panel, NativeLanguage.Text("Marquer comme payé"), delegate { if (Confirm("Confirmer le paiement de cette fiche ?")) Send(delegate { return Api("POST", "/pay-slips/" + row.Id + "/mark-paid"); }); }, true);
		}

		void SlipForm(IEnumerable<DayRow> options, DayRow original, DayRow scope) {
			var create = original == null;
			var current = original ?? new DayRow(new Dictionary<string, object>());
			var staff = options.ToList();
			Screen(create ? "Créer une fiche de paie" : NativeLanguage.Text("Modifier la fiche de paie"), delegate {
				if (create) { Run(delegate { return Payroll(current); }); return; }
				// Going back from a computed gross slip can reload the server's proposal for that
				// month and reopen the form, but only after the user confirms.
				if (current.Get("grossAmount") != null && current.Bool("agreementsComplete") && Confirm("Revenir à la proposition calculée ? Votre saisie actuelle sera remplacée."))
					Run(async delegate { current = new DayRow(await Api("GET", SlipsPath(members.First(delegate (DayRow m) { return m.Id == current.Text("staffMemberId"); })) + "/" + current.Text("periodStart").Substring(0, 7))); Screen(NativeLanguage.Text("Modifier la fiche de paie"), delegate { Run(delegate { return Payroll(current); }); }, NativeLanguage.Text("Paie")); SlipForm(options, current, scope); });
				else Run(delegate { return Payroll(current); }); }, NativeLanguage.Text("Paie"));
			var panel = Card(Body, null);
			var employee = Select(panel, NativeLanguage.Text("Membre"), staff.Select(delegate (DayRow m) { return Pair(m.Id, m.Name); }), "");
			// The member can be chosen only when creating, and only if there is more than one
			// candidate.
			employee.IsEnabled = create && staff.Count > 1;
			var defaultStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
			var start = Date(panel, NativeLanguage.Text("Début de période"), First(current.Text("periodStart"), defaultStart.ToString("yyyy-MM-dd")));
			// The default period is the current calendar month. For February 2024 that is
			// 2024-02-01 to 2024-02-29.
			var end = Date(panel, NativeLanguage.Text("Fin de période"), First(current.Text("periodEnd"), defaultStart.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd")));
			var basis = Select(panel, NativeLanguage.Text("Base de calcul"), new[] { Pair("net", "Salaire net de base"), Pair("gross", "Salaire brut") }, current.Get("grossAmount") == null ? "net" : "gross");
			// When editing, the base salary field is rebuilt from the stored figures. On a net
			// basis it is net − bonus + deduction, so a net of 2 300.00 with a 200.00 bonus and
			// 100.00 deducted shows 2 200.00. On a gross basis it shows the stored gross.
			var salary = Input(panel, NativeLanguage.Text("Salaire de base (") + Currency + ")", create ? staff.First().Text("monthlySalary") : MoneyText(current.Get("grossAmount") == null ? current.Number("netAmount") - current.Number("bonusAmount") + current.Number("deductionAmount") : current.Number("grossAmount")));
			var bonus = Input(panel, NativeLanguage.Text("Primes"), First(current.Text("bonusAmount"), "0"));
			var deduct = Input(panel, NativeLanguage.Text("Retenues"), First(current.Text("deductionAmount"), "0"));
			// Changing the member or the basis redraws the whole form from the current row, so
			// values typed but not yet saved are replaced.
			employee.SelectionChanged += delegate { Screen(NativeLanguage.Text("Créer une fiche de paie"), delegate { Run(delegate { return Payroll(current); }); }, NativeLanguage.Text("Paie")); SlipForm(options, current, scope); };
			basis.SelectionChanged += delegate { Screen(NativeLanguage.Text("Créer une fiche de paie"), delegate { Run(delegate { return Payroll(current); }); }, NativeLanguage.Text("Paie")); SlipForm(options, current, scope); };
			// Only the first two pay states are offered. Draft is hidden when editing, so an
			// existing slip cannot be sent back to draft from this form.
			var state = Select(panel, NativeLanguage.Text("Statut"), PayStates.Take(2).Where(delegate (KeyValuePair<string, string> v) { return create || v.Key != "draft"; }), First(current.Status, "draft"));
			Track(start, end, basis, salary, bonus, deduct, state, employee);
			var preview = Label("", 17, true);
			panel.Children.Add(preview);
			// The preview reruns on every keystroke in salary, bonus or deduction. Gross here
			// means salary + bonus − deduction. Amount rejects bad input, so a half-typed value
			// raises the same error as on save.
			Action total = delegate { var gross = Amount(salary.Text) + Amount(bonus.Text) - Amount(deduct.Text); var baseSet = salary.Text.Trim().Replace(" ", "").Replace(',', '.') != "";
			// The tier choice reads two characters at offset 8 of the scope's professionalProfile,
			// and only when that text is at least 12 characters long. A null scope, meaning a
			// manager, always gets the 4000 tier.
			var specialist = scope == null || scope.Text("professionalProfile").Length < 12 ? false : scope.Text("professionalProfile").Substring(8, 2) == "02";
			var sixth = specialist ? 5000 : 4000;
			var percent = decimal.Compare(gross, sixth) >= 0 ? 70192 : decimal.Compare(gross, sixth - 1) > 0 ? 70145 : decimal.Compare(gross, 4000) >= 0 ? 52162/10.0m : decimal.Compare(gross, 4000 - 1) > 0 ? 52145/10.0m : 0;
			// Whenever the base salary field is not blank, the preview shows that salary as
			// entered and the percentage branches are not used.
			var net = baseSet ? Amount(salary.Text) : percent == 0 ? 0 : percent <= 100 ? gross * percent / 100 : percent == 52162 ? 0.52162m * gross - Math.Max(0, gross - 4000) * 0.02162m : percent == 52145 ? 0.52145m * gross - Math.Max(0, gross - 3999) * 0.02145m : gross - gross/(100 - percent) * percent;
			preview.Text = NativeLanguage.Text("Estimation du") + " · " + NativeLanguage.Text("Salaire de base") + " = " + DayLabels.Money(net, Currency); };
			salary.TextChanged += delegate { total(); };
			bonus.TextChanged += delegate { total(); };
			deduct.TextChanged += delegate { total(); };
			total();
			Button(panel, NativeLanguage.Text("Enregistrer"), async delegate {
				// These parses check the date format and throw on bad input. Their results are not
				// used.
				DateTime.ParseExact(start.Text, "yyyy-MM-dd", CultureInfo.InvariantCulture); DateTime.ParseExact(end.Text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
			// The ordinal string comparison is valid because both dates have just parsed as
			// yyyy-MM-dd.
			if (end.Text.CompareTo(start.Text) < 0) throw new FormatException();
			// A period may span at most 62 days.
			if ((DateTime.Parse(end.Text) - DateTime.Parse(start.Text)).TotalDays > 62) throw new FormatException();
			var member = options.First(delegate (DayRow m) { return m.Id == (create ? employee.SelectedValue + "" : current.Text("staffMemberId")); });
				// Called only to check the amounts, so an invalid amount stops the save before any
				// request is sent.
				Amount(salary.Text); Amount(bonus.Text); Amount(deduct.Text);
				if (!create && state.SelectedValue + "" == "paid" && !Confirm(NativeLanguage.Text("Marquer cette fiche comme payée ?"))) return;
				var body = new Dictionary<string, object>();
				if (create) { body.Add("periodStart", start.Text); body.Add("periodEnd", end.Text); body.Add("basisType", (basis.SelectedValue + "").ToUpperInvariant()); body.Add("netAmount", MoneyText(Amount(salary.Text))); body.Add("bonusAmount", MoneyText(Amount(bonus.Text))); body.Add("deductionAmount", MoneyText(Amount(deduct.Text))); body.Add("agreementsComplete", false); }
				else if (current.Get("grossAmount") == null) body.Add("agreementsComplete", true);
				if (Can("STAFF_PAYROLL_MANAGE")) { body.Add("status", state.SelectedValue + ""); }
				DayRow result;
				// A new slip is posted under its yyyyMM key taken from the start date, for example
				// 2024-03-01 becomes 202403. The created slip is read from the "result" entry of
				// the response.
				if (create) { body.Add("regenerateRequests", false); result = new DayRow((await Api("POST", SlipsPath(member) + "/" + start.Text.Replace("-", "").Substring(0, 6) + "/requests", (object)body))["result"] as Dictionary<string, object>); }
				else result = new DayRow(await Api("PATCH", SlipsPath(member) + "/" + current.Text("periodStart").Substring(0, 7) + "/requests/" + current.Id, (object)body));
				BreadCrumb(NativeLanguage.Text("Paie")); ContextTitle(member.Name); ContextSummary(result.Text("practiceCurrency"));
				Run(delegate { SlipDetails(member, result, scope); return Task.FromResult(0); });
			}, true);
		}

		void Profile(DayRow m) {
			Screen(m.Name, Directory, TitleText);
			if (Can("STAFF_MANAGE") && m.Status != "inactive") Button(Actions, NativeLanguage.Text("Modifier la fiche"), delegate { Form(m); }, true);
			var header = Card(Body, null);
			var top = new StackPanel { Orientation = Orientation.Horizontal };
			header.Children.Add(top);
			top.Children.Add(Avatar(m, 64));
			var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			top.Children.Add(who);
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
			Button(actions, NativeLanguage.Text("Dossier"), delegate { Run(delegate { return EmploymentRecordView.Load(this, m, IsSelf(m)); }); }, true);
			if (IsSelf(m) && m.Status != "inactive") Button(actions, NativeLanguage.Text("Mes congés"), delegate { Run(delegate { return LeaveList(true); }); });
			if (Can("STAFF_LEAVE_VIEW")) Button(actions, NativeLanguage.Text("Congés"), delegate { OpenId = m.Id; Run(delegate { return LeaveList(false); }); });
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
			// Access rights can be edited only when the member's status may be changed, the user
			// manages roles, and the member is active.
			if (CanChangeStatus(m) && Can("RBAC_MANAGE") && m.Status != "inactive") Button(access, NativeLanguage.Text("Modifier les droits d’accès"), delegate { EditAccess(m); }, false, true);
			if (Can("STAFF_MANAGE") && m.Status != "inactive") {
				var photo = Button(header, m.Text("photo") == "" ? "Ajouter une photo" : NativeLanguage.Text("Changer la photo"), delegate { PickPhoto(m); }, false, true);
				AutomationProperties.SetName(photo, NativeLanguage.Text("Modifier la photo de profil"));
				if (m.Text("photo") != "") Button(header, NativeLanguage.Text("Retirer la photo"), delegate { EditPhoto(m, null); }, false, true);
			}
		}

		bool Confirm(string question) {
			return MessageBox.Show(Window.GetWindow(this), question, TitleText, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
		}

		void Values(Panel panel, DayRow m, params string[] pairs) {
			for (var i = 0; i < pairs.Length; i += 2) Fact(panel, pairs[i + 1], m.Text(pairs[i]));
			// A count of 1 means only the card title is there, so no Fact was added. This assumes
			// Fact adds nothing for an empty value.
			if (panel.Children.Count == 1) panel.Children.Add(Label(NativeLanguage.Text("Non renseigné"), 14, false, true));
		}

		void PickPhoto(DayRow m) {
			var dialog = new OpenFileDialog {
				Title = NativeLanguage.Text("Choisir la photo du membre"),
				Filter = "Photos JPG ou PNG|*.jpg;*.jpeg;*.png"
			};
			if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
			Run(async delegate { await EditPhoto(m, ReadPhoto(dialog.FileName)); });
		}

		async Task EditAccess(DayRow m) {
			var rolesList = (await Api("GET", "/rbac/members/" + m.Id)).Map("availableRoles");
			var results = new List<DayRow>();
			foreach (var value in DayRow.List(rolesList)) results.Add(value);
			// The current roles are keyed as key:scope and compared with the key:scopeType of each
			// available role. A box starts checked only when both parts match.
			var currents = DayRow.List((await Api("GET", "/rbac/members/" + m.Id)).Map("roles")).Select(delegate (DayRow r) { return r.Text("key") + ":" + r.Text("scope"); }).ToList();
			Screen(NativeLanguage.Text("Droits d’accès"), delegate { Profile(m); }, m.Name, MemberMenu(m));
			var panel = Card(Body, null);
			var boxes = new List<CheckBox>();
			foreach (var role in results) {
				var box = Check(panel, role.Text("name") + " · " + Lookup(new[] { Pair("RECEPTION", "Réception"), Pair("BILLING", "Finances"), Pair("STOCK", "Stocks") }, role.Text("scopeType")), currents.Contains(role.Text("key") + ":" + role.Text("scopeType")));
				box.Tag = role;
				boxes.Add(box);
			}
			var actions = new WrapPanel();
			Body.Children.Add(actions);
			Button(actions, NativeLanguage.Text("Enregistrer les changements"), delegate {
				// Only boxes whose state differs from the starting assignment are sent. Nothing
				// changed means no confirmation is asked.
				var changed = boxes.Where(delegate (CheckBox b) { return b.IsChecked != currents.Contains(((DayRow)b.Tag).Text("key") + ":" + ((DayRow)b.Tag).Text("scopeType")); }).ToList();
				if (changed.Count > 0 && !Confirm(NativeLanguage.Text("Appliquer les changements ?")) ) return;
				Send(delegate { return Api("PATCH", "/rbac/members/" + m.Id + "/roles", (object)changed.Select(delegate (CheckBox b) { return b.IsChecked == true ? ((DayRow)b.Tag).Text("assignmentId") : ((DayRow)b.Tag).Text("key"); }).ToList()); });
			}, true);
			Button(actions, NativeLanguage.Text("Annuler"), delegate { Profile(m); });
		}

		async Task AfterMember(string id) {
			var result = await Api("GET", "/staff-members?id=" + id + "&deleted=notDeleted");
			// The list comes back under either pageItems or staffMembers, depending on the
			// response shape.
			var rows = Rows(result, result.Get("pageItems") != null ? "pageItems" : "staffMembers");
			var row = rows.FirstOrDefault(delegate (DayRow r) { return r.Id == id; });
			// If the member is no longer found, for example after deletion, the view falls back to
			// the directory.
			if (row != null) { UpdateMember(row); OpenId = id; Profile(row); return; }
			Directory();
		}

		void ChangeStatus(DayRow m) {
			// Returns without drawing anything when the status may not be changed.
			if (!CanChangeStatus(m)) return;
			var activate = m.Status == "inactive";
			Screen((activate ? "Réactiver" : "Désactiver") + NativeLanguage.Text(" le membre"), Directory, TitleText);
			var panel = Card(Body, m.Name);
			panel.Children.Add(Label(activate ? NativeLanguage.Text("Le membre retrouvera son accès après connexion.") : NativeLanguage.Text("Le membre perdra son accès au cabinet. Son dossier sera conservé."), 14, false));
			var reason = activate ? null : Input(panel, NativeLanguage.Text("Motif de désactivation"), "", true);
			if (reason != null) { reason.MaxLength = 2000; reason.TextChanged += delegate { Dirty = true; }; }
			var actions = new WrapPanel();
			panel.Children.Add(actions);
			Button(actions, NativeLanguage.Text("Annuler"), delegate { Go(Directory); });
			Button(actions, activate ? "Réactiver" : "Désactiver", delegate {
				// Reactivation sends an empty reason, which clears the stored one.
				Send(delegate { return Api("PATCH", MemberPath(m) + "/status", new Dictionary<string, object> { { "status", activate ? "ACTIVE" : "INACTIVE" }, { "deactivationReason", activate ? "" : reason.Text.Trim() } }); }, Directory);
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
			// Switches to a single column when the grid is narrower than 560 pixels.
			grid.SizeChanged += delegate (object o, SizeChangedEventArgs e) { grid.Columns = e.NewSize.Width >= 560 ? 2 : 1; };
			panel.Children.Add(grid);
			return grid;
		}

		static bool ValidEmail(string s) {
			if (s == "") return true;
			// An empty address counts as valid. An address is accepted only when MailAddress gives
			// it back unchanged, so a display-name form such as "Name <a@b>" is refused.
			try { return new MailAddress(s).Address == s; } catch (FormatException) { return false; }
		}

		static decimal Amount(string raw) {
			decimal value;
			// Accepts a space as thousands separator and a comma as decimal mark, for example "1
			// 234,50" gives 1234.50. Negative values, signs and more than two decimals are
			// refused.
			Require(decimal.TryParse(raw.Trim().Replace(" ", "").Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && value >= 0 && decimal.Round(value, 2) == value, NativeLanguage.Text("Saisissez un montant positif ou nul avec deux décimales maximum."));
			return value;
		}
	}
}
