/*
 * Builds the staff directory screen and the add or edit form for one member. Directory draws role
 * tiles with counts, a search box and a grid of member cards, and re-filters the cards on each
 * search keystroke or tile click through the shared query and roleFilter fields. A card header
 * opens the member, and the add action opens Edit. Edit builds the form from the viewer's
 * permissions, marks the page Dirty on any change, and on save writes a POST or PUT body before
 * reloading through AfterMember. Stop clears the cached members, viewer, filters and invitation
 * count so the next load starts fresh.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CyteRel.Native
{
    // Staff management screen.
    public sealed partial class TeamView : CabinetPage
    {
        // Add or edit one member. Creation asks only for what the API requires.
        private void Edit(DayRow member)
        {
            // A null member means creation; the same form then serves both add and edit, with
            // create switching titles, options and which fields are sent.
            bool create = member == null;
            // Cancel and the screen's back action both return to the directory, rebuilt from the
            // current members list.
            Action back = Directory;
            Screen(create ? "Ajouter un membre" : "Modifier la fiche", back, create ? TitleText : member.Name);
            // A new member gets an empty row so every m.Text lookup below still works and prefills
            // blank fields.
            DayRow m = member ?? new DayRow(new Dictionary<string, object>());
            // Keyed by the API field name; the save handler reads this map, so it may only ask for
            // keys that were actually added here.
            Dictionary<string, TextBox> fields = new Dictionary<string, TextBox>();
            // Adds a labelled text box prefilled from the member's field of the same key, marks
            // the form dirty on typing, and registers the box under that key.
            Action<Panel, string, string> text = (panel, key, label) =>
            {
                TextBox box = Input(panel, NativeLanguage.Text(label), m.Text(key), false);
                box.TextChanged += (sender, e) => Dirty = true;
                fields[key] = box;
            };
            Panel identity = Fields("Identité");
            text(identity, "firstName", "Prénom *");
            text(identity, "lastName", "Nom *");
            // Personal fields appear when creating, or when the viewer holds STAFF_PERSONAL_VIEW;
            // otherwise date of birth, gender, contact and professional details are neither shown
            // nor sent.
            bool personal = create || Can("STAFF_PERSONAL_VIEW");
            // Left null when personal is false; later code uses dob != null to decide whether the
            // date and gender pickers exist.
            DatePicker dob = personal ? Date(Field(identity), NativeLanguage.Text("Date de naissance *"), m.Text("dateOfBirth")) : null;
            ComboBox gender = personal ? Select(Field(identity), NativeLanguage.Text("Genre"), Genders, m.Text("gender")) : null;
            // Leaves out the first entry of Roles, which AccessLabel uses as the owner label, so
            // that entry is not offered in the role picker.
            var operational = Roles.Skip(1);
            // When editing a member whose role key is not among the offered options, that key is
            // appended with its label so the locked picker can still show the current role.
            if (!create && !operational.Any(r => r.Key == RoleKey(m)))
            {
                operational = operational.Concat(new[] { Pair(RoleKey(m), Lookup(Roles, RoleKey(m))) });
            }
            ComboBox role = Select(Field(identity), NativeLanguage.Text("Rôle"), operational, create ? roleFilter : RoleKey(m));
            // The role can be chosen only at creation; on edit the picker is display-only and no
            // role is sent.
            role.IsEnabled = create;
            if (personal)
            {
                Panel contact = Fields("Coordonnées");
                text(contact, "email", "E-mail");
                text(contact, "phone", "Téléphone");
                text(contact, "address", "Adresse");
            }
            Panel professional = Fields("Informations professionnelles");
            DatePicker hire = null;
            if (personal)
            {
                text(professional, "speciality", "Spécialité");
                text(professional, "license", "Numéro professionnel");
                hire = Date(Field(professional), NativeLanguage.Text("Date d’embauche"), m.Text("hireDate"));
                text(professional, "notes", "Notes");
            }
            // A new member can only be active or a candidate; an existing member can take any
            // status except candidate. The preselected value is the member's status, or active
            // when blank.
            ComboBox status = Select(Field(professional), NativeLanguage.Text("Statut"), Statuses.Where(s => create ? s.Key == "active" || s.Key == "candidate" : s.Key != "candidate"), First(m.Status, "active"));
            // The deactivation reason appears only while a member is inactive.
            Panel reasonPanel = Field(professional);
            TextBox reason = Input(reasonPanel, NativeLanguage.Text("Motif de désactivation"), m.Text("deactivationReason"), true);
            // Limits the reason to 2000 characters typed into the box.
            reason.MaxLength = 2000;
            Action syncReason = () =>
            {
                // Shows the reason field only while the selected status key is inactive.
                bool inactive = status.SelectedItem is KeyValuePair<string, string> option && option.Key == "inactive";
                reasonPanel.Visibility = inactive ? Visibility.Visible : Visibility.Collapsed;
            };
            // Runs once so the initial visibility matches the member's current status before any
            // selection event fires.
            syncReason();
            status.SelectionChanged += (sender, e) => syncReason();
            // Every answer counts as an edit, so closing the form never discards silently.
            reason.TextChanged += (sender, e) => Dirty = true;
            // The role picker is disabled on edit, so this only fires while creating.
            role.SelectionChanged += (sender, e) => Dirty = true;
            // dob exists exactly when personal is true, and then gender and hire were built too,
            // so the three handlers are attached together.
            if (dob != null)
            {
                dob.SelectedDateChanged += (sender, e) => Dirty = true;
                gender.SelectionChanged += (sender, e) => Dirty = true;
                hire.SelectedDateChanged += (sender, e) => Dirty = true;
            }

            // Payroll fields: only people entitled to read them see them.
            if (Can("STAFF_PAYROLL_VIEW"))
            {
                Panel payroll = Fields("Données de paie");
                text(payroll, "rib", "RIB");
                // The label gains the currency in parentheses only when Currency is not blank.
                text(payroll, "monthlySalary", "Salaire mensuel" + (Currency == "" ? "" : " (" + Currency + ")"));
            }

            // Action bar aligned right under the form body, holding Cancel and the save button.
            WrapPanel bar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            Body.Children.Add(bar);
            Button(bar, NativeLanguage.Text("Annuler"), back, false);
            // The save button's label depends on create; the handler validates, confirms if
            // needed, builds the request body, then writes and reloads.
            Button(bar, create ? NativeLanguage.Text("Ajouter le membre") : "Enregistrer", () => Run(async () =>
            {
                // First and last name are always required; a blank or whitespace-only value stops
                // the save with a warning.
                if (string.IsNullOrWhiteSpace(fields["firstName"].Text) || string.IsNullOrWhiteSpace(fields["lastName"].Text))
                {
                    Dialog("Nom et prénom requis", "Le prénom et le nom sont obligatoires.", MessageBoxImage.Warning);
                    return;
                }
                // Date of birth is required only when its picker is on the form.
                if (dob != null && dob.SelectedDate == null)
                {
                    Dialog("Date de naissance requise", "La date de naissance du membre est obligatoire.", MessageBoxImage.Warning);
                    return;
                }
                // The role is read only when creating; on edit applied stays null and every
                // role-dependent branch below is skipped.
                ComboBox applied = create ? role : null;
                // Choosing the owner role asks for confirmation first; declining cancels the whole
                // save.
                if (applied?.SelectedItem is KeyValuePair<string, string> option && option.Key == "practice_owner")
                {
                    if (!Confirm(NativeLanguage.Text("Transférer la propriété du cabinet") + Environment.NewLine + NativeLanguage.Text("Cette action transférera à cette personne tous les droits de propriétaire du cabinet, notamment le droit de gérer le compte et l’abonnement. Votre compte deviendra un compte de membre dont les accès dépendront de ce changement.")))
                    {
                        return;
                    }
                }
                // Date of birth and gender are sent only for personal forms, and are left out when
                // creating with the role key dental_assistant or nurse.
                bool personalData = personal && !(create && applied?.SelectedItem is KeyValuePair<string, string> created
                    && (created.Key == "dental_assistant" || created.Key == "nurse"));
                Dictionary<string, object> body = new Dictionary<string, object>
                {
                    ["firstName"] = fields["firstName"].Text,
                    ["lastName"] = fields["lastName"].Text
                };
                if (personalData)
                {
                    if (dob?.SelectedDate is DateTime birth) body["dateOfBirth"] = Iso(birth);
                    if (gender.SelectedItem is KeyValuePair<string, string> chosenGender) body["gender"] = chosenGender.Key;
                }
                // Status is sent only when editing and only for a non-empty key; creation sends no
                // status.
                if (!create && status.SelectedItem is KeyValuePair<string, string> chosenStatus && chosenStatus.Key != "") body["status"] = chosenStatus.Key;
                if (create && applied?.SelectedItem is KeyValuePair<string, string> selectedRole)
                {
                    // When practice_owner was chosen and confirmed, the body carries
                    // office_manager as the role instead.
                    body["role"] = selectedRole.Key == "practice_owner" ? "office_manager" : selectedRole.Key;
                }
                // Checks personal rather than personalData, so contact and professional fields are
                // sent whenever they are on the form.
                if (personal)
                {
                    // Blank contact details are valid: null clears the previous value.
                    body["email"] = string.IsNullOrWhiteSpace(fields["email"].Text) ? null : fields["email"].Text.Trim();
                    body["phone"] = string.IsNullOrWhiteSpace(fields["phone"].Text) ? null : fields["phone"].Text.Trim();
                    body["address"] = string.IsNullOrWhiteSpace(fields["address"].Text) ? null : fields["address"].Text.Trim();
                    body["speciality"] = string.IsNullOrWhiteSpace(fields["speciality"].Text) ? null : fields["speciality"].Text.Trim();
                    body["license"] = string.IsNullOrWhiteSpace(fields["license"].Text) ? null : fields["license"].Text.Trim();
                    body["notes"] = string.IsNullOrWhiteSpace(fields["notes"].Text) ? null : fields["notes"].Text.Trim();
                    // Hire date is added only when one is picked; unlike the text fields, an empty
                    // picker sends nothing.
                    if (hire?.SelectedDate is DateTime joined) body["hireDate"] = Iso(joined);
                }
                if (!create)
                {
                    // The reason is sent only when saving an existing member as inactive; a blank
                    // reason is sent as null.
                    if (status.SelectedItem is KeyValuePair<string, string> chosen && chosen.Key == "inactive")
                    {
                        body["deactivationReason"] = string.IsNullOrWhiteSpace(reason.Text) ? null : reason.Text.Trim();
                    }
                }
                // Same permission check as when the payroll fields were added, so both field keys
                // exist in the map here.
                if (Can("STAFF_PAYROLL_VIEW"))
                {
                    body["rib"] = string.IsNullOrWhiteSpace(fields["rib"].Text) ? null : fields["rib"].Text.Trim();
                    // A comma is turned into a decimal point, so "1250,5" parses as 1250.5 and
                    // is sent as "1250.50", the form the members' salary is read in.
                    string salary = fields["monthlySalary"].Text.Trim().Replace(',', '.');
                    // On a parse failure, a new member's salary is left out of the body, while an
                    // existing member's salary is sent as null.
                    if (decimal.TryParse(salary, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal montant))
                        body["monthlySalary"] = MoneyText(montant);
                    else if (!create)
                        body["monthlySalary"] = null;
                }

                if (create)
                {
                    // A new member's id comes from the "item" wrapper of the create response; the
                    // saved member's profile then opens.
                    DayRow saved = new DayRow(await Write(HttpMethod.Post, "staff-members", body));
                    // Dirty is cleared before navigating away so the reload does not warn about
                    // unsaved changes.
                    Dirty = false;
                    await AfterMember(saved.Child("item").Id);
                    SetNotice(NativeLanguage.Text("Membre ajouté"));
                }
                else
                {
                    // Sends the loaded version for the server's version check; when version is
                    // missing or not an int, 1 is sent.
                    body["expectedVersion"] = member.Get("version") is int version ? version : 1;
                    // The update goes to the member's escaped path from MemberPath.
                    await Write(HttpMethod.Put, MemberPath(member), body);
                    Dirty = false;
                    await AfterMember(member.Id);
                    SetNotice(NativeLanguage.Text("Fiche mise à jour"));
                }
            }), true);
        }

        /// <summary>
        /// Formats a picked date as invariant year-month-day with zero-padded month and day,
        /// independent of the user's culture.
        /// </summary>
        private static string Iso(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private void Dialog(string title, string message, MessageBoxImage kind)
        {
            // Both title and message go through NativeLanguage.Text, and the box is owned by the
            // window hosting this page.
            MessageBox.Show(Window.GetWindow(this), NativeLanguage.Text(message), NativeLanguage.Text(title), MessageBoxButton.OK, kind);
        }

        // The module's page topbar title.
        private static string TitleText => NativeLanguage.Text("Gestion du personnel");

        /// <summary>
        /// Opens payroll directly for viewers with STAFF_PAYROLL_VIEW; during a load it only raises
        /// openPayroll so the load can open payroll when it ends.
        /// </summary>
        internal void ShowPayrollOnOpen()
        {
            if (!Can("STAFF_PAYROLL_VIEW")) return;
            // Defers instead of running now, so Payroll does not start while another operation
            // holds the page busy.
            if (Busy) { openPayroll = true; return; }
            Run(() => Payroll(null));
        }

        /// <summary>
        /// Clears the page state after the base stop so a later load rebuilds the photos, members,
        /// viewer, search text, role filter and invitation count.
        /// </summary>
        internal override void Stop()
        {
            base.Stop();
            openPayroll = false;
            photos.Clear();
            members.Clear();
            me = null;
            query = "";
            roleFilter = "";
            pendingInvitations = null;
        }

        internal override async System.Threading.Tasks.Task LoadPage()
        {
            // The viewer, the members and the pending invitations are read over ClinicApi, then
            // the directory opens, or payroll when it was asked for while loading.
            await TheShow();
        }

        // The whole staff table - kept in one place so status changes and edits refresh together.
        // Invitations live on their own route and count for the directory's badge

        internal static string First(params string[] names)
        {
            // Returns the first non-blank argument, or "" when all are blank; First("", " ", "x")
            // gives "x".
            return names.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
        }

        private static string Lookup(IEnumerable<KeyValuePair<string, string>> options, string key)
        {
            // Finds the option for the key and translates its label; when that comes back blank,
            // the raw key is shown instead.
            return First(NativeLanguage.Text(options.FirstOrDefault(o => o.Key == key).Value), key);
        }

        // Older role spellings map onto the keys used for filtering and editing.
        private static string RoleKey(DayRow m)
        {
            // After Clean, spaces and hyphens become underscores, so a role that reads
            // "dental-assistant" becomes "dental_assistant" and then maps to "assistant"; unlisted
            // keys pass through unchanged.
            string key = Clean(m.Text("role")).Replace(' ', '_').Replace('-', '_');
            switch (key)
            {
                case "dental_assistant":
                    return "assistant";
                case "dental_hygienist":
                    return "hygienist";
                case "practice_manager":
                    return "office_manager";
                case "laboratory_technician":
                    return "lab_technician";
            }
            return key;
        }

        private bool OwnerAccount
        {
            // True only when the viewer's roles value is an object array holding
            // ROLE_PRACTICE_OWNER; any other shape counts as no roles.
            get => (me.Get("roles") as object[] ?? System.Array.Empty<object>()).Contains("ROLE_PRACTICE_OWNER");
        }

        /// <summary>
        /// Matches the viewer by user id when the viewer's id is not blank, by the viewer's linked
        /// staff member id, or by a case-insensitive email match when the viewer has an email.
        /// </summary>
        private bool IsSelf(DayRow m) => me.Id != "" && me.Id == m.Text("userId")
            || m.Id == me.Text("staffMemberId")
            || (me.Text("email") is string own && own != "" && string.Equals(m.Text("email"), own, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A member counts as owner by role key, by access role, or by being the viewer's own row
        /// while the viewer holds the owner role.
        /// </summary>
        private bool IsOwner(DayRow m) => RoleKey(m) == "practice_owner" || m.Text("accessRole") == "practice_owner" || (OwnerAccount && IsSelf(m));

        // Neither oneself nor the practice owner can be deactivated from here.
        private bool CanChangeStatus(DayRow m) => Can("STAFF_MANAGE") && !IsSelf(m) && !IsOwner(m);

        // Filtering reads the same role key that rendering and editing do.
        private bool MatchesRole(DayRow m, string role) => role == ""
            || RoleKey(m) == role || (role == "practice_owner" && IsOwner(m));

        /// <summary>
        /// Owners show the first role's label, inactive members show no access, and others show
        /// their RBAC role name, then their access role label, then no access as the last fallback.
        /// </summary>
        private string AccessLabel(DayRow m) => IsOwner(m) ? NativeLanguage.Text(Roles[0].Value)
            : (m.Status == "inactive" ? NativeLanguage.Text("Aucun accès à l’application")
                : First(m.Text("rbacRoleName"), Lookup(Roles, m.Text("accessRole")), NativeLanguage.Text("Aucun accès à l’application")));

        /// <summary>
        /// The id is URL-escaped so any reserved characters stay inside one path segment.
        /// </summary>
        private static string MemberPath(DayRow m) => "staff-members/" + Uri.EscapeDataString(m.Id);

        // The teams directory with roles driving the filtering
        private void Directory()
        {
            // Assigned inside the heading callback; display writes its text, so that callback must
            // have run before display is first called.
            TextBlock visibleCount = null;
            Screen(TitleText, null, "Retour", heading =>
            {
                StackPanel titleLine = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 4, 0) };
                heading.Children.Add(titleLine);
                TextBlock title = Label(NativeLanguage.Text("Membres de l’équipe"), 14, true, true);
                title.VerticalAlignment = VerticalAlignment.Center; title.Margin = new Thickness(0);
                titleLine.Children.Add(title);
                visibleCount = Badge(titleLine, "", true);
                AutomationProperties.SetAutomationId(visibleCount, "TeamVisibleMembers");
            });
            if (Can("STAFF_MANAGE"))
            {
                // Editing with a null member opens the creation form.
                Button(Actions, NativeLanguage.Text("＋  Ajouter un membre"), () => Edit(null), true);
            }
            // With payroll rights the leave and payroll entries share a drop-down menu under one
            // button; with leave rights alone a plain leave button is shown.
            if (Can("STAFF_PAYROLL_VIEW"))
            {
                ContextMenu payroll = new ContextMenu();
                if (Can("STAFF_LEAVE_REVIEW")) Menu(payroll, NativeLanguage.Text("Congés de l’équipe"), () => Run(() => LeaveList(false)));
                Menu(payroll, NativeLanguage.Text("Fiches de paie"), () => Run(() => Payroll(null)));
                Menu(payroll, NativeLanguage.Text("Récapitulatif de la paie"), SalarySummary);
                // The button only opens the menu; the menu is anchored below this button.
                Button button = Button(Actions, Can("STAFF_LEAVE_REVIEW") ? NativeLanguage.Text("Congés et paie  ▾") : NativeLanguage.Text("Paie  ▾"), () => { payroll.IsOpen = true; }, false);
                payroll.PlacementTarget = button;
                payroll.Placement = PlacementMode.Bottom;
            }
            else if (Can("STAFF_LEAVE_REVIEW"))
            {
                Button(Actions, NativeLanguage.Text("Congés de l’équipe"), () => Run(() => LeaveList(false)), false);
            }

            // Role tiles sit above the directory card in their own responsive grid.
            WrapPanel roles = CardGrid(Body, "TeamRoles");
            roles.Margin = new Thickness(0, 0, 0, 8);
            // The member directory is one search card for the whole practice team.
            Panel directoryCard = Card(Body);
            StackPanel searchPanel = new StackPanel { Width = 260, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 4) };
            directoryCard.Children.Add(searchPanel);
            // Prefilled with the stored query, so the search survives rebuilding the directory
            // until Stop clears it.
            TextBox search = Input(searchPanel, NativeLanguage.Text("Rechercher un membre"), query, false);
            AutomationProperties.SetAutomationId(search, "TeamSearch");
            TextBlock empty = Label(NativeLanguage.Text("Aucun membre ne correspond à cette recherche."), 15, false, true);
            directoryCard.Children.Add(empty);
            WrapPanel grid = CardGrid(directoryCard, "TeamMembers");
            // Rebuilds the member grid from members, the role filter and the query, then updates
            // the empty message and the visible count.
            Action display = () =>
            {
                grid.Children.Clear();
                // Sorting by IsSelf descending puts the viewer's own card first; the other members
                // keep their list order.
                foreach (DayRow m in members.Where(m => MatchesRole(m, roleFilter)).OrderByDescending(IsSelf))
                {
                    // A member matches when the query appears in the name, email, phone, role
                    // label, status key or status label.
                    string[] fields = { m.Name, m.Text("email"), m.Text("phone"), Lookup(Roles, RoleKey(m)), m.Status, Lookup(Statuses, m.Status) };
                    if (fields.Any(v => Clean(v).Contains(Clean(query)))) grid.Children.Add(MemberCard(m));
                }
                // The empty message says the team is empty when there are no members at all, and
                // that nothing matches otherwise.
                empty.Text = members.Count == 0 ? NativeLanguage.Text("Aucun membre dans l’équipe.") : NativeLanguage.Text("Aucun membre ne correspond à cette recherche.");
                empty.Visibility = DashboardView.Show(grid.Children.Count == 0);
                // The header badge counts the cards actually shown after both filters.
                visibleCount.Text = grid.Children.Count.ToString();
            };

            // One tile per role plus a whole-team tile with an empty key; the counts use the role
            // filter only and are computed once, so searching does not change them.
            foreach (KeyValuePair<string, string> role in Roles.Concat(new[] { Pair("", "Toute l’équipe") }))
            {
                int count = members.Count(m => MatchesRole(m, role.Key));
                // IsChecked is set before the Checked handler is attached, so the initial
                // selection does not redraw; the final display call covers that.
                RadioButton tile = new RadioButton { Style = (Style)FindResource("TeamRoleTile"), GroupName = "StaffRole", IsChecked = roleFilter == role.Key, Content = TileContent(role.Key, NativeLanguage.Text(role.Value), count) };
                AutomationProperties.SetName(tile, NativeLanguage.Text(role.Value));
                AutomationProperties.SetHelpText(tile, count + " membre" + (count > 1 ? "s" : ""));
                // Picking a tile stores its key as the shared filter and redraws the grid.
                tile.Checked += (s, e) => { roleFilter = role.Key; display(); };
                roles.Children.Add(tile);
            }

            if (Can("STAFF_MANAGE"))
            {
                Button invitations = Button(roles, NativeLanguage.Text("Invitations d’équipe"), () => Run(Invitations), false);
                // A null invitation count is passed through and TileContent shows a dash for it.
                invitations.Content = TileContent("invite", NativeLanguage.Text("Invitations d’équipe"), pendingInvitations);
                invitations.MinHeight = 48; invitations.Margin = new Thickness(0, 0, 6, 6);
                invitations.Padding = new Thickness(8, 4, 8, 4);
                invitations.HorizontalAlignment = HorizontalAlignment.Stretch;
                invitations.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                AutomationProperties.SetName(invitations, NativeLanguage.Text("Invitations d’équipe"));
                AutomationProperties.SetHelpText(invitations, pendingInvitations == null ? NativeLanguage.Text("Nombre d’invitations indisponible") : pendingInvitations + " en attente");
            }

            // Each keystroke stores the search text in query and redraws.
            search.TextChanged += (sender, e) => { query = search.Text; display(); };
            display();
        }

        private static WrapPanel CardGrid(Panel parent, string id)
        {
            // Items start 200 wide and are resized to fill the panel once its real width is known.
            WrapPanel grid = new WrapPanel { ItemWidth = 200 };
            AutomationProperties.SetAutomationId(grid, id);
            grid.SizeChanged += (o, e) =>
            {
                double width = e.NewSize.Width;
                // Chooses 3 columns from 570 wide, 2 from 380, else 1; at 600 each item is
                // floor(600/3) = 200, at 400 it is 200, at 300 it is 300.
                if (e.WidthChanged && width > 0) grid.ItemWidth = Math.Floor(width / (width >= 570 ? 3 : width >= 380 ? 2 : 1));
            };
            parent.Children.Add(grid);
            return grid;
        }

        private FrameworkElement TileContent(string key, string title, int? count)
        {
            DockPanel content = new DockPanel();
            Border chip = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(7), Child = RoleIcon(key, 21), Margin = new Thickness(0, 0, 7, 0) };
            chip.SetResourceReference(Border.BackgroundProperty, "PatientAccentSurface");
            DockPanel.SetDock(chip, Dock.Left);
            content.Children.Add(chip);
            // A null count is shown as an em dash rather than a number.
            TextBlock number = Label(count?.ToString() ?? "—", 12, true);
            number.Margin = new Thickness(0); number.TextAlignment = TextAlignment.Center;
            Border countChip = new Border { MinWidth = 22, CornerRadius = new CornerRadius(11), Padding = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0), Child = number };
            countChip.SetResourceReference(Border.BackgroundProperty, "PatientSubtle");
            DockPanel.SetDock(countChip, Dock.Right);
            content.Children.Add(countChip);
            TextBlock roleName = Label(title, 13, true);
            roleName.VerticalAlignment = VerticalAlignment.Center; roleName.Margin = new Thickness(0);
            content.Children.Add(roleName);
            return content;
        }

        /// <summary>
        /// Adds a menu entry whose click runs the given action.
        /// </summary>
        private static void Menu(ContextMenu menu, string title, Action click)
        {
            MenuItem item = new MenuItem { Header = title };
            item.Click += (s, e) => click();
            menu.Items.Add(item);
        }

        /// <summary>
        /// Returns the inner text block so callers can change the badge text later, as Directory
        /// does for the visible count.
        /// </summary>
        private TextBlock Badge(Panel panel, string value, bool accent)
        {
            TextBlock label = Label(value, 12, true);
            label.Margin = new Thickness(0);
            label.SetResourceReference(TextBlock.ForegroundProperty, accent ? "PatientAccent" : "PatientMuted");
            Border badge = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(5, 1, 1, 2), Child = label, VerticalAlignment = VerticalAlignment.Center };
            badge.SetResourceReference(Border.BackgroundProperty, accent ? "PatientAccentSurface" : "PatientSubtle");
            panel.Children.Add(badge);
            return label;
        }

        // One card per member — its header opens the member's profile.
        private FrameworkElement MemberCard(DayRow m)
        {
            StackPanel content = new StackPanel();
            Border card = new Border { Style = (Style)FindResource("DashCard"), Padding = new Thickness(10), Margin = new Thickness(0, 0, 6, 6), Child = content };
            // Inactive members get the subtle background; every other status gets the team card
            // brush.
            if (m.Status == "inactive") card.SetResourceReference(Border.BackgroundProperty, "PatientSubtle");
            else card.SetResourceReference(Border.BackgroundProperty, "TeamCardBrush");
            // The viewer's own card is outlined with the accent brush.
            if (IsSelf(m)) card.SetResourceReference(Border.BorderBrushProperty, "PatientAccent");
            DockPanel header = new DockPanel();
            FrameworkElement avatar = Avatar(m, 40);
            DockPanel.SetDock(avatar, Dock.Left);
            header.Children.Add(avatar);
            TextBlock chevron = Label("›", 17, false, true);
            DockPanel.SetDock(chevron, Dock.Right);
            header.Children.Add(chevron);
            StackPanel identity = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            header.Children.Add(identity);
            identity.Children.Add(Label(First(m.Name, "Membre"), 14, true));
            identity.Children.Add(Label(Lookup(Roles, RoleKey(m)), 12, false, true));
            // The whole header is the clickable area; it runs Ensure for this member.
            Button open = Button(content, "", () => Run(() => Ensure(m)), false, true);
            open.Content = header;
            open.Padding = new Thickness(0); open.Margin = new Thickness(0);
            open.HorizontalAlignment = HorizontalAlignment.Stretch;
            open.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetName(open, "Ouvrir le dossier de " + m.Name);
            WrapPanel badges = new WrapPanel { Margin = new Thickness(-5, 3, 0, 3) };
            content.Children.Add(badges);
            if (IsSelf(m)) Badge(badges, NativeLanguage.Text("Vous"), true);
            // The access badge is accented for owners and for members with an access role;
            // otherwise it uses the muted style.
            Badge(badges, AccessLabel(m), IsOwner(m) || m.Text("accessRole") != "");
            // The status badge is shown only when a status is set, and is accented only for active
            // members.
            if (m.Status != "") Badge(badges, "●  " + Lookup(Statuses, m.Status), m.Status == "active");
            StackPanel contact = new StackPanel();
            // Email and phone lines are added in that order, skipping blanks; the divider below
            // appears only when at least one was added.
            foreach (string v in new[] { m.Text("email"), m.Text("phone") })
            {
                if (v == "") continue;
                TextBlock line = Label(v, 12, false, true);
                line.Margin = new Thickness(0, 1, 0, 1);
                contact.Children.Add(line);
            }
            if (contact.Children.Count > 0)
            {
                Border divider = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 3, 0, 0), Child = contact };
                divider.SetResourceReference(Border.BorderBrushProperty, "PatientBorder");
                content.Children.Add(divider);
            }
            // The status button appears only for viewers with STAFF_MANAGE and never on the
            // viewer's own card or an owner's card; its label follows the current status.
            if (CanChangeStatus(m))
            {
                Button status = Button(content, m.Status == "inactive" ? "Réactiver" : "Désactiver", () => ChangeStatus(m), false, true);
                status.MinHeight = 30;
                status.FontSize = 12;
                status.Margin = new Thickness(0, 2, 0, 0);
                status.Padding = new Thickness(6, 2, 6, 2);
                status.HorizontalAlignment = HorizontalAlignment.Right;
            }
            return card;
        }
    }
}
