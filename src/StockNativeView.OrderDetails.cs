/*
 * Shows one supplier purchase order with its lines, status-dependent actions and receipts, prints
 * it, opens a single receipt, and builds the form that creates or edits a draft order.
 * OrderDetails reads the order, draws its facts and line table, adds actions allowed by
 * permissions and status, then reads the receipts and lists them. Each action re-enters
 * OrderDetails, Orders, ReceiptDetails, ReceiveOrder or Form, so every screen is rebuilt from a
 * fresh server read. Form loads products and providers, keeps its line rows in a local list, and
 * marks edits through Dirty and Track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native;

public sealed partial class StockNativeView : CabinetPage
{
    /// <summary>One order with its lines and what has been received against it.</summary>
    async Task OrderDetails(string id)
    {
        // A first screen with a generic title and a refresh button is set up before the order is
        // read. Once the read returns, the screen is set again with the order reference as title,
        // and the refresh button is added again.
        Screen(NativeLanguage.Text("Commande fournisseur"), () => Run(Orders), NativeLanguage.Text("Commandes"));
        Button(Actions, NativeLanguage.Text("Actualiser"), () => Run(() => OrderDetails(id)), false, true);
        // The same base path is reused below for send, cancel and the receipts read.
        string path = "stock/purchase-orders/" + Segment(id);
        var order = await ReadRow(path);
        Screen(order.Text("reference"), () => Run(Orders), NativeLanguage.Text("Commandes"));
        Button(Actions, NativeLanguage.Text("Actualiser"), () => Run(() => OrderDetails(id)), false, true);
        var lines = Items(order, "lines");
        string status = order.Text("status");
        var body = Card(Body, ChildText(order, "provider", "name"));
        body.Children.Add(Label(OrderStatus(status), 13, true));
        Fact(body, NativeLanguage.Text("Date de réception prévue"), LocalDate(order.Text("expectedAt")));
        Fact(body, NativeLanguage.Text("Notes"), order.Text("notes"));
        Fact(body, NativeLanguage.Text("Motif d’annulation"), order.Text("cancellationReason"));
        // Without STOCK_VIEW no row handler is passed. With it, clicking a line opens that
        // product's stock history.
        Table(Card(Body, NativeLanguage.Text("Articles")), lines, new[] { "Produit", "Référence", "Commandé", "Reçu", "Reste à recevoir", "Prix unitaire" }, r => new object[] { r.Text("productName"), r.Text("productSku"), r.Text("orderedQuantity"), r.Text("receivedQuantity"), r.Text("remainingQuantity"), Money(r.Text("unitPrice"), order.Text("currency")) }, Can("STOCK_VIEW") ? (row => Run(() => StockEvolution(row.Text("productId")))) : null, "Aucun résultat.", false);
        Button(Actions, NativeLanguage.Text("Imprimer"), () => Run(() => Print(order, lines)), false);
        // Edit, send, receive and cancel all require PURCHASE_ORDER_MANAGE. Printing and the
        // receipts list do not.
        if (Can("PURCHASE_ORDER_MANAGE"))
        {
            // Only a draft can be edited or sent.
            if (status == "draft")
            {
                // Editing also needs CanOrder on top of the manage permission.
                if (CanOrder) Button(Actions, NativeLanguage.Text("Modifier"), () => Run(() => Form(order)));
                var email = ChildText(order, "provider", "email");
                // Sending posts notify, the provider e-mail and a fixed locale. An
                // InvalidOperationException message is held back and set only after OrderDetails
                // has redrawn the screen, so it shows on the refreshed view. Other exception types
                // go on to Run.
                if (email != "") Button(Actions, NativeLanguage.Text("Envoyer au fournisseur"), () => Run(async () => { string notice = null; try { await Write(HttpMethod.Post, path + "/send", new { notify = true, email, locale = "fr" }); } catch (InvalidOperationException ex) { notice = ex.Message; } await OrderDetails(id); if (notice != null) SetNotice(notice); }), true);
                else body.Children.Add(Label(NativeLanguage.Text("Renseignez l’e-mail du fournisseur avant l’envoi."), 13, muted: true));
            }
            // Receiving opens the delivery form, and the button appears only while goods are
            // still expected, meaning sent or partially received orders.
            if (status == "sent" || status == "partially_received") Button(Actions, NativeLanguage.Text("Réceptionner"), () => ReceiveOrder(order, lines), true);
            // Cancelling opens its own screen with a required reason. The reason is trimmed before
            // both the length check and the post, so "  ab " becomes "ab", has length 2 and is
            // rejected. After a successful cancel, the order is shown again.
            if (status == "draft" || status == "sent" || status == "partially_received") Button(body, NativeLanguage.Text("Annuler la commande"), () => Screen(NativeLanguage.Text("Annuler la commande"), () => Run(Orders), order.Text("reference"), async _ => { var card = Card(Body, NativeLanguage.Text("Motif d’annulation")); var reason = Input(card, NativeLanguage.Text("Motif d’annulation"), "", true); Button(Actions, NativeLanguage.Text("Annuler la commande"), () => Run(async () => { Require(reason.Text.Trim().Length >= 3, NativeLanguage.Text("Indiquez un motif d’au moins 3 caractères.")); await Write(HttpMethod.Post, path + "/cancel", new { reason = reason.Text.Trim() }); await OrderDetails(id); }), true); Button(Actions, NativeLanguage.Text("Retour"), () => Run(Orders)); }), false, true);
        }
        // Receipts are read after the actions are drawn, from the order's receipts sub-path.
        var receipts = await ReadRow(path + "/receipts");
        var receiptCards = Items(receipts, "items");
        // The receipts card appears only when at least one receipt exists. Each row opens
        // ReceiptDetails with the order id and that row's Id.
        if (receiptCards.Count > 0)
            Table(Card(Body, NativeLanguage.Text("Réceptions")), receiptCards, new[] { "Date", "Articles", "Montant", "Dépense" }, r => new object[] { Timestamp(r.Text("receivedAt")), r.Text("items"), Money(r.Text("receivedAmount"), r.Text("currency")), r.Text("dispensationId") }, r => Run(() => ReceiptDetails(id, r.Id)), "Aucun résultat.", false);
    }

    async Task Print(DayRow order, List<DayRow> items)
    {
        // The practice style is fetched before the dialog opens. A cancelled dialog therefore
        // still costs that read.
        var style = await DocumentStudio.PracticeStyle(Api, Access, Token);
        var print = new System.Windows.Controls.PrintDialog();
        if (print.ShowDialog() != true) return;
        // The printed text starts with the provider name and the expected date, then adds one line
        // per order item and the notes when they are not empty. All of it is joined with newlines.
        var content = new List<string> { ChildText(order, "provider", "name"), LocalDate(order.Text("expectedAt")) };
        // For example, a line with product "Gants" and quantity 10 prints as "Gants  ·  10  ·  "
        // followed by the formatted unit price in the order's currency.
        content.AddRange(items.Select(line => line.Text("productName") + "  ·  " + line.Text("orderedQuantity") + "  ·  " + Money(line.Text("unitPrice"), order.Text("currency"))));
        if (order.Text("notes") != "") content.Add(order.Text("notes"));
        var document = StudioPaper.PracticeDocument(style, "Bon de commande", order.Text("reference"), string.Join("\n", content));
        // The order reference is passed as the print job description.
        print.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, order.Text("reference"));
    }

    /// <summary>One receipt of an order, read again with its order.</summary>
    async Task ReceiptDetails(string orderId, string receiptId)
    {
        // The order and the receipt are read one after the other. The overload taking both rows
        // draws the screen.
        string path = OrderPath + "/" + Segment(orderId);
        var order = await ReadRow(path);
        ReceiptDetails(order, await ReadRow(path + "/receipts/" + Segment(receiptId)));
    }

    /// <summary>The planned day of an order, which may be left empty.</summary>
    DatePicker SchedulingDatePicker(Panel parent, string label, DateTime? value)
    {
        // A null value leaves the picker empty, so an order without a planned day keeps none.
        var picker = Date(parent, label);
        picker.SelectedDate = value;
        return picker;
    }

    /// <summary>
    /// prefill preselects a product only when it is in the active catalog. count is the first
    /// line's starting quantity. A non-empty requestId and the replenishment flag are copied into
    /// the saved body.
    /// </summary>
    async Task Form(DayRow order, string prefill = "", decimal count = 1, string requestId = "", bool replenishment = false)
    {
        bool creating = order == null;
        // Active products and providers load together; both are read before the form is drawn.
        var catalog = ActiveProducts(); var providers = ReadList(ProviderPath);
        // Once both reads have completed, the .Result calls later in the form return without
        // waiting.
        await Task.WhenAll(catalog, providers);
        var operation = new StockOperation();
        // Going back leads to the order list when creating, and to the order's own details when
        // editing.
        Screen(creating ? NativeLanguage.Text("Créer une commande fournisseur") : NativeLanguage.Text("Modifier le brouillon"), () => Run(creating ? Orders : () => OrderDetails(order.Id)), NativeLanguage.Text("Commandes"));
        var provider = Select(Body, NativeLanguage.Text("Fournisseur"), CabinetPage.Empty(NativeLanguage.Text("Choisir un fournisseur")).Concat(providers.Result.Select(r => Pair(r.Id, r.Text("name")))).ToList(), order == null ? "" : order.Text("providerId"));
        // When editing, a provider that is no longer listed is added back with an archived label.
        // This keeps the saved choice visible and selectable.
        if (order != null && provider.Items.Cast<KeyValuePair<string, string>>().All(p => p.Key != order.Text("providerId"))) provider.Items.Add(Pair(order.Text("providerId"), order.Text("providerName") + NativeLanguage.Text(" (archivé)")));
        // An empty expectedAt gives a null date, so the picker starts blank.
        var expected = SchedulingDatePicker(Body, NativeLanguage.Text("Date de réception prévue"), order == null || order.Text("expectedAt") == "" ? null : CabinetPage.IsoDate(order.Text("expectedAt")));
        var notes = Input(Body, NativeLanguage.Text("Notes"), order == null ? "" : order.Text("notes"), true);
        Card(Body, NativeLanguage.Text("Lignes de commande"));
        var linePanel = new StackPanel();
        Body.Children.Add(linePanel);
        var lines = new List<OrderLineForm>();
        // Builds one line row: a grid with product, quantity and price columns in a 2:1:1 width
        // ratio. The row is added to both the shared lines list and linePanel. Its remove button
        // takes it out of both and sets Dirty.
        void add(DayRow saved, string id, decimal count)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 9) }; var grid = new Grid();
            row.Children.Add(grid);
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var product = new StackPanel { Margin = new Thickness(0, 0, 10, 0) }; var quantity = new StackPanel { Margin = new Thickness(0, 0, 10, 0) }; var price = new StackPanel();
            grid.Children.Add(product); Grid.SetColumn(quantity, 1); grid.Children.Add(quantity); Grid.SetColumn(price, 2); grid.Children.Add(price);
            // Saved lines keep their own product id. New lines use the id passed in.
            string productId = saved == null ? id : saved.Text("productId");
            var products = new[] { CabinetPage.Pair("", NativeLanguage.Text("Choisir un produit")) }.Concat(catalog.Result.Select(r => Pair(r.Id, r.Text("name")))).ToList();
            // A saved product missing from the active catalog is kept as an archived entry. Saving
            // still rejects it, because validation accepts only catalog products.
            if (saved != null && products.All(p => p.Key != productId)) products.Add(Pair(productId, saved.Text("productName") + NativeLanguage.Text(" (archivé)")));
            // New lines show count with no decimals, so 2 shows as "2". Saved lines show their
            // stored ordered quantity and unit price.
            var line = new OrderLineForm { Product = Select(product, NativeLanguage.Text("Produit"), products, productId), Quantity = Input(quantity, NativeLanguage.Text("Quantité"), saved == null ? count.ToString("0") : saved.Text("orderedQuantity")), Price = Input(price, NativeLanguage.Text("Prix unitaire"), saved == null ? "" : saved.Text("unitPrice"), false) };
            lines.Add(line); linePanel.Children.Add(row); Button(row, NativeLanguage.Text("Retirer la ligne"), () => { lines.Remove(line); linePanel.Children.Remove(row); Dirty = true; }, false, true);
            Track(line.Product, line.Quantity, line.Price);
        }
        // An edited order gets one row per saved line. A new order gets a single row, prefilled
        // only if prefill names an active product.
        if (order != null) foreach (var existing in Items(order, "lines")) add(existing, "", 1);
        else add(null, catalog.Result.Any(r => r.Id == prefill) ? prefill : "", count);
        // Adding a line sets Dirty.
        Button(Body, NativeLanguage.Text("Ajouter une ligne"), () => { add(null, "", 1); Dirty = true; });
        Track(provider, expected, notes);
        // Validation order is provider, at least one line, positive quantities, active products,
        // then no duplicate product. A new draft goes through WriteStockOperation with one
        // StockOperation per form, so repeated clicks reuse that operation. An edit uses a plain PUT. Both clear
        // Dirty before navigating so the screen change is not treated as leaving unsaved work.
        Button(Body, creating ? NativeLanguage.Text("Enregistrer le brouillon") : NativeLanguage.Text("Enregistrer les modifications"), () => Run(async () => { string providerId = CabinetPage.Choice(provider); Require(providerId != "", NativeLanguage.Text("Choisissez un fournisseur.")); Require(lines.Count > 0, NativeLanguage.Text("Ajoutez au moins un article.")); var parsed = lines.Select(line => new { productId = CabinetPage.Choice(line.Product), quantity = StockNativeView.Count(line.Quantity, NativeLanguage.Text("Indiquez une quantité positive pour chaque ligne."), 1), unitPrice = StockNativeView.Price(line.Price) }).ToArray(); Require(parsed.All(line => line.productId != "" && catalog.Result.Any(r => r.Id == line.productId)), NativeLanguage.Text("Sélectionnez des produits actifs.")); Require(parsed.Select(line => line.productId).Distinct().Count() == parsed.Length, NativeLanguage.Text("Chaque produit ne peut figurer qu’une fois.")); var body = new Dictionary<string, object> { ["providerId"] = providerId, ["notes"] = StockNativeView.Optional(notes.Text), ["expectedAt"] = CabinetPage.Iso(expected), ["lines"] = parsed }; if (requestId != "") body["requestId"] = requestId; if (replenishment) body["replenishmentProductId"] = prefill; if (creating) { var created = await WriteStockOperation(OrderPath, body, operation); Dirty = false; Screen(NativeLanguage.Text("Brouillon enregistré"), () => Run(Orders), NativeLanguage.Text("Commandes")); await OrderDetails(created.Id); return; } var updated = new DayRow(await Write(HttpMethod.Put, "stock/purchase-orders/" + Segment(order.Id), body)); Dirty = false; Screen(NativeLanguage.Text("Brouillon enregistré"), () => Run(Orders), NativeLanguage.Text("Commandes")); await OrderDetails(updated.Id); }));
    }
}
