/*
 * Builds the team screens for staff invitations and for one member's leave history, along with the
 * role icons and round avatars used on member cards. Static key-to-label tables turn server codes
 * into French labels for display and for the role picker. Invitations reads the list, stores the
 * pending count in a shared field, and draws one card per invitation; resending and sending a new
 * invitation both finish by re-rendering that list. MemberLeave loads one member's employment
 * records and draws a card per leave request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using static CyteRel.Native.NativeLanguage;

namespace CyteRel.Native;

public sealed partial class TeamView : CabinetPage
{
    /// <summary>
    /// The owner must stay first: RoleIcon skips exactly one entry, so reordering this table
    /// changes which role gets a drawn outline instead of an image asset.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] Roles = new[]
    {
        Pair("practice_owner", "Propriétaire du cabinet"), Pair("dentist", "Dentiste"),
        Pair("assistant", "Assistant dentaire"), Pair("hygienist", "Hygiéniste dentaire"),
        Pair("receptionist", "Réceptionniste"), Pair("office_manager", "Responsable du cabinet"),
        Pair("billing_specialist", "Spécialiste de la facturation"), Pair("insurance_coordinator", "Coordinateur des assurances"),
        Pair("treatment_coordinator", "Coordinateur de traitement"), Pair("lab_technician", "Technicien de laboratoire")
    };
    private static readonly KeyValuePair<string, string>[] Statuses = new[] { Pair("active", "Actif"), Pair("on_leave", "En congé"), Pair("inactive", "Inactif") };
    /// <summary>
    /// The empty key comes first so that a blank value shows as not filled in.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] Genders = new[] { Pair("", "Non renseigné"), Pair("female", "Femme"), Pair("male", "Homme"), Pair("other", "Autre") };
    private static readonly KeyValuePair<string, string>[] LeaveTypes = new[] { Pair("annual", "Congé annuel"), Pair("sick", "Maladie"), Pair("unpaid", "Congé sans solde"), Pair("other", "Autre") };
    /// <summary>
    /// Both spellings of the cancelled code map to the same label, so either one from the server
    /// shows as cancelled.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] Decisions = new[] { Pair("pending", "En attente"), Pair("approved", "Approuvé"), Pair("rejected", "Refusé"), Pair("cancelled", "Annulé"), Pair("canceled", "Annulé"), Pair("accepted", "Acceptée"), Pair("expired", "Expirée") };
    private static readonly KeyValuePair<string, string>[] PayStates = new[] { Pair("draft", "Brouillon"), Pair("validated", "Validée"), Pair("paid", "Payée") };
    private readonly Dictionary<string, Task<BitmapSource>> photos = new();
    private List<DayRow> members = new();
    private string query = "", roleFilter = "";

    private sealed class StaffSlip
    {
        internal DayRow Staff;
        internal DayRow Row;
    }

    /// <summary>
    /// Returns a square of the given size, built from a PNG asset for the listed non-owner roles
    /// and from vector path data for everything else.
    /// </summary>
    private FrameworkElement RoleIcon(string role, double size)
    {
        var border = new Border { Width = size, Height = size };
        // The PNG is used as an opacity mask, so the asset gives only the shape and the colour
        // comes from the PatientAccent resource, looked up as a resource reference rather than
        // copied once.
        if (Roles.Skip(1).Any(pair => pair.Key == role))
        {
            var uri = new Uri("pack://application:,,,/CyteRel.Native;component/Assets/Team/" + role + ".png");
            border.OpacityMask = new ImageBrush(new BitmapImage(uri)) { Stretch = Stretch.Uniform };
            border.SetResourceReference(Border.BackgroundProperty, "PatientAccent");
        }
        else
        {
            // The owner key and the "invite" key each get their own outline. Any other key that is
            // not in the table, including an empty one, uses the third geometry.
            var data = role == "practice_owner" ? "M2,6 L7,11 L12,3 L17,11 L22,6 L19,18 H5 Z M5,21 H19" :
                role == "invite" ? "M16,21 V19 A4,4 0 0 0 12,15 H8 A4,4 0 0 0 4,19 V21 M14,7 A4,4 0 1 1 6,7 A4,4 0 1 1 14,7 M20,8 V14 M17,11 H23" :
                "M2,21 V19 A5,5 0 0 1 7,14 H11 A5,5 0 0 1 16,19 V21 M13,6 A4,4 0 1 1 5,6 A4,4 0 1 1 13,6 M16,3 A4,4 0 0 1 16,11 M18,15 Q22,16 22,21";
            border.Child = new Path { Data = Geometry.Parse(data), Style = (Style)FindResource("DashIcon"), Width = size, Height = size };
        }
        return border;
    }

    /// <summary>
    /// CornerRadius is half the size, which makes the border a circle. The default size 64 gets a
    /// right margin of 12, and any other size gets 7. The icon is 55% of the size, so 64 gives
    /// 35.2. Owners always get the owner icon, whatever their role key.
    /// </summary>
    private FrameworkElement Avatar(DayRow m, double size = 64)
    {
        var border = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            Margin = new Thickness(0, 0, size == 64 ? 12 : 7, 0),
            Child = RoleIcon(IsOwner(m) ? "practice_owner" : RoleKey(m), size * 0.55)
        };
        border.SetResourceReference(Border.BackgroundProperty, "PatientAccentSurface");
        // The role icon stays as a placeholder when there is no photo, and FillPhoto is called only
        // when a photo value exists.
        if (m.Text("photo") != "") FillPhoto(border, m, Token);
        return border;
    }

    private async Task<List<DayRow>> ReadInvitations()
    {
        var invitations = DayRow.List(await Read("staff-invitations"));
        // Only the exact status "pending" is counted, and the result is stored in the shared
        // pendingInvitations field as a side effect of every read.
        pendingInvitations = invitations.Count(item => item.Status == "pending");
        return invitations;
    }

    private async Task Invitations()
    {
        Screen(Text("Invitations"), Directory, TitleText, null);
        // The refresh button is added before the read, and the invite button only after the read
        // returns.
        Button(Actions, Text("Actualiser"), () => Run(Invitations));
        var invitations = await ReadInvitations();
        Button(Actions, Text("Inviter un membre"), InviteForm, true);
        foreach (var m in invitations)
        {
            var panel = Card(Body, m.Name);
            Fact(panel, Text("E-mail"), m.Text("email"));
            Fact(panel, Text("Rôle"), Lookup(Roles, RoleKey(m)));
            Fact(panel, Text("Statut"), Lookup(Decisions, m.Status));
            Fact(panel, Text("Expire le"), LocalDate(m.Text("expiresAt")));
            // Accepted invitations get no resend button. Every other status, expired and cancelled
            // included, can be resent after a confirmation prompt.
            if (m.Status != "accepted") Button(panel, Text("Renvoyer l’invitation"), () => Run(async () =>
            {
                if (!Confirm(Text("Renvoyer l’invitation à ") + m.Text("email") + " ?")) return;
                await Write(HttpMethod.Post, "staff-invitations/" + m.Id + "/resend", new { });
                // The list is re-rendered first, and the notice is set afterwards.
                await Invitations();
                SetNotice(Text("Invitation renvoyée."));
            }));
        }
        if (invitations.Count == 0) Card(Body, null).Children.Add(Label(Text("Aucune invitation pour le moment."), 14, false, false));
    }

    private void InviteForm()
    {
        Screen(Text("Nouvelle invitation"), () => Run(Invitations), TitleText, null);
        var first = Input(Body, Text("Prénom"), "");
        var last = Input(Body, Text("Nom"), "");
        var email = Input(Body, Text("E-mail"), "");
        var role = Select(Body, Text("Rôle"), Roles, "dentist");
        Button(Actions, Text("Envoyer"), () => Run(async () =>
        {
            // Each field is checked after trimming, and the same trimmed values are what gets
            // posted.
            Require(first.Text.Trim() != "" && last.Text.Trim() != "" && email.Text.Trim() != "" && ValidEmail(email.Text.Trim()),
                Text("Indiquez le prénom, le nom et une adresse e-mail valide."));
            // The invitation locale is always sent as "fr".
            await Write(HttpMethod.Post, "staff-invitations", new { firstName = first.Text.Trim(), lastName = last.Text.Trim(), email = email.Text.Trim(), role = Choice(role), locale = "fr" });
            // A confirmation screen is shown while the members are refreshed, and then Invitations
            // replaces it with the updated list.
            Screen(Text("Invitation envoyée"), Directory, TitleText, null);
            await RefreshMembers();
            await Invitations();
            SetNotice(Text("Invitation envoyée."));
        }), true);
    }

    private async Task MemberLeave(DayRow m)
    {
        // Going back returns to this member's profile rather than to the directory.
        Screen(Text("Congés de ") + m.Name, () => Profile(m), m.Name, null);
        Button(Actions, Text("Actualiser"), () => Run(() => MemberLeave(m)));
        var employment = new DayRow(await Read(MemberPath(m) + "/employment-records"));
        // Leave requests are read from the "leaveRequests" rows inside the member's employment
        // record, and when there are none an empty-state card is shown.
        var rows = Rows(employment, "leaveRequests");
        foreach (var item in rows)
            LeaveCard(item);
        if (rows.Count == 0) Card(Body, null).Children.Add(Label(Text("Aucun congé enregistré."), 14, false, false));
    }
}
