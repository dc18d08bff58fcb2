/*
 * Builds the stock screens for lots with expiry dates and for guided physical inventories. The lot
 * list reads one page of lots, optionally filtered by product, and a reception form posts a new
 * lot and then reloads that list. Inventories follow a list, create and detail path: creating one
 * posts a name and opens its detail view. In that view, users with STOCK_MANAGE can count lines
 * and close the inventory while it is a draft. Screens are built with Home or Screen, and their
 * asynchronous actions go through Run. StockText trims timestamps to the part before "T".
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace CyteRel.Native {
    public sealed partial class StockNativeView : CabinetPage {
        async Task Lots(int page, string productId) {
            Home(Text("Lots et péremption"), () => Lots(page, productId));
            // The reception form opens with the current product filter preselected.
            if (Can("STOCK_MANAGE")) Button(Actions, Text("Réceptionner un lot"), () => Run(() => ReceiveLot(productId)), true);
            var paged = await ReadRow("stock/lot-page?page=" + page + "&limit=25&productId=" + Segment(productId));
            var rows = paged;
            // Any earlier notice is cleared here, so callers that want to show one must set it
            // after this method returns.
            SetNotice("");
            var products = await ActiveProducts();
            var card = Card(Body);
            var choice = Select(card, Text("Produit"), new[] { Pair("", "Tous les produits") }.Concat(products.Select(x => Pair(x.Text("id"), x.Text("name")))), productId);
            // Picking another product reloads the list from page 1, because the old page number
            // may not exist under the new filter.
            choice.SelectionChanged += (_, __) => Run(() => Lots(1, Choice(choice)));
            Table(card, Items(rows, "items"), new[] { "Produit", "Nº de lot", "Quantité", "Péremption", "Réception" }, r => new object[] {
                r.Text("itemName"), Missing(r, "lotNumber"), r.Text("quantity"), r.Text("expiryDate").Before("T"), r.Text("receptionDate").Before("T")
            }, OpenLot, "Aucun lot enregistré.", false);
            // The pager reads the selector again, so moving between pages keeps the chosen product
            // filter.
            Pager(card, rows, page, x => Run(() => Lots(x, Choice(choice))));
        }

        async Task ReceiveLot(string id) {
            // Going back always returns to the first page of the unfiltered lot list.
            Screen(Text("Réceptionner un lot"), () => Run(() => Lots(1, "")), Text("Lots et péremption"));
            var products = await ActiveProducts();
            var settings = await ReadRow("stock/settings");
            var card = Card(Body);
            var product = Select(card, Text("Produit"), new[] { Pair("", "Choisir un produit") }.Concat(products.Select(x => Pair(x.Text("id"), x.Text("name")))), id);
            var lot = Input(card, Text("Numéro de lot")); lot.MaxLength = 120;
            var quantity = Input(card, Text("Quantité"), "1");
            // The date stays enabled unless the setting is exactly false, so a missing setting
            // still allows an expiry date.
            var expiry = Date(card, Text("Péremption")); expiry.IsEnabled = !Equals(settings.Get("trackExpiryDates"), false);
            Track(product, lot, quantity, expiry);
            Button(Actions, Text("Enregistrer la réception"), () => Run(async () => {
                var productId = Choice(product);
                var number = lot.Text.Trim();
                Require(productId != "" && number != "", Text("Choisissez le produit et indiquez le numéro du lot."));
                var value = Count(quantity, Text("Indiquez une quantité positive."), 1);
                var ambiguous = false;
                try { await Write(HttpMethod.Post, "stock/lots", new { productId, lotNumber = number, quantity = value, expiryDate = Iso(expiry) }); }
                catch (InvalidOperationException error) { if (!ClinicApi.StockWriteNeedsVerification(error)) throw; ambiguous = true; }
                await Lots(1, productId);
                // The notice is set after Lots, because Lots clears the notice when it loads.
                SetNotice(ambiguous ? Text("Vérifiez la quantité en stock avant toute nouvelle réception.") : Text("Lot enregistré."));
            }), true);
        }

        /// <summary>List of physical counts.</summary>
        async Task Inventories() {
            Home(Text("Inventaire guidé"), Inventories);
            if (Can("STOCK_MANAGE")) Button(Actions, Text("Nouvel inventaire"), NewInventory, true);
            var rows = await ReadList(InventoryPath);
            SetNotice("");
            Table(Card(Body), rows, new[] { "Inventaire", "État", "Création", "Clôture" }, r => new object[] { r.Text("name"), Status(r), r.Text("openedAt").Before("T"), r.Text("finalizedAt").Before("T") }, OpenInventory, Text("Aucun inventaire."), true);
        }

        /// <summary>Opens a blank form to prepare a new inventory.</summary>
        void NewInventory() {
            Screen(Text("Nouvel inventaire"), () => Run(Inventories), Text("Inventaires"));
            var card = Card(Body);
            var name = Input(card, Text("Nom"));
            Track(name);
            Button(Actions, Text("Ouvrir l’inventaire"), () => Run(async () => {
                var opened = new DayRow(await Write(HttpMethod.Post, InventoryPath, new { name = Optional(name.Text) }));
                // The screen is replaced before the details load, so back navigation leads to the
                // inventory list rather than the creation form.
                Screen(Text("Inventaire créé"), () => Run(Inventories), Text("Inventaires"));
                await InventoryDetails(opened.Id);
            }), true);
        }

        /// <summary>
        /// Count lines of one inventory; lines can be counted while it is a draft.
        /// </summary>
        async Task InventoryDetails(string id) {
            Screen(Text("Inventaire"), () => Run(Inventories), Text("Inventaires"));
            var path = "stock/inventories/" + Segment(id);
            var inventory = await ReadRow(path);
            Screen(inventory.Text("name"), () => Run(Inventories), Text("Inventaires"));
            // This is true only for STOCK_MANAGE users while the status is "draft". It enables
            // counting by row click and shows the close button.
            var finalized = Can("STOCK_MANAGE") && inventory.Text("status") == "draft";
            var rows = Items(inventory, "lines");
            var count = Card(Body, Text("Comptage"));
            // A line counts as counted when countedQuantity is present, for example "3 / 5
            // articles comptés" when two of five lines have no count.
            count.Children.Add(Label(rows.Count(r => r.Get("countedQuantity") != null) + " / " + rows.Count + Text(" articles comptés"), 13, false, true));
            Table(count, rows, new[] { "Produit", "Référence", "Quantité théorique", "Comptée", "Écart" }, r => new object[] { r.Text("itemName"), Missing(r, "itemSku"), r.Text("expectedQuantity"), r.Text("countedQuantity"), r.Get("variance") ?? "—" }, finalized ? (r => CountInventory(inventory, r)) : null, "Aucun article.", true);
            if (!finalized) return;
            Button(Actions, Text("Clôturer l’inventaire"), () => Run(async () => {
                // An inventory with no lines can't be closed, and neither can one with any
                // uncounted line.
                Require(rows.Count > 0 && rows.All(r => r.Get("countedQuantity") != null), Text("Comptez tous les articles avant de clôturer l’inventaire."));
                // After completion the view reloads, and because the status is then no longer
                // "draft", counting and closing are gone.
                if (Confirm(Text("Clôturer l’inventaire"), Text("Appliquer les quantités comptées au stock ?"))) { await Write(HttpMethod.Post, path + "/complete", new { }); await InventoryDetails(id); }
            }), true);
        }

        /// <summary>An empty value reads as not filled in.</summary>
        static string Missing(DayRow row, string key) => row.Text(key) == "" ? NativeLanguage.Text("Non renseigné") : row.Text(key);

        /// <summary>A lot opens the card of its product.</summary>
        void OpenLot(DayRow lot) => Product(lot.Text("productId"));

        void OpenInventory(DayRow inventory) => Run(() => InventoryDetails(inventory.Id));

        /// <summary>A draft inventory is still being counted; unknown states are shown as received.</summary>
        static string Status(DayRow inventory) => inventory.Text("status") switch
        {
            "draft" => NativeLanguage.Text("En cours"),
            "completed" => NativeLanguage.Text("Clôturé"),
            var status => status,
        };
    }

    internal static class StockText
    {
        /// <summary>
        /// The text before the first <paramref name="mark"/>, for example the day of
        /// "2024-05-02T10:00:00Z"; the whole text when the mark is absent.
        /// </summary>
        internal static string Before(this string value, string mark)
        {
            // Ordinal comparison matches the mark character by character, with no culture rules.
            int at = value.IndexOf(mark, StringComparison.Ordinal);
            return at < 0 ? value : value.Substring(0, at);
        }
    }
}
