/*
 * Shows leave requests, either the signed-in member's own or the whole team's, and lets reviewers
 * decide on leave, leave-change and profile-change requests while members submit, modify or cancel
 * leave. LeaveList builds the screen from the server rows, and its buttons lead to Review or
 * LeaveForm. Each of those posts through Write and then calls LeaveList again, so the list is
 * reread after every decision or request. The code shares the members collection and the Body and
 * Actions containers that Screen sets up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CyteRel.Native
{
    public sealed partial class TeamView : CabinetPage
    {
        /// <summary>
        /// With personal true it reads "my/leave-requests" and offers request, modify and cancel
        /// buttons; with false it reads "leave-requests" and offers review buttons plus the first
        /// pending profile-change request. The refresh callback reruns LeaveList with the same
        /// flag.
        /// </summary>
        public async Task LeaveList(bool personal)
        {
            // When no member matches IsSelf, own stays null, the subtitle falls back to TitleText
            // and no new-leave button is offered.
            var own = members.FirstOrDefault(IsSelf);
            Screen(personal ? "Mes congés" : "Congés de l’équipe",
                () => Run(async () => await LeaveList(personal)),
                personal && own != null ? own.Name : TitleText);
            Button(Actions, NativeLanguage.Text("Actualiser"), () => Run(async () => await LeaveList(personal)), false);
            var rows = DayRow.List(await Read(personal ? "my/leave-requests" : "leave-requests"));
            // Only the team view reads profile-change requests, and only the first one with status
            // "pending" gets a card.
            var profile = personal ? null : Rows(new DayRow(await Read("team/profile-change-requests")), "requests").FirstOrDefault(r => r.Status == "pending");
            if (profile != null)
            {
                var card = Card(Body, NativeLanguage.Text("Demandes de modification du profil"));
                card.Children.Add(Label(profile.Child("requester").Text("name"), 16, true));
                card.Children.Add(Notice(NativeLanguage.Text("La demande écrira uniquement les champs que le membre a indiqués.")));
                Button(card, NativeLanguage.Text("Examiner"), () => Run(() => Review(null, profile)), true);
            }
            // An inactive member, or one not found in members, cannot start a new leave request.
            if (personal && own != null && own.Status != "inactive")
                Button(Actions, NativeLanguage.Text("Demander un congé"), () => LeaveForm(), true);
            if (rows.Count == 0) Card(Body).Children.Add(Label(NativeLanguage.Text("Aucune demande de congé."), 14, false));
            foreach (var item in rows)
            {
                var panel = LeaveCard(item);
                var changes = Rows(item, "changeRequests");
                foreach (var change in changes)
                {
                    // Any action other than "cancel" is labelled as a modification.
                    var label = change.Text("action") == "cancel" ? "Annulation" : "Modification";
                    Fact(panel, label + NativeLanguage.Text(" du congé"), Lookup(Decisions, change.Status));
                    var proposed = change.Child("proposed");
                    if (proposed != null)
                    {
                        Fact(panel, NativeLanguage.Text("Période demandée"), Period(proposed, "startDate", "endDate"));
                        Fact(panel, NativeLanguage.Text("Type demandé"), Lookup(LeaveTypes, proposed.Text("type")));
                        Fact(panel, NativeLanguage.Text("Note"), proposed.Text("note"));
                    }
                }
                // The first change still awaiting a decision, whether "pending" or
                // "planning_conflict", is handed to Review so the decision targets that change;
                // null means the leave itself is reviewed.
                var pending = changes.FirstOrDefault(c =>
                    c.Text("status") == "pending" || c.Text("status") == "planning_conflict");
                if (!personal && Flag(item, "canReview"))
                {
                    // The button appears only when there is something to decide: the leave itself
                    // is pending or one of its changes is waiting.
                    if (item.Status == "pending" || pending != null)
                        Button(panel, NativeLanguage.Text("Examiner la demande"),
                            () => Run(() => Review(item, pending)));
                }
                // The server's canRequestChange flag gates both the modify and cancel buttons for
                // the member's own leave.
                if (personal && Flag(item, "canRequestChange"))
                {
                    var actions = new WrapPanel();
                    panel.Children.Add(actions);
                    Button(actions, NativeLanguage.Text("Demander une modification"),
                        () => LeaveForm(item));
                    Button(actions, NativeLanguage.Text("Demander l’annulation"),
                        () => Run(async () =>
                        {
                            // Declining the confirmation returns before anything is posted.
                            if (!Confirm(NativeLanguage.Text("Demander l’annulation du congé du ") +
                                    Period(item, "startDate", "endDate") + " ?")) return;
                            // A cancellation carries only the action; it has no proposed dates or
                            // type.
                            await Write(HttpMethod.Post, "my/leave-requests/" + item.Id + "/change-requests",
                                new { action = "cancel" });
                            await LeaveList(true);
                        }));
                }
            }
        }

        /// <summary>
        /// A null leave means change is a profile-change request, which posts to its own approve or
        /// reject endpoint. Otherwise the leave, or the given change of it, is checked against the
        /// planning and then posted to "/review".
        /// </summary>
        async Task Review(DayRow leave, DayRow change)
        {
            // Without a leave, the change is a profile change request: approved with a comment,
            // refused with a reason.
            string path = leave == null ? "team/profile-change-requests/" + change.Id : "leave-requests/" + leave.Id;
            // The profile branch returns early and never runs the planning check.
            if (leave == null)
            {
                Screen(NativeLanguage.Text("Examiner la modification du profil"), () => Run(async () => await LeaveList(false)),
                    NativeLanguage.Text("Congés de l’équipe"));
                var card = Card(Body, change.Child("requester").Text("name"));
                card.Children.Add(Notice(NativeLanguage.Text("La demande écrira uniquement les champs que le membre a indiqués.")));
                // Each requested field shows its new value; a role key shows as its role label.
                foreach (var pair in change.Child("requestedChanges").Stores)
                    Fact(card, NativeLanguage.Text(pair.Key), Lookup(Roles, pair.Value + ""));
                // Only the comment is capped at 2000 characters; the refusal reason has no cap set
                // here.
                var note = Input(card, NativeLanguage.Text("Commentaire"), "", true); note.MaxLength = 2000;
                var reason = Input(card, NativeLanguage.Text("Motif du refus"), "", true);
                Track(note, reason);
                Action<string, object> close = (action, body) => Run(async () =>
                {
                    await Write(HttpMethod.Post, path + "/" + action, body);
                    await LeaveList(false); SetNotice(NativeLanguage.Text("Décision enregistrée."));
                });
                // Approving sends only the trimmed comment and refusing sends only the trimmed
                // reason, so whatever is typed in the other box is dropped.
                Button(card, NativeLanguage.Text("Approuver"), () => close("approve", new { comment = note.Text.Trim() }), true);
                Button(card, NativeLanguage.Text("Refuser"), () => close("reject", new { reason = reason.Text.Trim() }));
                return;
            }
            // With a change, the planning check is run for that change's proposal; its id is
            // escaped, so an id "a b" is sent as "a%20b".
            string plan = change == null ? "" :
                "?changeRequestId=" + Uri.EscapeDataString(change.Id);
            // The check is read before the screen is built, because its status decides both the
            // planning fact and whether conditional approval is offered.
            var check = new DayRow(await Read(path + "/planning-check" + plan));
            Screen(NativeLanguage.Text("Examiner la demande"), () => Run(async () => await LeaveList(false)),
                NativeLanguage.Text("Congés de l’équipe"));
            var panel = LeaveCard(leave);
            if (change != null)
            {
                panel.Children.Add(Label(change.Text("action") == "cancel" ?
                    NativeLanguage.Text("Demande d’annulation") : NativeLanguage.Text("Demande de modification"), 17, true));
                var proposed = change.Child("proposed");
                if (proposed != null)
                {
                    Fact(panel, NativeLanguage.Text("Période demandée"), Period(proposed, "startDate", "endDate"));
                    Fact(panel, NativeLanguage.Text("Type demandé"), Lookup(LeaveTypes, proposed.Text("type")));
                    Fact(panel, NativeLanguage.Text("Note"), proposed.Text("note"));
                }
            }
            // "clear" shows no conflict, "conflict" shows the count (for example 2 gives "2
            // conflit(s) avec le planning"), and any other status shows "Sans objet".
            Fact(panel, NativeLanguage.Text("Vérification du planning"),
                check.Status == "clear" ? NativeLanguage.Text("Aucun conflit") :
                check.Status == "conflict" ? check.Number("conflictCount") + NativeLanguage.Text(" conflit(s) avec le planning") :
                NativeLanguage.Text("Sans objet"));
            var comment = Input(panel, NativeLanguage.Text("Commentaire"), "", true); comment.MaxLength = 2000;
            Track(comment);
            var actions = new WrapPanel(); panel.Children.Add(actions);
            // Every decision posts the action, the trimmed comment and the change id, which is
            // null when the leave itself is reviewed, then reloads the team list and shows a
            // confirmation notice.
            Action<string> decide = action => Run(async () =>
            {
                await Write(HttpMethod.Post, path + "/review",
                    new
                    {
                        action,
                        comment = comment.Text.Trim(),
                        changeRequestId = change == null ? null : change.Id
                    });
                await LeaveList(false); SetNotice(NativeLanguage.Text("Décision enregistrée."));
            });
            Button(actions, NativeLanguage.Text("Approuver"), () => decide("approve"), true);
            // Conditional approval is offered only when the check came back "clear".
            if (check.Status == "clear") Button(actions, NativeLanguage.Text("Approuver si le planning reste libre"), () => decide("approve_if_clear"));
            Button(actions, NativeLanguage.Text("Refuser"), () => decide("reject"));
        }

        /// <summary>
        /// The argument is a leave row, not a change request. Null opens an empty form for a new
        /// request, while a leave prefills its type, dates and note and is sent as a "modify"
        /// change request.
        /// </summary>
        private async Task LeaveForm(DayRow change = null)
        {
            bool create = change == null;
            Screen(NativeLanguage.Text("Demander un congé"), () => Run(async () => await LeaveList(true)),
                NativeLanguage.Text("Mes congés"));
            var panel = Card(Body);
            var type = Picker(panel, NativeLanguage.Text("Type de congé"), change?.Text("type"), LeaveTypes);
            var start = Calendar(panel, NativeLanguage.Text("Début"), change?.Text("startDate"));
            var end = Calendar(panel, NativeLanguage.Text("Fin"), change?.Text("endDate"));
            var note = Input(panel, NativeLanguage.Text("Note"), change?.Text("note"), true); note.MaxLength = 3000;
            // Only a new request asks for an approver, preselected with the Ownerish member when
            // one exists.
            var approver = create ? Picker(panel, NativeLanguage.Text("Titulaire à prévenir"), Ownerish()) : null;
            Track(note, start, end);
            Button(panel, NativeLanguage.Text(create ? "Envoyer la demande" : "Envoyer la modification"), () => Run(async () =>
            {
                // The start date must be set and the end must not be earlier. An empty end
                // compares as false and is refused, a one-day leave with equal dates passes, and
                // an end one day before the start is refused.
                Require(start.SelectedDate.HasValue && end.SelectedDate >= start.SelectedDate,
                    NativeLanguage.Text("Vérifiez les dates du congé."));
                // A new request goes to "my/leave-requests" with a null action and the chosen
                // approver; a modification goes to the leave's change-requests with action
                // "modify" and a null approverId.
                await Write(HttpMethod.Post, create ? "my/leave-requests" :
                    "my/leave-requests/" + change.Id + "/change-requests",
                    new
                    {
                        action = create ? null : "modify",
                        type = Choice(type), startDate = Iso(start), endDate = Iso(end), note = note.Text.Trim(),
                        approverId = create ? Choice(approver) : null
                    });
                await LeaveList(true); SetNotice(NativeLanguage.Text("Demande envoyée."));
            }), true);
        }

        /// <summary>
        /// Picks the member whose externalRef is "practitioner-01" from the team's members; returns null
        /// when none matches, so the approver picker then has nothing preselected.
        /// </summary>
        DayRow Ownerish()
        {
            return members.FirstOrDefault(r => r.Text("externalRef") == "practitioner-01");
        }

        /// <summary>
        /// Takes a list of key and label pairs and passes them to Select along with the key to
        /// preselect; a null selected key comes from an empty leave when a new request is created.
        /// </summary>
        ComboBox Picker(Panel parent, string label, string selected, IEnumerable<KeyValuePair<string, string>> items) => Select(parent, label, items, selected);

        /// <summary>
        /// The approver choice of a new leave request: the active members allowed to review leave,
        /// the owner placeholder left out; the empty choice leaves it to the practice managers.
        /// </summary>
        ComboBox Picker(Panel parent, string label, DayRow selected) => Select(parent, label,
            Empty(NativeLanguage.Text("Responsables du cabinet")).Concat(members.Where(r => r.Id != "owner-account" && r.Status != "inactive" && Flag(r, "canReviewLeave")).Select(r => Pair(r.Id, r.Name))),
            selected == null ? "" : selected.Id);

        /// <summary>
        /// Passes the field's current date text, which is null for a new request, to Date, which
        /// builds the date picker.
        /// </summary>
        DatePicker Calendar(Panel parent, string label, string value) => Date(parent, label, value);

    }
}
