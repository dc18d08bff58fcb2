/*
 * Draws the settings screens of the workspace from data read over HTTP. Load sets the heading,
 * adds a refresh button and a loading notice, then switches on section.Page to the builder for
 * that page. Connections and Published are two such builders: each awaits Read, sets the screen
 * with a back action that runs Load, and adds cards of label and value facts. Connections calls
 * itself again after a Stripe verification, so the cards are read and drawn again.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace CyteRel.Native
{
    public sealed partial class SettingsView
    {
        /// <summary>
        /// Reads the "integrations" data, then adds one card per item under Body, headed by the
        /// item's name. Back runs Load and is labelled with the advanced settings module's title.
        /// </summary>
        private async Task Connections()
        {
            var data = new DayRow(await Read("integrations"));
            Screen(NativeLanguage.Text("Connexions aux services"), () => Run(Load), WebModule.Find(WorkspacePage.AdvancedSettings).Title);
            // Maps status codes to display labels. A code with no entry gives a default pair whose
            // Value is null, so the raw status is passed as the second candidate.
            var labels = new[] { Pair("not_configured", NativeLanguage.Text("Non configuré")), Pair("not_connected", NativeLanguage.Text("Non connecté")), Pair("unavailable", NativeLanguage.Text("Indisponible")), Pair("unverified", NativeLanguage.Text("À vérifier")), Pair("connected", NativeLanguage.Text("Connecté")), Pair("reconnect", NativeLanguage.Text("Reconnexion nécessaire")), Pair("restricted", NativeLanguage.Text("Accès restreint")) };
            foreach (var item in Rows(data, "items"))
            {
                var panel = Card(Body, item.Text("name"));
                Fact(panel, NativeLanguage.Text("Statut"), TeamView.First(new[] { labels.FirstOrDefault(p => p.Key == item.Status).Value, item.Status }));
                Fact(panel, NativeLanguage.Text("Compte"), item.Text("account"));
                Fact(panel, NativeLanguage.Text("Dernière vérification"), LocalDate(item.Text("checkedAt")));
                // Shown only for the "stripe" provider when the item's canVerify flag is set.
                // After the empty POST, Connections runs again to read and draw the updated
                // status.
                if (item.Text("provider") == "stripe" && Flag(item, "canVerify")) Button(panel, NativeLanguage.Text("Vérifier la connexion"), async () => { await Write(HttpMethod.Post, "integrations/stripe/verify", new { }); await Connections(); });
                // Needs both the item's "billing" action and the BILLING_MANAGE permission.
                if (item.Text("action") == "billing" && Can("BILLING_MANAGE")) Button(panel, NativeLanguage.Text("Coordonnées de facturation"), () => Visit(WorkspacePage.Billing));
            }
        }

        private async Task Published()
        {
            var data = new DayRow(await Read("websites/current"));
            var website = data.Child("website");
            // Back returns to the digital presence page, which offers this screen.
            Screen(NativeLanguage.Text("Site publié"), () => Run(Load), "Présence numérique");
            var panel = Card(Body, NativeLanguage.Text("Site du cabinet"));
            // A missing "website" child and an unset "published" flag both lead to the empty
            // message. Otherwise the card shows the site's name and slug.
            if (website == null || !Flag(website, "published")) panel.Children.Add(Label(NativeLanguage.Text("Aucun site publié."), 14, false));
            else { Fact(panel, NativeLanguage.Text("Site"), website.Text("name")); Fact(panel, NativeLanguage.Text("Identifiant public"), website.Text("slug")); }
        }

        /// <summary>Start and every reload after a save draw the section's page.</summary>
        internal override Task LoadPage() => Load();

        private async Task Load()
        {
            // Only MyProfile and Configuration get a titled screen with no back action. Every
            // other page starts from Heading(null), and its builder sets its own screen.
            if (section.Page == WorkspacePage.MyProfile) Screen(NativeLanguage.Text("Mon profil"), null, "Retour", null);
            else if (section.Page == WorkspacePage.Configuration) Screen(NativeLanguage.Text("Réglages"), null, "Retour", null);
            else Heading(null);
            Button(Actions, NativeLanguage.Text("Actualiser"), () => _ = Load());
            // Set before the awaited builder, so the notice shows while its reads are pending.
            SetNotice(NativeLanguage.Text("Chargement…"));
            switch (section.Page)
            {
                // Practice, Professional and Billing share one builder.
                case WorkspacePage.Practice:
                case WorkspacePage.Professional:
                case WorkspacePage.Billing:
                    await PracticeInformation();
                    break;
                case WorkspacePage.Satisfaction:
                    await Results(1, "", "responded", "", "");
                    break;
                case WorkspacePage.MedicalActs:
                    await Acts();
                    break;
                // AdvancedSettings and Digital share the General builder.
                case WorkspacePage.AdvancedSettings:
                case WorkspacePage.Digital:
                    await General();
                    break;
                case WorkspacePage.Sms:
                    await Sms("fr");
                    break;
                case WorkspacePage.Security:
                    await Keys();
                    break;
                case WorkspacePage.Messaging:
                    await Messaging();
                    break;
                case WorkspacePage.Voice:
                    await Voice();
                    break;
                // DocumentCenter and LocalNetwork are drawn without awaiting. A page with no case
                // here draws nothing after the loading notice.
                case WorkspacePage.DocumentCenter:
                    Documents();
                    break;
                case WorkspacePage.InvoiceTemplate:
                    // The invoice and quote templates share OpenDocumentModel and differ only in
                    // the kind string.
                    await OpenDocumentModel("invoice", null);
                    break;
                case WorkspacePage.QuoteTemplate:
                    await OpenDocumentModel("quote", null);
                    break;
                case WorkspacePage.DocumentLibrary:
                    await DocumentCatalogSettings();
                    break;
                case WorkspacePage.LocalNetwork:
                    ShowNetwork();
                    break;
                case WorkspacePage.MyProfile:
                    await MyProfile();
                    break;
                case WorkspacePage.Configuration:
                    await Home();
                    break;
            }
        }
    }
}
