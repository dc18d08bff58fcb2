/*
 * Builds the practice information page of the settings view and saves its fields.
 * PracticeInformation reads the settings once and, according to the user's permissions, assembles
 * identity, professional and billing field groups. It adds the logo picker to the identity group
 * and wires the Save action to SavePracticeInformation. Saving rereads the settings and posts only
 * the groups whose fields differ, one endpoint per group. The logo is saved on its own through
 * Logo, which compares the server value with savedLogo before replacing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static CyteRel.Native.CabinetPage;

namespace CyteRel.Native;

public sealed partial class SettingsView : CabinetPage
{
    async Task OpenBilling(string action, object request = null)
    {
        DayRow result = new(await Write(HttpMethod.Post, "billing/" + action, request));
        // The returned url is opened only if it parses as an absolute HTTPS link with no user info
        // and is not loopback; otherwise Require receives false with the unavailable-link message.
        Require(Uri.TryCreate(result.Text("url"), UriKind.Absolute, out Uri? link) && link.Scheme == Uri.UriSchemeHttps && link.UserInfo.Length == 0 && !link.IsLoopback, NativeLanguage.Text("Le lien de paiement est indisponible."));
        // UseShellExecute hands the URL to the system's default handler instead of starting it as
        // a program.
        Process.Start(new ProcessStartInfo(link!.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>The practice logo as this page last read or saved it; Logo checks it before replacing.</summary>
    string savedLogo;

    /// <summary>The row of colour fields that Row fills for the document studio.</summary>
    WrapPanel palette;

    async Task PracticeInformation()
    {
        DayRow settings = new(await Read("settings/get"));
        bool manage = Can("PRACTICE_MANAGE");
        bool billing = Can("BILLING_MANAGE");
        Action<Panel>? extra = null;
        // The team link beside the title appears only for users who can both manage the practice
        // and view staff.
        if (manage && Can("STAFF_VIEW")) extra = Staff;
        Heading(extra);
        DockPanel banner = (DockPanel)Actions.Parent;
        // The action bar docks below the title when the banner is under 720 pixels wide: at 600 it
        // goes to Bottom, at 800 to Right. The parent check ignores resizes once Actions sits in
        // another container.
        banner.SizeChanged += (sender, args) =>
        {
            if (Actions.Parent == banner) DockPanel.SetDock(Actions, args.NewSize.Width < 720 ? Dock.Bottom : Dock.Right);
        };
        List<PracticeFields> groups = [];
        PracticeFields? identity = null;
        TextBox? name = null;
        FrameworkElement? focus = null;
        if (manage)
        {
            DayRow me = new(await Read("me"));
            string[] roles = Strings(me.Get("roles"));
            // The payroll settings button is offered only when the roles from "me" include the
            // owner role.
            if (roles.Any(PayrollRole)) Button(Actions, NativeLanguage.Text("Paramètres de paie"), () => Run(LoadPayrollRules), false, false);
            identity = new(this, settings, "practice-details/save", "Coordonnées du cabinet", "M3,21 H21 M5,21 V5 L12,2 L19,5 V21 M9,21 V16 H15 V21 M12,6 V12 M9,9 H15");
            groups.Add(identity);
            name = identity.Line("name", "Nom du cabinet *", false, true);
            identity.Line("email", "E-mail *");
            identity.Line("phone", "Téléphone *");
            identity.Country();
            identity.Line("city", "Ville");
            identity.Line("address", "Adresse *", true);
            identity.Line("description", "Description", true);
            PracticeFields professional = new(this, settings, "professional-informations/save", "Informations professionnelles", "M4,7 H20 Q22,7 22,9 V19 Q22,21 20,21 H4 Q2,21 2,19 V9 Q2,7 4,7 Z M8,7 V5 Q8,3 10,3 H14 Q16,3 16,5 V7 M2,12 Q12,17 22,12 M10,13 V16 H14 V13");
            groups.Add(professional);
            // Each choice list starts with an empty value, so an unset type or specialty maps to
            // "".
            professional.Options("practiceType", "Type de cabinet *", new[] { Pair("", "Choisir") }.Concat(types));
            professional.Options("mainSpecialty", "Spécialité principale", new[] { Pair("", "Non renseignée") }.Concat(specialties));
            professional.Line("year", "Année de création *");
            if (section.Page == WorkspacePage.Professional) focus = professional.Title;
        }
        if (billing)
        {
            PracticeFields group = new(this, settings, "billing-details/save", "Coordonnées de facturation", "M5,2 L7,4 L9,2 L12,4 L15,2 L17,4 L19,2 V22 L16,20 L13,22 L10,20 L7,22 L5,20 Z M8,8 H16 M8,12 H16 M12,16 H16");
            groups.Add(group);
            group.Line("billingEmail", "E-mail de facturation *");
            group.Line("taxId", "Identifiant fiscal *");
            group.Line("paymentMethod", "Mode de paiement *");
            group.Options("invoiceLanguage", "Langue des factures", Languages);
            // The country field already sits in the identity group when that group exists, so
            // billing adds it only for users who cannot manage the practice.
            if (!manage) group.Country();
            group.Line("billingAddress", "Adresse de facturation *", true);
            if (section.Page == WorkspacePage.Billing) focus = group.Title;
        }
        // identity is non-null only when manage was true, and name was set alongside it.
        if (identity != null) await PracticeIdentity(identity, settings, name);
        if (groups.Count > 0) Save(Actions, () => SavePracticeInformation(groups));
        if (focus is not null)
        {
            // Runs at Loaded priority so layout is done. The scroll target is the card's offset
            // inside the viewer minus a 24 margin: a card 300 below the top with the view at 100
            // scrolls to 376.
            await focus.Dispatcher.InvokeAsync(() =>
            {
                if (!focus.IsLoaded) return;
                ScrollViewer scroll = (ScrollViewer)Content;
                scroll.UpdateLayout();
                double offset = focus.TranslatePoint(new(), scroll).Y;
                scroll.ScrollToVerticalOffset(scroll.VerticalOffset + offset - 24);
            }, DispatcherPriority.Loaded);
        }
    }

    async Task Logo(string data)
    {
        DayRow latest = new(await Read("practice-configurations/document-defaults"));
        string? now = latest.Child("value").Text("logoUrl");
        // Replacing is allowed only if the server logo still matches what this page last saw, or
        // already equals the new data.
        Require(now == savedLogo || now == data, "Le logo du cabinet a changé. Actualisez la page avant de le remplacer.");
        // No write is sent when the server already holds this logo; after a write, the echoed
        // value must match.
        if (now != data)
        {
            DayRow saved = new(await Write(HttpMethod.Put, "practice-configurations/document-defaults", new { value = new { logoUrl = data } }));
            Require(saved.Child("value").Text("logoUrl") == data, "Le logo n’a pas été enregistré. Réessayez.");
        }
        savedLogo = data;
        if (refreshRequested is not null) refreshRequested();
        SetNotice(data.Length == 0 ? "Logo retiré." : "Logo du cabinet enregistré.");
    }

    /// <summary>Beside the title: a link to the practice's team.</summary>
    void Staff(Panel beside)
    {
        Button(beside, NativeLanguage.Text("Équipe du cabinet"), () => Go(() => Visit(WorkspacePage.Team)), false, true).Margin = new(12, 0, 0, 0);
    }

    /// <summary>Payroll reminders are set by the practice owner.</summary>
    static bool PayrollRole(string role) => role == "ROLE_PRACTICE_OWNER";

    /// <summary>
    /// The practice logo, stored at once through Logo, which raises LogoSaved. The logo studio
    /// starts from the name typed in the practice card, else the stored one.
    /// </summary>
    async Task PracticeIdentity(PracticeFields identity, DayRow settings, TextBox name)
    {
        // savedLogo is loaded before the picker exists, so Logo's comparison starts from the
        // stored logo.
        savedLogo = await Api.GetLogoAsync(true, Token);
        // The picker's starting name comes from TeamView.First, given the trimmed typed name first
        // and the stored name second.
        PracticeLogoPicker logo = new(this, savedLogo, () => TeamView.First(name.Text.Trim(), settings.Text("name")), "cabinet", Logo);
        identity.Section.Cell(true).Children.Add(logo);
    }

    /// <summary>
    /// Appends a 164-wide cell to palette, which must already be assigned.
    /// </summary>
    StackPanel Row()
    {
        StackPanel cell = new() { Width = 164, Margin = new(0, 0, 8, 2) };
        palette.Children.Add(cell);
        return cell;
    }

    async Task SavePracticeInformation(List<PracticeFields> groups)
    {
        CancellationToken token = Token;
        // Changes are measured against freshly read settings, not the values loaded with the page.
        DayRow latest = new(await Read("settings/get"));
        var changes = groups.Select(group => new { Group = group, Edits = group.Changes(latest) }).Where(change => change.Edits.Count > 0)
            .Select(change => new { change.Group, change.Edits, Payload = change.Group.Payload(change.Edits, latest) }).ToList();
        // With nothing changed, the page is marked clean and nothing is posted.
        if (changes.Count == 0) { Dirty = false; SetNotice(NativeLanguage.Text("Aucune modification.")); return; }
        int saved = 0;
        foreach (var change in changes)
        {
            // A failure after at least one group was saved is wrapped with a partial-save message.
            // Failures on the first group or after cancellation propagate unchanged, and
            // UnauthorizedAccessException is always rethrown as is.
            try { await Write(HttpMethod.Post, change.Group.Endpoint, change.Payload); }
            catch (UnauthorizedAccessException) { throw; }
            catch (Exception error) when (saved > 0 && !token.IsCancellationRequested) { throw new InvalidOperationException(NativeLanguage.Text("Une partie des modifications a été enregistrée.") + " " + error.Message, error); }
            // A group accepts its edits only after its own write succeeds, so a failed group keeps
            // them pending.
            change.Group.Accept(change.Edits, change.Payload);
            saved++;
        }
        // Groups are checked again because fields may have been edited while the writes were
        // pending; in that case the page stays dirty instead of calling Saved.
        if (groups.Any(group => group.HasChanges)) { Dirty = true; SetNotice(NativeLanguage.Text("Les nouvelles modifications restent à enregistrer.")); }
        else await Saved();
    }
}
