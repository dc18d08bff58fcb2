/*
 * Builds the stock usage screens of a cabinet page: a paged list of stock movements filtered by
 * type and product, detail views for one movement and one restock request, an editor that records
 * a stock exit or a restock request, and the supplier order list. Each screen method starts with
 * Home or Screen, adds buttons to Actions, reads rows with ReadRow from relative paths, and fills
 * Body with cards and tables. Moving between screens goes through Run with a delegate that calls
 * the next method, so the page number and filters travel as arguments. UsageEditor keeps its
 * search results, selection and single StockOperation in closures for the life of that screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace CyteRel.Native {
    public sealed partial class StockNativeView : CabinetPage {
        /// <summary>
        /// The type value "out" lists only exits and an empty string lists every movement; an empty
        /// productId means all products.
        /// </summary>
        private async Task Usage(int page, string type, string productId) {
            // The reload delegate repeats the same page, type and product, so a refresh keeps the
            // current view.
            Home(type == "out" ? NativeLanguage.Text("Utilisation du stock") : "Historique des mouvements",
                async delegate { await Usage(page, type, productId); });
            if (Can("STOCK_USE")) Button(Actions, NativeLanguage.Text("Enregistrer une utilisation"), delegate { Run(UsageEditor); }, true, false);
            // The toggle flips type between "out" and "" and goes back to page 1, since the other
            // list can have fewer pages.
            Button(Actions, type == "out" ? NativeLanguage.Text("Tous les mouvements") : "Sorties",
                delegate { Run(delegate { return Usage(1, type == "out" ? "" : "out", productId); }); }, false, false);
            // Both filters go through Segment before entering the query string, and the page size
            // of 25 is fixed here, so Pager works from whatever paging data rows returns.
            DayRow rows = await ReadRow("stock/movements?page=" + page + "&limit=25&type=" + Segment(type)
                + "&productId=" + Segment(productId));
            SetNotice("");
            StackPanel card = Card(Body, NativeLanguage.Text("Mouvements"));
            Table(card, Items(rows, "items"), new[] { "Produit", "Type", "Quantité", "Date", "Collaborateur", "Motif" },
                r => new object[] { r.Text("productName"), MovementLabel(r.Text("movementType")), r.Number("quantity"),
                    r.Text("recordedAt"), r.Text("recordedBy"), r.Text("reason") },
                delegate(DayRow row) { MovementDetails(row.Id); }, NativeLanguage.Text("Aucun mouvement."), false);
            // Paging keeps type and productId and changes only the page number.
            Pager(card, rows, page, delegate(int next) { Run(delegate { return Usage(next, type, productId); }); });
            List<DayRow> products = await ActiveProducts();
            // An entry with an empty id comes first so that choosing it clears the product filter;
            // the current productId is preselected.
            var scope = Select(card, NativeLanguage.Text("Filtrer par produit"),
                new[] { Pair("", "Tous les produits") }.Concat(products.Select(r => Pair(r.Id, r.Text("name")))),
                productId);
            // A new product choice reloads from page 1 with the same type; the null check skips
            // changes that leave nothing selected.
            scope.SelectionChanged += delegate {
                if (scope.SelectedItem != null)
                    Run(delegate { return Usage(1, type, Choice(scope)); });
            };
            // The restock request card needs the same STOCK_USE right as the record button above.
            if (Can("STOCK_USE")) {
                DayRow requests = await ReadRow("stock/usage/requests");
                List<DayRow> list = Items(requests, "items");
                Table(Card(Body, NativeLanguage.Text("Demandes de réapprovisionnement")), list,
                    new[] { "Produit", "Quantité", "État", "Date" }, r => new object[] {
                        r.Text("productName"), r.Number("quantity"), SupplyState(r.Text("status")), r.Text("requestedAt") },
                    r => Run(delegate { return SupplyDetails(r); }), NativeLanguage.Text("Aucune demande."), false);
            }
        }

        /// <summary>One movement of the list, read again by its id.</summary>
        private void MovementDetails(string id) {
            // Only the id of the clicked row is used; the movement is read again from the server
            // before display.
            Run(async delegate {
                DayRow movement = await ReadRow("stock/movements/" + Segment(id));
                // The back action calls Usage through Run without the page, type or product of the
                // list it came from.
                Screen(movement.Text("productName"), delegate { Run(Usage); }, NativeLanguage.Text("Utilisation"), null);
                Fact(Body, NativeLanguage.Text("Type"), MovementLabel(movement.Text("movementType")));
                Fact(Body, NativeLanguage.Text("Quantité"), movement.Text("quantity"));
                Fact(Body, NativeLanguage.Text("Date"), Timestamp(movement.Text("recordedAt")));
                Fact(Body, NativeLanguage.Text("Collaborateur"), movement.Text("recordedBy"));
                Fact(Body, NativeLanguage.Text("Motif"), movement.Text("reason"));
            });
        }

        private async Task SupplyDetails(DayRow row) {
            DayRow request = await ReadRow("stock/usage/requests/" + Segment(row.Id));
            Screen(request.Text("productName"), delegate { Run(Usage); }, NativeLanguage.Text("Utilisation"), null);
            Fact(Body, NativeLanguage.Text("Quantité demandée"), request.Text("quantity"));
            Fact(Body, NativeLanguage.Text("État"), SupplyState(request.Text("status")));
            // If the request already has an orderId it links to that order; otherwise an order can
            // be prepared only for status "requested" with both manage and view rights, prefilled
            // with the product, request id and requested quantity.
            if (Can("PURCHASE_ORDER_VIEW")) {
                string order = request.Text("orderId");
                if (order != "") Button(Actions, NativeLanguage.Text("Ouvrir la commande"),
                    delegate { Run(delegate { return OrderDetails(order); }); }, false, false);
                else if (Can("PURCHASE_ORDER_MANAGE") && Can("STOCK_VIEW") && request.Text("status") == "requested")
                    Button(Actions, NativeLanguage.Text("Préparer la commande"),
                        delegate { Run(delegate { return OrderEditor(null, request.Text("productId"), request.Id,
                            request.Number("quantity"), false); }); }, true, false);
            }
        }

        private async Task UsageEditor() {
            Screen(NativeLanguage.Text("Utiliser un produit"), delegate { Run(Usage); }, NativeLanguage.Text("Utilisation"), null);
            StackPanel card = Card(Body, null); TextBox query = Input(card, NativeLanguage.Text("Rechercher un produit"), "", false);
            WrapPanel actions = new WrapPanel(); card.Children.Add(actions);
            var choices = Select(card, NativeLanguage.Text("Produit"), Enumerable.Empty<KeyValuePair<string, string>>(), "");
            TextBlock availability = Label("", 13, false, true); card.Children.Add(availability);
            List<DayRow> rows = new List<DayRow>();
            // The lookup searches the latest rows, so after a new search a product missing from
            // the results resolves to null.
            Func<DayRow> selected = delegate { return rows.FirstOrDefault(r => r.Id == Choice(choices)); };
            choices.SelectionChanged += delegate {
                DayRow row = selected();
                // For example, availableQuantity 12 with unit "boîtes" reads "12 boîtes
                // disponibles"; a blocked product replaces this with a warning.
                availability.Text = row == null ? "" : row.Text("availableQuantity") + " " + row.Text("unit") + " disponibles";
                if (row != null && Equals(row.Get("blocked"), true))
                    availability.Text = NativeLanguage.Text("Consultez le stock avant d’enregistrer un mouvement.");
            };
            Func<Task> search = async delegate {
                // The current choice is saved before ItemsSource is replaced, then restored if
                // still present; otherwise the first result is selected.
                string scope = Choice(choices);
                DayRow found = await ReadRow("stock/usage/products?q=" + Segment(query.Text.Trim()));
                rows = Items(found, "items");
                choices.ItemsSource = rows.Select(r => Pair(r.Id, r.Text("name"))).ToList();
                choices.SelectedValue = scope;
                if (choices.SelectedIndex < 0 && rows.Count > 0) choices.SelectedIndex = 0;
                // With no results, the availability label shows the message in place of a stock
                // figure.
                if (rows.Count == 0) availability.Text = "Aucun produit trouvé.";
            };
            Button(actions, NativeLanguage.Text("Rechercher"), delegate { Run(search); }, false, false);
            TextBox quantity = Input(card, NativeLanguage.Text("Quantité"), "1", false);
            Track(quantity);
            StockOperation operation = new StockOperation();
            // The argument chooses between recording an exit (false) and a restock request (true).
            Action<bool> save = delegate(bool request) {
                Run(async delegate {
                    DayRow row = selected();
                    // Checks run in order: a product is chosen, the quantity is a whole number of
                    // at least 1, the product is not blocked, and for exits only, the quantity is
                    // at most availableQuantity.
                    Require(row != null, NativeLanguage.Text("Choisissez un produit."));
                    int units = Count(quantity, NativeLanguage.Text("Indiquez une quantité entière positive."), 1);
                    Require(!Equals(row.Get("blocked"), true), NativeLanguage.Text("Vérifiez la cohérence du stock."));
                    // With 5 available, 8 units fails for an exit but passes as a request, since a
                    // request may exceed stock.
                    if (!request) Require(units <= row.Number("availableQuantity"), NativeLanguage.Text("La quantité dépasse le stock disponible."));
                    // The same StockOperation is passed on every click, so repeated presses of
                    // either save button go through WriteStockOperation as one operation.
                    await WriteStockOperation(request ? "stock/usage/requests" : "stock/usage",
                        new { productId = row.Id, quantity = units }, operation);
                    // Dirty is cleared only after the write has returned and before the screen
                    // changes.
                    Dirty = false;
                    Screen(request ? "Demande enregistrée" : NativeLanguage.Text("Sortie enregistrée"),
                        delegate { Run(Usage); }, NativeLanguage.Text("Utilisation"), null);
                    await Usage();
                });
            };
            Button(Actions, NativeLanguage.Text("Enregistrer la sortie"), delegate { save.Invoke(false); }, true, false);
            Button(Actions, NativeLanguage.Text("Demander du stock"), delegate { save.Invoke(true); }, false, false);
            // The first search uses the empty query text; choices is passed to Track only after
            // this first filling.
            await search.Invoke();
            Track(choices);
        }

        /// <summary>Purchase orders, most advanced first.</summary>
        private async Task Orders() {
            Home(NativeLanguage.Text("Commandes fournisseurs"), async delegate { await Orders(); });

            // A new order starts with no order, product or request and a quantity of 1.
            if (CanOrder) Button(Actions, NativeLanguage.Text("Nouvelle commande"), delegate { Run(() => OrderEditor(null, "", "", 1, false)); }, true, false);
            DayRow rows = await ReadRow(OrderPath);
            List<DayRow> list = Items(rows, "items");
            // Clicking a row opens that order by its id.
            SetNotice(""); Table(Card(Body, null), list,
                new[] { "Référence", "Fournisseur", "État", "Réception prévue", "Commandé", "Reçu" },
                r => new object[] { r.Text("reference"), r.Text("supplierName"), OrderStatus(r.Text("status")),
                    r.Text("expectedAt"), r.Number("lineCount"), r.Number("receivedUnits") },
                r => Run(delegate { return OrderDetails(r.Id); }), NativeLanguage.Text("Aucune commande."), true);
        }


    }
}
