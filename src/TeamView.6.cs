using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteRel.Native
{
    public sealed partial class TeamView : CabinetPage
    {
        public async Task TheShow()
        {
            Screen(TitleText, null, "Retour");
            Button(Actions, NativeLanguage.Text("Actualiser"), RefreshTeam);
            SetNotice(NativeLanguage.Text("Chargement de l’équipe…"));
            me = new DayRow(await Read("me"));
            await RefreshMembers();
            // Invitations are only read with staff-management rights; an InvalidOperationException
            // leaves them null instead of failing the whole screen.
            if (Can("STAFF_MANAGE"))
            {
                try { await ReadInvitations(); }
                catch (InvalidOperationException) { pendingInvitations = null; }
            }
            if (openPayroll) { openPayroll = false; await Payroll(); }
            else Directory();
        }

        public async Task RefreshMembers()
        {
            members = DayRow.List(await Read("staff-members"));
            // The owner may have no staff record yet, so a placeholder row with the id
            // "owner-account" is put first; Ensure turns it into a real record before the profile
            // opens.
            if (OwnerAccount && !members.Any(IsSelf))
            {
                // Splits on the first space only, so "Anne Marie Dupont" gives first name "Anne"
                // and last name "Marie Dupont" when the account has no separate name fields.
                string[] parts = me.Text("name").Split(
                        new[] { ' ' }, 2,
                        StringSplitOptions.RemoveEmptyEntries);
                members.Insert(0, new DayRow(new Dictionary<string, object>
                {
                    { "id", "owner-account" }, { "userId", me.Id },
                    { "role", "practice_owner" },
                    { "email", me.Text("email") },
                    { "firstName", First(me.Text("firstName"),
                        parts.FirstOrDefault(), Roles[0].Value) },
                    { "lastName", First(me.Text("lastName"),
                        parts.Skip(1).FirstOrDefault()) }
                }));
            }
        }

        private async Task Ensure(DayRow m)
        {
            // The placeholder owner row does not exist on the server; the ensure call creates or
            // returns the real record, and the list is reloaded so the row shown carries its
            // server id.
            if (m.Id == "owner-account")
            {
                var result = new DayRow(await Write(HttpMethod.Post,
                        "staff-members/me/ensure", new { }));
                await RefreshMembers();
                // First throws if the reloaded list lacks the returned id.
                m = members.First(row => row.Id == result.Id);
            }
            Profile(m);
        }

        private void Profile(DayRow member)
        {
            bool create = member == null;
            DayRow m = member ?? new DayRow(new Dictionary<string, object>());
            // Personal, bank and pay fields appear only when creating, for the owner account, for
            // one's own record, or with staff-management rights; otherwise those controls stay
            // null and are left out of the save.
            bool personal = create || OwnerAccount || m.Text("userId") == me.Id || Can("STAFF_MANAGE");
            Screen(create ? NativeLanguage.Text("Nouveau collaborateur") : Full(m),
                NativeLanguage.Text("Fiche personnelle, poste et accès"),
                create ? NativeLanguage.Text("Annuler") : NativeLanguage.Text("Retour à l’équipe"));
            Action back = () =>
            {
                if (create)
                {
                    Directory();
                    return;
                }
                Profile(member);
            };
            if (!create)
            {
                Button(Actions, NativeLanguage.Text("Actualiser"), () => Ensure(m));
                if (personal && !NativeSession.Manager)
                    Button(Actions, NativeLanguage.Text("Exporter mes données"), ExportMine);
            }

            Border card = Card();
            Panel.Children.Add(card);
            var root = new StackPanel();
            card.Child = root;
            Panel header = Field(root);
            // The avatar needs a saved member, so a new profile shows only the heading.
            if (!create) header.Children.Add(Avatar(m));
            header.Children.Add(Heading(create ? NativeLanguage.Text("Profil du collaborateur")
                    : Full(m)));

            var fields = new Dictionary<string, TextBox>();
            Action<Panel, string, string> add = (panel, key, title) =>
            {
                TextBox box = Input(Field(panel), title, m.Text(key), key == "notes");
                box.TextChanged += (sender, e) => Dirty = true;
                fields.Add(key, box);
            };
            Panel name = Field(root, create ? 12 : 0);
            add(name, "firstName", NativeLanguage.Text("Prénom"));
            add(name, "lastName", NativeLanguage.Text("Nom de famille"));
            Panel access = Field(root, 0);
            ComboBox role = Combo(access, NativeLanguage.Text("Rôle"),
                    Roles.Where(o => o.Key == RoleKey(m))
                        .Select(o => new ChoiceOption(o.Value, o.Key))
                        .ToArray(), 0);
            // A member cannot change their own role, even with management rights.
            role.IsEnabled = Can("STAFF_MANAGE") && (create || !m.Flag("self"));
            ComboBox status = Combo(access, NativeLanguage.Text("Statut"),
                    Statuses.Where(o => o.Key != "inactive" || create
                            || CanChangeStatus(m))
                        .Select(o => new ChoiceOption(o.Value, o.Key))
                        .ToArray(),
                    (!create && m.Text("status") == "inactive") ? 1 : 0);
            // Status is locked while the member has an active session.
            status.IsEnabled = Can("STAFF_MANAGE") && (create || m.Text("sessionStatus") != "active");
            StackPanel reasonPanel = Field(root, 0);
            reasonPanel.Visibility = Visibility.Collapsed;
            TextBox reason = Input(reasonPanel, NativeLanguage.Text("Motif de désactivation"),
                    m.Text("deactivationReason"));
            reason.TextChanged += (sender, e) => Dirty = true;
            Action syncReason = () => reasonPanel.Visibility =
                    DashboardView.Show(Choice(status) == "inactive");
            status.SelectionChanged += (sender, e) =>
            {
                Dirty = true;
                syncReason();
            };
            add(name, "position", NativeLanguage.Text("Poste"));

            DatePicker hire = null, dob = null;
            ComboBox gender = null;
            if (personal)
            {
                Panel employment = Field(root);
                hire = DatePicker(employment, create ? NativeLanguage.Text("Date d’embauche") : NativeLanguage.Text("Modifier la date d’embauche"),
                        m.Text("hireDate"));
                gender = Combo(employment, NativeLanguage.Text("Genre"),
                        Genders.Select(o => new ChoiceOption(o.Value, o.Key))
                            .ToArray(), 0);
                int index = Array.FindIndex(Genders, o => o.Key == m.Text("gender"));
                if (index >= 0) gender.SelectedIndex = index;

                Panel profile = Field(root);
                dob = DatePicker(profile, create ? NativeLanguage.Text("Date de naissance") : NativeLanguage.Text("Modifier la date de naissance"),
                        m.Text("dateOfBirth"));
                add(profile, "profession", NativeLanguage.Text("Profession"));
                add(profile, "email", NativeLanguage.Text("E-mail"));

                Panel contact = Field(root);
                add(contact, "phone", NativeLanguage.Text("Téléphone personnel"));
                add(contact, "emergencyContactName", NativeLanguage.Text("Contact d’urgence"));
                add(contact, "emergencyContactPhone", NativeLanguage.Text("N° contact urgence"));

                Panel address = Field(root);
                add(address, "address", NativeLanguage.Text("Adresse"));
                add(address, "country", NativeLanguage.Text("Pays"));

                Panel licensing = Field(root);
                add(licensing, "professionalLicenseNumber", NativeLanguage.Text("N° ordre professionnel"));
                add(licensing, "socialSecurityNumber", NativeLanguage.Text("N° sécurité sociale"));

                Panel banking = Field(root);
                add(banking, "bankName", NativeLanguage.Text("Banque"));
                add(banking, "rib", NativeLanguage.Text("RIB / IBAN"));
                add(banking, "bicSwift", NativeLanguage.Text("BIC / SWIFT"));
                add(banking, "businessPhone", NativeLanguage.Text("Téléphone professionnel"));

                Panel compensation = Field(root);
                add(compensation, "monthlySalary", NativeLanguage.Text("Salaire mensuel brut"));
                // Without payroll rights the salary box is shown read-only; its unchanged text
                // then matches the stored value and is not sent.
                if (!Can("PAYROLL_MANAGE"))
                {
                    fields["monthlySalary"].IsEnabled = false;
                    fields["monthlySalary"].ToolTip = NativeLanguage.Text("Les autorisations de paie sont requises");
                }
                Panel supplementary = Field(root);
                add(supplementary, "healthInsuranceNumber",
                        NativeLanguage.Text("N° assurance maladie"));
                add(supplementary, "mealTicketNumber", NativeLanguage.Text("N° ticket restaurant"));
                add(compensation, "notes", NativeLanguage.Text("Notes"));
            }

            if (!create)
            {
                Border accessCard = Card();
                var accessRoot = new StackPanel();
                accessCard.Child = accessRoot;
                Panel actionsPanel = Field(accessRoot, 48);
                actionsPanel.Children.Add(
                    Heading(NativeLanguage.Text("Accès et pièces du collaborateur")));
                if (m.Child("account").Flag("hasPin"))
                    Button(actionsPanel, NativeLanguage.Text("Remettre le PIN à zéro"), () => ResetCode("pin"));
                if (m.Child("account").Flag("hasTotp"))
                    Button(actionsPanel, NativeLanguage.Text("Remettre le TOTP à zéro"), () => ResetCode("totp"));
                if (m.Child("account").Text("email") == "")
                    Button(actionsPanel, NativeLanguage.Text("Définir un e-mail"), SetEmail);
                Button(actionsPanel, NativeLanguage.Text("CV / LM"), () => Contract(m));
                Action refresh = () => Photo(m, true);
                Button(actionsPanel, NativeLanguage.Text("Photo de profil"), refresh);
                Button(actionsPanel, NativeLanguage.Text("Supprimer la photo"), () =>
                {
                    Confirm(NativeLanguage.Text("Supprimer la photo de profil ?"), async () =>
                    {
                        await Api.DeleteAsync("api/" + MemberPath(m) + "/photo");
                        await Ensure(m);
                    });
                });
                root.Children.Add(accessCard);
            }

            Button(Actions, NativeLanguage.Text("Annuler"), () => Go(back));
            Button(Actions, create ? NativeLanguage.Text("Créer le collaborateur")
                : NativeLanguage.Text("Enregistrer le profil"),
                () => Run(async () =>
            {
                Require(fields["firstName"].Text.Trim() != ""
                        && fields["lastName"].Text.Trim() != "",
                    NativeLanguage.Text("Le prénom et le nom sont obligatoires."));
                // Birth date is only required when the personal section was built.
                Require(dob == null || dob.SelectedDate != null,
                    NativeLanguage.Text("Indiquez une date de naissance."));
                Require(!personal || ValidEmail(fields["email"].Text.Trim()),
                    NativeLanguage.Text("Vérifiez l’adresse e-mail."));
                var body = new Dictionary<string, object>();
                foreach (var f in fields)
                {
                    var value = f.Value.Text.Trim();
                    // On edit only changed fields are sent; on create empty fields go as null
                    // rather than empty strings.
                    if (create || value != m.Text(f.Key))
                        body[f.Key] = f.Key == "monthlySalary" && value != ""
                            ? Amount(value).ToString("0.00",
                                    CultureInfo.InvariantCulture)
                            : (create && value == "" ? null : value);
                }
                if (create) body["role"] = Choice(role);
                // Status is compared with m.Status while other fields use m.Text, so both must
                // read the same stored value for an unchanged status to be skipped.
                if (create || Choice(status) != m.Status)
                    body["status"] = Choice(status);
                // The reason is required and sent on every save of an inactive member, even when
                // the status itself did not change.
                if (Choice(status) == "inactive")
                {
                    Require(reason.Text.Trim() != "",
                        NativeLanguage.Text("Indiquez le motif de désactivation."));
                    body["deactivationReason"] = reason.Text.Trim();
                }
                if (personal)
                {
                    // A missing hire date is read as empty so clearing an already empty date is
                    // not seen as a change.
                    if (create || (Iso(hire) ?? "") != m.Text("hireDate")) body["hireDate"] = Iso(hire);
                    if (create || Iso(dob) != m.Text("dateOfBirth")) body["dateOfBirth"] = Iso(dob);
                    if (create || Choice(gender) != m.Text("gender")) body["gender"] = Choice(gender) == "" ? null : Choice(gender);
                }
                // With nothing changed the form is rebuilt from the same member, which also clears
                // the edited boxes, and no request is made.
                if (body.Count == 0) { Profile(m); return; }
                DayRow result = new DayRow(await Write(create ? HttpMethod.Post : HttpMethod.Put,
                        create ? "staff-members" : MemberPath(m), body));
                // A new member's id comes from the "item" wrapper of the create response; an
                // update reuses the existing id.
                await AfterMember(create ? result.Child("item").Id : m.Id);
            }));
        }

        // Profile photos are member API resources, so the directory fetches
        // them and renders the image directly in the avatar placeholder.
        private async void FillPhoto(Border avatar, DayRow m,
            CancellationToken token)
        {
            // The cache holds the task rather than the bitmap, so two avatars for the same member
            // share one request even while it is still in flight.
            if (!photos.TryGetValue(m.Id, out Task<BitmapSource> pending))
            {
                pending = FetchPhoto(m, token);
                photos.Add(m.Id, pending);
            }
            try
            {
                BitmapSource image = await pending;
                // The view may have been rebuilt while awaiting; writing into a stale avatar is
                // skipped.
                if (token.IsCancellationRequested) return;
                avatar.Child = null;
                avatar.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            }
            catch (Exception)
            {
                // A failed fetch is dropped from the cache so a later render tries again; on
                // cancellation the entry is kept, so the next view awaits that same task.
                if (!token.IsCancellationRequested) photos.Remove(m.Id);
            }
        }

        private async Task<BitmapSource> FetchPhoto(DayRow m,
            CancellationToken token)
        {
            byte[] bytes = await Api.ReadPhotoAsync(
                    "api/" + MemberPath(m) + "/photo", token);
            // CacheOption OnLoad decodes the whole stream during EndInit, so disposing the
            // MemoryStream when this block exits leaves the image intact; Freeze lets the bitmap
            // be used from the UI thread after the await.
            using (var stream = new System.IO.MemoryStream(bytes))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding at 160 pixels wide keeps the cached bitmap small; the height follows
                // the source aspect ratio.
                image.DecodePixelWidth = 160;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
