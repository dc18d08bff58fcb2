/*
 * Shows the provider list, one provider's details, a create/edit form with archiving, and a stock
 * history chart. Clicking a list row opens the details, which also list active products whose
 * providerId matches the provider. Saving the form sends a POST for a new provider or a PUT for an
 * existing one, then shows details built from the server's reply. Archiving sends a DELETE and
 * returns to the list. StockHistory draws a step chart of one product's quantity from a
 * stock-levels report and reloads it whenever the product or period changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CyteRel.Native
{
    public sealed partial class StockNativeView : CabinetPage
    {
        /// <summary>Addresses, used to name providers on orders and to receive them.</summary>
        public async System.Threading.Tasks.Task Providers()
        {
            Home(NativeLanguage.Text("Fournisseurs"), Providers);
            if (Can("STOCK_MANAGE")) Button(Actions, NativeLanguage.Text("Ajouter un fournisseur"), delegate { ProviderForm(null); });
            List<DayRow> rows = await ReadList(ProviderPath); SetNotice("");
            StackPanel section = Card(Body, null);
            // The five headers line up with the five values built for each row, so a column added
            // to one must be added to the other.
            Table(section, rows,
                new[] { "Fournisseur", "Contact", "Téléphone", "E-mail", "Ville" },
                r => new object[]
                {
                    r.Text("name"), r.Text("contactName"), r.Text("phone"), r.Text("email"),
                    r.Text("city")
                },
                row => Run(() => ProviderDetails(row)), "Aucun fournisseur.", true);
        }

        /// <summary>One provider with its details and contact people.</summary>
        private async System.Threading.Tasks.Task ProviderDetails(DayRow provider)
        {
            // The back action runs Providers again, so the list is read afresh rather than reused.
            Screen(provider.Text("name"), delegate { Run(Providers); }, NativeLanguage.Text("Fournisseurs"));
            if (Can("STOCK_MANAGE")) Button(Actions, NativeLanguage.Text("Modifier"), delegate { ProviderForm(provider); });
            StackPanel section = Card(Body, NativeLanguage.Text("Coordonnées"));
            Fact(section, NativeLanguage.Text("Contact"), provider.Text("contactName"));
            Fact(section, NativeLanguage.Text("Téléphone"), provider.Text("phone"));
            Fact(section, NativeLanguage.Text("E-mail"), provider.Text("email"));
            // Blank parts are dropped before joining, so a city without an address shows just the
            // city, while both show as "city · address".
            Fact(section, NativeLanguage.Text("Ville et adresse"), string.Join(" · ", new[] { provider.Text("city"), provider.Text("address") }.Where(v => !string.IsNullOrWhiteSpace(v))));
            Fact(section, NativeLanguage.Text("Description"), provider.Text("description"));
            // Products are matched on the client by comparing providerId text with the provider's
            // Id, among active products only.
            List<DayRow> products = await ActiveProducts();
            Table(Card(Body, NativeLanguage.Text("Produits du fournisseur")), products.Where(p => p.Text("providerId") == provider.Id),
                new[] { "Produit", "Référence", "En stock" }, p => new object[] { p.Text("name"), p.Text("reference"), p.Number("currentQuantity") }, row => Product(row.Id), NativeLanguage.Text("Aucun produit associé."));
        }

        /// <summary>Create/edit form for a provider and its contacts.</summary>
        void ProviderForm(DayRow provider)
        {
            // keys and labels are parallel arrays. inputs is sized from keys but filled by looping
            // over labels, so both must keep the same length and order; indexes 0 (name) and 3
            // (email) are read below.
            string[] keys = { "name", "contactName", "phone", "email", "city", "address", "description" };
            string[] labels = { "Nom du fournisseur", "Contact", "Téléphone", "E-mail", "Ville", "Adresse", "Description" };
            StackPanel form = Form(provider == null ? NativeLanguage.Text("Nouveau fournisseur") : NativeLanguage.Text("Modifier le fournisseur"), delegate { Run(provider == null ? Providers : () => ProviderDetails(provider)); });
            TextBox[] inputs = new TextBox[keys.Length];
            // The final flag is true only for indexes 5 and 6, Adresse and Description. A new
            // provider starts with empty fields.
            for (int i = 0; i < labels.Length; i++) inputs[i] = Input(form, labels[i], provider == null ? "" : provider.Text(keys[i]), i >= 5);
            Button(form, provider == null ? "Créer le fournisseur" : "Enregistrer les modifications", delegate { Run(async delegate
            {
                Require(!string.IsNullOrWhiteSpace(inputs[0].Text), NativeLanguage.Text("Indiquez le nom du fournisseur."));
                string email = Optional(inputs[3].Text); bool emailOk = email == null; if (email != null) { try { var parsed = new System.Net.Mail.MailAddress(email); emailOk = parsed.Address == email; } catch (FormatException) { } } Require(emailOk, NativeLanguage.Text("Vérifiez l’adresse e-mail du fournisseur."));
                // Every key is sent, each with its Optional value, so a cleared field is sent
                // rather than left out.
                Dictionary<string, object> data = keys.Select((key, i) => new { Key = key, Value = Optional(inputs[i].Text) }).ToDictionary(v => v.Key, v => (object)v.Value);
                // New providers are posted to ProviderPath; edits are put to the provider's own
                // path.
                object saved = await Write(provider == null ? HttpMethod.Post : HttpMethod.Put, provider == null ? ProviderPath : "stock/providers/" + Segment(provider.Id), data);
                // Dirty is cleared before leaving the form. The details are then built from the
                // saved reply, not from the row the form was opened with.
                Dirty = false; Screen(NativeLanguage.Text("Fournisseur enregistré"), delegate { Run(Providers); }, NativeLanguage.Text("Fournisseurs")); await ProviderDetails(new DayRow(saved));
            }); }, true, true);
            // Collapsed when provider is null, so provider.Text here only runs for an existing
            // provider. Declining the confirmation sends no request.
            Button(form, NativeLanguage.Text("Archiver le fournisseur"), delegate { if (!Confirm(NativeLanguage.Text("Archiver le fournisseur"), NativeLanguage.Text("Archiver « ") + provider.Text("name") + " » ?")) return; Run(async delegate
            {
                // After the DELETE the list is rebuilt from a fresh read.
                await Write(HttpMethod.Delete, "stock/providers/" + Segment(provider.Id), null); Screen(NativeLanguage.Text("Fournisseur archivé"), delegate { Run(Providers); }, NativeLanguage.Text("Fournisseurs")); await Providers();
            }); }, false, false, provider != null);
        }

        /// <summary>A form screen: its fields go in the card returned.</summary>
        StackPanel Form(string title, Action back)
        {
            Screen(title, back, null);
            return Card(Body);
        }

        /// <summary>A button shown only when <paramref name="shown"/> is true.</summary>
        Button Button(Panel parent, string text, Action click, bool primary, bool compact, bool shown)
        {
            // Delegates to the five-argument overload. Collapsed, unlike Hidden, also frees the
            // button's layout space.
            var button = Button(parent, text, click, primary, compact);
            button.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            return button;
        }

        public async System.Threading.Tasks.Task StockHistory()
        {
            StackPanel section = Card(Body, NativeLanguage.Text("Évolution du stock"));
            List<DayRow> products = await ActiveProducts();
            // Without products it shows a hint and returns before any selector or load handler is
            // created.
            if (products.Count == 0) { section.Children.Add(Label(NativeLanguage.Text("Ajoutez un produit pour suivre ses quantités."), 13, false, true)); return; }
            ComboBox selected = Select(section, NativeLanguage.Text("Produit"), products.Select(row => Pair(row.Id, row.Text("name"))), "");
            ComboBox period = Select(section, NativeLanguage.Text("Période"), new[] { Pair("7", NativeLanguage.Text("7 jours")), Pair("30", NativeLanguage.Text("30 jours")), Pair("90", NativeLanguage.Text("90 jours")) }, "30");
            StackPanel details = new StackPanel(); section.Children.Add(details);
            Func<System.Threading.Tasks.Task> load = async delegate
            {
                // The query combines the selected product id with the period value, for example
                // "30" days by default.
                DayRow factual = await ReadRow("stock/reports/stock-levels?productId=" + Segment(Choice(selected)) + "&days=" + Choice(period));
                // Cleared only after the report arrives, so the previous chart stays visible while
                // loading.
                details.Children.Clear();
                List<DayRow> movements = Items(factual, "events"); var points = new List<Point>();
                // Span is in minutes with a floor of 1, so a report whose from equals its to
                // cannot divide by zero.
                DateTimeOffset left = factual.Instant("from"), right = factual.Instant("to"); double span = Math.Max((right - left).TotalMinutes, 1), level = (double)factual.Number("initialQuantity");
                points.Add(new Point(0, level));
                foreach (DayRow row in movements)
                {
                    // x is the event's fraction of the period, clamped to 0..1. Over 30 days
                    // (43,200 minutes), an event 10,800 minutes after from lands at 0.25.
                    double horizontal = Math.Max(0, Math.Min(1, (row.Instant("createdAt") - left).TotalMinutes / span));
                    // Each event adds two points at the same x, the old level then the new one,
                    // which draws a step. A level of 12 dropping to 8 at 0.25 gives (0.25, 12)
                    // then (0.25, 8).
                    points.Add(new Point(horizontal, level));
                    level = (double)row.Number("quantityAfter");
                    points.Add(new Point(horizontal, level));
                }
                // Carries the last level to the right edge, so a period with no events is a flat
                // line at initialQuantity.
                points.Add(new Point(1, level));
                StockTrend graph = new StockTrend(points) { Height = 155, Margin = new Thickness(0, 6, 0, 6) };
                AutomationProperties.SetName(graph, NativeLanguage.Text("Évolution du stock de ") + ChildText(factual, "product", "name"));
                details.Children.Add(graph);
                details.Children.Add(Label(LocalDate(factual.Text("from")) + " – " + LocalDate(factual.Text("to")) + NativeLanguage.Text("   ·   Quantité actuelle : ") + ChildText(factual, "product", "currentQuantity"), 13, false, true));
                // The table lists rows ordered by the raw createdAt text, descending.
                Table(details, movements.OrderByDescending(r => r.Text("createdAt")), new[] { "Date", "Type", "Quantité", "Stock après" }, r => new object[] { Timestamp(r.Text("createdAt")), MovementLabel(r.Text("type")), r.Number("quantity"), r.Number("quantityAfter") }, null, NativeLanguage.Text("Aucun mouvement sur cette période."));
            };
            // Either selector change starts a full reload through Run.
            selected.SelectionChanged += delegate { Run(load); };
            period.SelectionChanged += delegate { Run(load); };
            // The first load is awaited directly, so the method finishes only after the initial
            // chart is built.
            await load();
        }

    }
}
