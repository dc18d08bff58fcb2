/*
 * Builds the stock-management screens of the native cabinet page: stock summary, suppliers, supply
 * requests and usages, movements, lots, counts, orders, receptions and reordering. Open stores the
 * section and an optional product id and then calls Start. LoadPage reads that section to choose
 * one screen builder. Each screen fills Body and Actions, reads through ReadObject or ReadList,
 * and writes through Send, which turns a refused write into a Sent outcome that carries a message.
 * Writes run inside Run, and their results are shown on the UI thread through RunOnUi. Shared
 * helpers validate text boxes and date pickers with Require, build and read query strings, and
 * format timestamps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native;

/// <summary>
/// Stock-management surface of <see cref="CabinetPage"/>.
/// </summary>
public sealed partial class StockNativeView : CabinetPage
{
    /// <summary>
    /// Relative service paths. Ids added after them always pass through Segment, so a slash or a
    /// question mark in an id stays inside a single path segment.
    /// </summary>
    private const string InventoryPath = "stock/inventories";
    private const string ProviderPath = "stock/providers";
    private const string OrderPath = "stock/purchase-orders";

    /// <summary>
    /// Written only by Open and read by LoadPage. replenishmentId stays null unless a product was
    /// passed for the Reorder section.
    /// </summary>
    private WorkspacePage section;
    private string replenishmentId;

    /// <summary>
    /// All three events are raised with ?.Invoke, so a click does nothing when no handler is
    /// attached.
    /// </summary>
    internal event Action<WorkspacePage> Navigate;
    internal event Action<string> OpenProduct;
    internal event Action<string> OpenCatalogue;

    /// <summary>
    /// productId matters only when page is Reorder; for every other section it is stored but never
    /// read.
    /// </summary>
    internal void Open(ClinicApi api, DayProfile access, WorkspacePage page, string productId = null)
    {
        section = page;
        replenishmentId = productId;
        // The section and product id are stored before Start, so they are already set whenever
        // LoadPage is called.
        Start(api, access);
    }

    internal override Task LoadPage()
    {
        // Any section not named here falls through to the Advanced screen, which links to the
        // other pages.
        switch (section)
        {
            case WorkspacePage.Stock:
                return StockSummary();
            case WorkspacePage.Providers:
                return Providers();
            case WorkspacePage.Usage:
                return Usage();
            case WorkspacePage.Orders:
                return Orders();
            case WorkspacePage.Lots:
                return Lots();
            case WorkspacePage.Inventories:
                return Inventories();
            case WorkspacePage.Consumption:
                return Consumption();
            case WorkspacePage.Reorder:
                // For example, Open(api, access, WorkspacePage.Reorder, "42") opens
                // Replenishment("42"), while a null product id opens the general Reorder list.
                if (replenishmentId != null)
                {
                    return Replenishment(replenishmentId);
                }
                return Reorder();
            default:
                return Advanced();
        }
    }

    private void Home(string title, Func<Task> refresh)
    {
        // The refresh button re-runs the callback passed in. The loading notice stays until that
        // screen replaces it.
        Screen(title, null, "Retour");
        Button(Actions, NativeLanguage.Text("Actualiser"), () => Run(refresh), false, true);
        SetNotice(NativeLanguage.Text("Chargement…"));
    }

    private void Link(Panel parent, string caption, WorkspacePage target, bool primary = false)
    {
        // The button is added only when the target has a registered module and the user holds that
        // module's permission. Without rights, the Advanced screen can show an empty panel.
        var module = WebModule.Find(target);
        if (module != null && Can(module.Permission))
        {
            Button(parent, caption, () => Navigate?.Invoke(target), primary, false);
        }
    }

    private void Product(string id)
    {
        // An empty id is ignored, and so is any click from a user without STOCK_VIEW.
        if (Can("STOCK_VIEW") && id != "")
        {
            OpenProduct?.Invoke(id);
        }
    }

    /// <summary>
    /// Links to the management pages: lots, counts, consumption and reordering.
    /// </summary>
    private Task Advanced()
    {
        Screen(NativeLanguage.Text("Stock avancé"), null, "Retour");
        var links = new WrapPanel();
        Body.Children.Add(links);
        Link(links, NativeLanguage.Text("Lots et péremption"), WorkspacePage.Lots);
        Link(links, NativeLanguage.Text("Inventaire guidé"), WorkspacePage.Inventories);
        Link(links, NativeLanguage.Text("Rapport de consommation"), WorkspacePage.Consumption);
        Link(links, NativeLanguage.Text("Réapprovisionnement"), WorkspacePage.Reorder);
        return Task.CompletedTask;
    }

    /// <summary>All batches, with the product they belong to, ordered by expiry.</summary>
    private Task Lots() => Lots(1, "");


    /// <summary>Opens the new-lot form for <paramref name="id"/>.</summary>
    private async Task LotFormPage(string id)
    {
        // Segment escapes the lot id. The back arrow returns to the lots list.
        var item = await api.ReadObject(StockNativeView.InventoryPath + "/lots/" + Segment(id));
        Screen(Text(item, "lotNumber"), () => Run(Lots), Text(item, "productName"));
        var card = Card(Body, null);
        Fact(card, NativeLanguage.Text("Réceptionné le"), Text(item, "receivedDate"));
        // LotFormWith ignores the card, the id and the reload action, and runs ReceiveLot for the
        // lot's productId.
        LotFormWith(card, id, item, new Action(() => Run(() => LotFormPage(id))));
    }

    /// <summary>Records one count.</summary>
    private void CountInventory(DayRow inventory, DayRow line)
    {
        // The back arrow reopens the detail of the inventory this line belongs to.
        Screen(line.Text("itemName"), () => Run(() => InventoryDetails(inventory.Text("id"))), NativeLanguage.Text("Comptage"));
        var card = Card(Body);
        Fact(card, NativeLanguage.Text("Quantité théorique"), line.Text("expectedQuantity"));
        // The field starts with the quantity already counted, if there is one, so saving again
        // overwrites it.
        var value = Input(card, NativeLanguage.Text("Quantité comptée"), line.Text("countedQuantity"));
        Track(value);
        Button(Actions, NativeLanguage.Text("Enregistrer le comptage"), () => Run(async () =>
            {
                // Count throws through Require when the text is not a whole number of zero or
                // more. Because this runs inside Run, the POST is never sent in that case.
                var saved = await api.Send(StockNativeView.InventoryPath + "/" + Segment(inventory.Text("id")) + "/counts", HttpMethod.Post, new
                    {
                        product_id = line.Text("productId"),
                        counted_quantity = Count(value, NativeLanguage.Text("Quantité comptée")),
                    }, task => Taken<string>(task.Result, "message", ""));
                // Dirty is cleared only on success, so a failed count still counts as an unsaved
                // change.
                if (saved.Ok) Dirty = false;
                RunOnUi(() => Notify(saved.Ok ? NativeLanguage.Text("Comptage enregistré.") : saved.Failure, !saved.Ok));
            }), true);
    }

    /// <summary>Consumption over the last days.</summary>
    private Task Consumption() => Consumption(30);


    /// <summary>Products helping to decide what to reorder, with a purchase-order draft.</summary>
    private Task Reorder() => Reorder(1);


    /// <summary>One product's replenishment figures.</summary>
    private async Task ProductReplenishment(string id)
    {
        // Every figure shown below comes from this single product read.
        var product = await api.ReadObject("stock/products/" + Segment(id));
        Screen(Text(product, "name"), () => Run(Advanced), "Réapprovisionnement");
        var structure = Card(Body);
        Fact(structure, NativeLanguage.Text("Disponible"), Text(product, "availableQuantity"));
        Fact(structure, NativeLanguage.Text("Seuil minimal"), Text(product, "minimumQuantity"));
        Fact(structure, NativeLanguage.Text("Déjà commandé"), Text(product, "pendingQuantity"));
        // The expired quantity appears only when it is above zero. A missing value is not shown.
        if (product.Number("expiredQuantity") > 0m)
        {
            Fact(structure, NativeLanguage.Text("Quantité périmée"), Text(product, "expiredQuantity"));
        }
        Fact(structure, NativeLanguage.Text("Quantité suggérée"), Text(product, "suggestedQuantity"));
        Button(Actions, NativeLanguage.Text("Fiche produit"), () => Product(id));
        // The product-sheet button is always added. The draft button is added only when the user
        // may order and the suggested quantity is above zero.
        if (!CanOrder || product.Number("suggestedQuantity") <= 0m)
        {
            return;
        }

        // Suggestion receives a row built from the product's fields as text, under the same keys
        // the product uses, plus productId.
        Button(Actions, "Préparer le brouillon", () => Suggestion(new DayRow { Stores =
        {
            ["productId"] = id,
            ["name"] = Text(product, "name"),
            ["availableQuantity"] = Text(product, "availableQuantity"),
            ["minimumQuantity"] = Text(product, "minimumQuantity"),
            ["pendingQuantity"] = Text(product, "pendingQuantity"),
            ["expiredQuantity"] = Text(product, "expiredQuantity"),
            ["suggestedQuantity"] = Text(product, "suggestedQuantity"),
        }, }), true);
    }

    /// <summary>Stock evolution with the before/after quantity of every movement.</summary>
    private async Task StockChart(string address = "")
    {
        // The default window runs from six days ago through today, which is seven calendar days.
        var first = DateTime.Today.AddDays(-6);
        var path = "stock/movements";
        Screen(NativeLanguage.Text("Évolution des stocks"), () => Run(StockSummary), NativeLanguage.Text("Statistiques"));
        var filters = new WrapPanel();
        Body.Children.Add(filters);
        // Each filter starts from the matching value in the address's query, or from the default
        // when the address has none.
        var from = Date(filters, NativeLanguage.Text("Du"), QueryValue(address, "fromDate", first.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        var to = Date(filters, NativeLanguage.Text("Au"), QueryValue(address, "toDate", DateTime.Today.ToString("yyyy-MM-dd")));
        var types = new ComboBox();
        foreach (var option in new[]
        {
            new { value = "", label = NativeLanguage.Text("Tous les mouvements") },
            new { value = "in", label = NativeLanguage.Text("Entrées") },
            new { value = "out", label = NativeLanguage.Text("Sorties") },
            new { value = "inventory", label = NativeLanguage.Text("Inventaire") },
            new { value = "adjustment", label = NativeLanguage.Text("Ajustement") },
            new { value = "return", label = NativeLanguage.Text("Retour") },
        })
        {
            types.Items.Add(new ComboBoxItem { Content = option.label, Tag = option.value });
        }
        // The movement type whose Tag equals the address's type is selected. An unknown or missing
        // type falls back to the first entry, which is all movements.
        types.SelectedItem = types.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == QueryValue(address, "type", "")) ?? types.Items[0];
        WithField(filters, NativeLanguage.Text("Type"), types);
        Track(from, to, types);
        Button(Actions, NativeLanguage.Text("Actualiser"), () => Run(async () =>
            {
                // Query drops empty values. If every filter is empty, the destination equals the
                // bare path and the screen reloads in place. Otherwise Navigation().Go rebuilds
                // the screen from the filtered address.
                var destination = path + Query(("fromDate", Iso(from) ?? ""), ("toDate", Iso(to) ?? ""), ("type", (types.SelectedItem as ComboBoxItem)?.Tag as string ?? ""));
                if (destination != path)
                {
                    Navigation().Go(destination);
                    return;
                }
                await Load(path);
            }), true);
        // The request uses the controls' current values, which were seeded from the address above.
        var result = await api.ReadObject(path + Query(("fromDate", Iso(from) ?? ""), ("toDate", Iso(to) ?? ""), ("type", (types.SelectedItem as ComboBoxItem)?.Tag as string ?? "")));
        var lines = Items(result);
        var container = new StackPanel();
        // Before and after show "—" when Text gives null. Operation ids are cut to 12 characters
        // and source ids to 8, so an order source looks like "order #" followed by the first 8
        // characters of its id.
        Table(container, lines, new[] { NativeLanguage.Text("Produit"), NativeLanguage.Text("Lot"), NativeLanguage.Text("Type"), NativeLanguage.Text("Quantité"), "avant", "après", "opération", NativeLanguage.Text("Origine"), "" },
            Row => new object[] { Row.Text("productName"), Row.Text("lotCode"), MovementLabel(Row.Text("type")), Row.Text("quantity"), Row.Text("quantityBefore") ?? "—", Row.Text("quantityAfter") ?? "—", Row.Text("operationId").Length > 12 ? Row.Text("operationId").Substring(0, 12) : Row.Text("operationId"), Row.Text("sourceType") == "" ? "—" : Row.Text("sourceType") + " #" + (Row.Text("sourceId").Length > 8 ? Row.Text("sourceId").Substring(0, 8) : Row.Text("sourceId")), Timestamp(Row.Text("createdAt")) },
            null, NativeLanguage.Text("Aucun mouvement."));
        // The card title carries the row count, for example "Mouvements sur la période (5)".
        Body.Children.Add(Card(container, NativeLanguage.Text("Mouvements sur la période"), lines.Count));
    }

    /// <summary>
    /// Reads the whole product list without a query.
    /// </summary>
    private Task<List<DayRow>> ActiveProducts() => ReadList("stock/products");

    // --- Suppliers: address book with contacts -------------------------------

    private async Task ProviderList(string query)
    {
        // The list is always fetched with the query passed in. Searching rebuilds the whole screen
        // with the trimmed text.
        Screen("Fournisseurs", () => Run(Advanced), NativeLanguage.Text("Retour"));
        Button(Actions, NativeLanguage.Text("Ajouter un fournisseur"), () => ProviderForm(null), true);
        var search = Input(Body, NativeLanguage.Text("Rechercher un fournisseur"), query);
        search.Tag = true;
        Track(search);
        // Enter does the same as the Rechercher button below.
        search.KeyDown += (_, key) =>
        {
            if (key.Key == System.Windows.Input.Key.Enter)
            {
                Run(() => ProviderList(search.Text.Trim()));
            }
        };
        Button(NativeLanguage.Text("Rechercher"), () => Run(() => ProviderList(search.Text.Trim())));
        Body.Children.Add(Notice("Chargement…"));
        // An empty search sends "?q=" with no value.
        var providers = await api.ReadList(ProviderPath + "?q=" + Uri.EscapeDataString(query));
        // Removes the loading notice added above, which is the last child of Body at this point.
        Body.Children.RemoveAt(Body.Children.Count - 1);
        if (providers.Count == 0)
        {
            Card(Body, NativeLanguage.Text("Aucun fournisseur."));
            return;
        }
        // A supplier shows as inactive only when "active" is the boolean false. A missing value or
        // any other value shows Oui.
        Table(Card(Body, NativeLanguage.Text("Fournisseurs")), providers, new[] { "Fournisseur", "Contact", "E-mail", "Téléphone", "Ville", "Actif" }, r => new object[] { r.Text("name"), r.Text("contactName"), r.Text("email"), r.Text("phone"), r.Text("city"), Equals(r.Get("active"), false) ? NativeLanguage.Text("Non") : NativeLanguage.Text("Oui") }, r => Run(() => ProviderDetails(r)), NativeLanguage.Text("Aucun fournisseur."));
    }

    /// <summary>
    /// Unknown movement types are shown unchanged.
    /// </summary>
    private static string MovementLabel(string type) => type switch
    {
        "in" => "Entrée",
        "out" => "Sortie",
        "return" => "Retour",
        "adjustment" => "Ajustement",
        "inventory" => "Inventaire",
        _ => type,
    };

    // --- Consumption of non-marketed supplies -------------------------------

    /// <summary>Recorded usages of disposables and office supplies.</summary>
    private Task Usage() => Usage(1, "out", "");


    /// <summary>Supply requests made by staff, within the listed movements.</summary>
    private Task SupplyRequests() => SupplyRequestList(1, "");

    /// <summary>
    /// Each filter change or page change rebuilds the screen through this method.
    /// </summary>
    private async Task SupplyRequestList(int page, string state)
    {
        Screen(NativeLanguage.Text("Fournitures"), () => Run(Advanced), NativeLanguage.Text("Retour"));
        Button(Actions, NativeLanguage.Text("Nouvelle demande"), () => Run(UsageEditor), true);
        var filters = new WrapPanel();
        Body.Children.Add(filters);
        // The choice is shown in French, while the value stays the server state.
        var states = new ComboBox();
        foreach (var option in new[]
        {
            new { value = "", label = NativeLanguage.Text("Toutes les demandes") },
            new { value = "requested", label = NativeLanguage.Text("Demandées") },
            new { value = "ordered", label = NativeLanguage.Text("Commandées") },
        })
        {
            states.Items.Add(new ComboBoxItem { Content = option.label, Tag = option.value });
        }
        // The selection is set before SelectionChanged is attached, so showing the screen does not
        // reload it. An unknown state gives index -1, which leaves the box with no selection.
        states.SelectedIndex = Array.FindIndex(new[] { "", "requested", "ordered" }, value => value == state);
        // Changing the state always goes back to page 1.
        states.SelectionChanged += (_, __) => Run(() => SupplyRequestList(1, (states.SelectedItem as ComboBoxItem)?.Tag as string ?? ""));
        WithField(filters, NativeLanguage.Text("État"), states);
        Track(states);
        Body.Children.Add(Notice("Chargement…"));
        // An empty state is left out of the query, which asks for every request.
        var query = Query(("page", page.ToString(CultureInfo.InvariantCulture)), ("state", state));
        var result = await api.ReadObject(StockNativeView.InventoryPath + "/supplies/requests" + query);
        var items = Items(result);
        Body.Children.RemoveAt(Body.Children.Count - 1);
        var container = new StackPanel();
        Table(container, items, new[] { NativeLanguage.Text("Demandé par"), "Produit", "Quantité", NativeLanguage.Text("État"), NativeLanguage.Text("Motif"), NativeLanguage.Text("Date") },
            Row => new object[] { Row.Text("userName") == "" ? Row.Text("requestedBy") : Row.Text("userName"), Row.Text("productName"), Row.Text("quantity"), Row.Text("state") == "ordered" ? "Commandé" : NativeLanguage.Text("Demandé"), Row.Text("reason"), Timestamp(Row.Text("createdAt")) },
            Row => Run(() => SupplyRequest(Row)), NativeLanguage.Text("Aucune demande."));
        // The list card is added only when this page returns at least one item.
        if (Items(result).Count > 0)
        {
            Body.Children.Add(Card(container, NativeLanguage.Text("Demandes"), items.Count));
        }
        // The pager keeps the current state filter when it moves between pages.
        Pager(Body, result, page, next => Run(() => SupplyRequestList(next, state)));
    }

    /// <summary>
    /// Any state other than ordered or received is shown as requested.
    /// </summary>
    private static string SupplyState(string state) => state switch
    {
        "ordered" => "Commandé",
        "received" => "Reçu",
        _ => NativeLanguage.Text("Demandé"),
    };

    /// <summary>One supply request, which can be converted to orders or fulfilled from stock.</summary>
    private async Task SupplyRequest(DayRow row)
    {
        Screen(NativeLanguage.Text("Demande de fourniture"), () => Run(SupplyRequests), NativeLanguage.Text("Fournitures"));
        // The full request supplies the linked orders and receipts. The header facts below come
        // from the list row.
        var request = await api.ReadObject(StockNativeView.InventoryPath + "/supplies/requests/" + Segment(Text(row, "id")));
        var fields = Card(Body);
        foreach (var (field, value) in new[]
        {
            (Key: "Produit", row.Text("productName")), (Key: "client_request_id", row.Text("clientRequestId")), (Key: "Quantité", row.Text("quantity")), (Key: "État", SupplyState(row.Text("state"))),
            (Key: "Demandé par", row.Text("requestedBy")), (Key: "Date", Timestamp(row.Text("createdAt"))), ("Motif", row.Text("reason")),
        })
        {
            // Empty values are skipped, so a request without a reason shows no Motif line.
            if (value != "")
            {
                Fact(fields, field, value);
            }
        }
        Body.Children.Add(Section(NativeLanguage.Text("Commandes liées")));
        var orders = Card(Body);
        Table(orders, Items(request, "orders"), new[] { NativeLanguage.Text("Commande"), NativeLanguage.Text("Fournisseur"), NativeLanguage.Text("Quantité"), NativeLanguage.Text("État") },
            line => new object[] { line.Text("reference"), ChildText(line, "provider", "name"), line.Text("quantity"), OrderStatus(line.Text("status")) },
            line => Run(() => OrderDetails(line.Text("orderId"))), NativeLanguage.Text("Aucune commande liée."));
        Body.Children.Add(Section(NativeLanguage.Text("Recevoir du stock")));
        var receipts = Card(Body);
        Table(receipts, Items(request, "receipts"), new[] { NativeLanguage.Text("Reçu par"), "Lot", NativeLanguage.Text("Quantité"), NativeLanguage.Text("Date") },
            line => new object[] { line.Text("userName") == "" ? line.Text("receivedBy") : line.Text("userName"), line.Text("lotCode"), line.Text("quantity"), Timestamp(line.Text("createdAt")) }, null, NativeLanguage.Text("Aucune réception de stock."));
        // Commander appears only while the request is still requested, and needs
        // PURCHASE_ORDER_MANAGE plus either STOCK_ORDER or STOCK_MANAGE.
        if (row.Text("state") == "requested" && Can("PURCHASE_ORDER_MANAGE") && (Can("STOCK_ORDER") || Can("STOCK_MANAGE")))
        {
            Button(Actions, NativeLanguage.Text("Commander"), () => Run(async () =>
                {
                    // Each click sends a new Guid as client_request_id.
                    var saved = await api.Send(StockNativeView.InventoryPath + "/supplies/requests/" + Segment(row.Text("id")) + "/purchase", HttpMethod.Post, new { client_request_id = Guid.NewGuid().ToString() }, task => Taken<string>(task.Result, "message", NativeLanguage.Text("Commande impossible.")));
                    RunOnUi(() =>
                    {
                        if (!saved.Ok)
                        {
                            Notify(saved.Failure, true);
                            return;
                        }

                        // On success, the screen moves to the created order read from
                        // purchaseOrder.id in the answer.
                        var order = saved.Result.Child("purchaseOrder");
                        Run(() => OrderDetails(order.Text("id")));
                    });
                }), true);
        }
        if (row.Text("state") == "ordered" && Can("STOCK_MANAGE"))
        {
            // Réceptionner is the primary button only when no button was added to Actions before
            // it.
            Button(Actions, NativeLanguage.Text("Réceptionner"), () => Run(async () =>
                {
                    var saved = await api.Send(StockNativeView.InventoryPath + "/supplies/requests/" + Segment(row.Text("id")) + "/receive", HttpMethod.Post, new { client_request_id = Guid.NewGuid().ToString() }, task => Taken<string>(task.Result, "message", NativeLanguage.Text("Réception impossible.")));
                    RunOnUi(() =>
                    {
                        Notify(saved.Ok ? NativeLanguage.Text("Produit approvisionné.") : saved.Failure, !saved.Ok);
                        if (saved.Ok)
                        {
                            Run(SupplyRequests);
                        }
                    });
                }), Actions.Children.Count == 0);
        }
        if (row.Text("state") == "requested" && Can("USAGE_RECORD"))
        {
            // The usage form opens with this request's product preselected.
            Button(Actions, NativeLanguage.Text("Consigner l’utilisation"), () => Run(() => UsageForm(Text(row, "productId"))), true);
        }
    }

    /// <summary>Opens a blank usage form, optionally for a known product.</summary>
    private async Task UsageForm() => await UsageForm("");

    /// <summary>
    /// presetProductId "" means no preset product. The back arrow returns to the usages list.
    /// </summary>
    private async Task UsageForm(string presetProductId)
    {
        Screen(NativeLanguage.Text("Fournitures"), () => Run(Usage), NativeLanguage.Text("Retour"));
        var card = Card(Body);
        var reason = Input(card, NativeLanguage.Text("Motif (facultatif)"), NativeLanguage.Text("Consommation"));
        // 255 is the longest reason the field accepts.
        reason.MaxLength = 255;
        Track(reason);
        Body.Children.Add(Notice("Chargement…"));
        var products = await ActiveProducts();
        Body.Children.RemoveAt(Body.Children.Count - 1);
        // With no products the form stops after a fact, so no validation button is added.
        if (products.Count == 0)
        {
            Fact(card, NativeLanguage.Text("Produit"), NativeLanguage.Text("Aucun produit consommable."));
            return;
        }

        var first = new ComboBox { MinWidth = 220 };
        foreach (var candidate in products)
        {
            var item = new ComboBoxItem { Content = Text(candidate, "name"), Tag = Text(candidate, "id") };
            first.Items.Add(item);
            // When no product matches the preset, nothing is selected and product_id is sent as
            // "".
            if (presetProductId != "" && Text(candidate, "id") == presetProductId)
            {
                first.SelectedItem = item;
            }
        }
        WithField(card, NativeLanguage.Text("Produit"), first);
        var quantity = Input(card, NativeLanguage.Text("Quantité à consommer"), "1");
        quantity.MaxLength = 10;
        Track(first, quantity);
        // One operation serves every click on this form. Start gives the client_request_id of each
        // attempt, and Finish is called only after a successful write.
        var operation = new StockOperation();
        Button(Actions, NativeLanguage.Text("Valider l’utilisation"), () => Run(async () =>
            {
                var body = new
                {
                    client_request_id = operation.Start(),
                    products = new[]
                    {
                        new
                        {
                            product_id = (first.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
                            quantity = Count(quantity, NativeLanguage.Text("Quantité à consommer"), 1),
                        },
                    },
                    reason = reason.Text.Trim(),
                };
                var saved = await api.Send(StockNativeView.InventoryPath + "/usages", HttpMethod.Post, body, task => Taken<string>(task.Result, "message", NativeLanguage.Text("Utilisation impossible.")));
                RunOnUi(() =>
                {
                    if (!saved.Ok)
                    {
                        Notify(saved.Failure, true);
                        return;
                    }
                    operation.Finish();
                    Run(Usage);
                });
            }), true);
    }

    /// <summary>
    /// Ordering needs both the purchase-order right and stock viewing.
    /// </summary>
    private bool CanOrder => Can("PURCHASE_ORDER_MANAGE") && Can("STOCK_VIEW");

    /// <summary>
    /// Unknown statuses are shown unchanged.
    /// </summary>
    private static string OrderStatus(string status) => status switch
    {
        "draft" => "Brouillon",
        "sending" => "Envoi en cours",
        "sent" => "Envoyée",
        "partially_received" => NativeLanguage.Text("Réception partielle"),
        "received" => "Reçue",
        "cancelled" => "Annulée",
        _ => status,
    };

    /// <summary>
    /// For example, ("12.50", "EUR") gives "12.50 EUR". An empty value gives "", and an empty
    /// currency leaves "12.50" after Trim.
    /// </summary>
    private static string Money(string value, string currency) => value == "" ? "" : (value + " " + currency).Trim();

    /// <summary>Formatted copy of an order, in a window the user prints from.</summary>
    private async Task PrintOrder(DayRow order, List<DayRow> items)
    {
        // The print address is the site's publicUrl followed directly by the order path, the
        // escaped order id and "/print".
        var clinic = await api.ReadObject("public/site-info");
        ShowPrintDocument(
            "Imprimer la commande " + Text(order, "reference"),
            clinic.Text("publicUrl") + OrderPath + "/" + Segment(Text(order, "id")) + "/print");
    }

    /// <summary>
    /// Creates a draft order or saves the editable part of an existing one.
    /// </summary>
    private async Task OrderEditor(DayRow order, string prefill = "", string requestId = "", decimal quantity = 1m, bool replenishment = false)
    {
        // The editor only forwards these settings to the view's Form. The defaults are quantity 1,
        // no prefill, no request id, and no replenishment.
        var editor = new PurchaseOrderEditor(this, order)
        {
            Prefill = prefill,
            RequestId = requestId,
            Quantity = quantity,
            Replenishment = replenishment,
        };
        await editor.OpenAsync();
    }

    /// <summary>Opens the cancellation form of an order.</summary>
    private void CancelOrder(DayRow order)
    {
        Screen("Annuler " + order.Text("reference"), () => Run(() => OrderDetails(order.Text("id"))), NativeLanguage.Text("Commande"));
        // 2000 is the longest reason the field accepts.
        var reason = Input(Card(Body), NativeLanguage.Text("Motif (facultatif)"), "", true);
        reason.MaxLength = 2000;
        Track(reason);
        Button(Actions, NativeLanguage.Text("Confirmer l’annulation"), () => Run(async () =>
            {
                // Optional sends null for a blank reason and the trimmed text otherwise.
                var saved = await api.Send(StockNativeView.OrderPath + "/" + Segment(order.Text("id")) + "/cancel", HttpMethod.Post, new { reason = Optional(reason.Text) }, task => Taken<string>(task.Result, "message", NativeLanguage.Text("Annulation impossible.")));
                RunOnUi(() =>
                {
                    if (!saved.Ok)
                    {
                        Notify(saved.Failure, true);
                        return;
                    }

                    // After a successful cancellation, the order detail is reloaded.
                    Run(() => OrderDetails(order.Text("id")));
                });
            }), true);
    }

    /// <summary>
    /// Records a delivery against the order's lines that still have a remaining quantity.
    /// </summary>
    private void ReceiveOrder(DayRow order, List<DayRow> lines)
    {
        Screen(NativeLanguage.Text("Réceptionner ") + order.Text("reference"),
            () => Run(() => OrderDetails(order.Text("id"))), NativeLanguage.Text("Commande"));
        var form = new List<ReceiptForm>();
        // Only lines with a remaining quantity above zero get a card. When none has one, only the
        // save button remains.
        foreach (var line in lines.Where(Line => Line.Number("remainingQuantity") > 0))
        {
            var card = Card(Body, line.Text("productName"));
            var entry = new ReceiptForm
            {
                Line = line,
                Quantity = Input(card, NativeLanguage.Text("Quantité reçue · reste ") + line.Text("remainingQuantity"), "0"),
            };
            form.Add(entry);
            Track(entry.Quantity);
            var lots = new StackPanel();
            card.Children.Add(lots);
            // Every lot button adds to that line's own panel and entry.
            Button(card, NativeLanguage.Text("Ajouter un lot"), () => AddLot(entry, lots), false, true);
        }
        // The same operation is shared by every save attempt from this form.
        var operation = new StockOperation();
        Button(Actions, NativeLanguage.Text("Enregistrer la réception"), () => Run(() => ReceiveOrder(order, form, operation)), true);
    }

    /// <summary>Detail of one reception, with the expense it produced when there is one.</summary>
    private void ReceiptDetails(DayRow order, DayRow receipt)
    {
        Screen(NativeLanguage.Text("Réception · ") + Timestamp(receipt.Text("createdAt")), () => Run(() => OrderDetails(order.Text("id"))), NativeLanguage.Text("Commande"));
        var lines = Items(receipt, "lines");
        // A unit price gets the receipt's currency only when it is present. A line's lot codes are
        // joined with commas.
        Table(Card(Body), lines, new[] { "Produit", "Quantité reçue", "Prix unitaire", "Lots" },
            Row => new object[] { Row.Text("productName"), Row.Text("receivedQuantity"), Row.Text("unitPrice") == "" ? "" : $"{Text(Row, "unitPrice")} {Text(receipt, "currency")}", string.Join(", ", Items(Row, "lots").Select(lot => lot.Text("code"))) }, null, "Aucun résultat.");
        // When an expense already exists, only a fact is shown. Otherwise the form appears only
        // for users with both accounting rights.
        if (receipt.Text("expenseId") != "")
        {
            Fact(Body, NativeLanguage.Text("Dépense"), NativeLanguage.Text("Brouillon comptable préparé"));
        }
        else if (Can("ACCOUNTING_RECORD") && Can("ACCOUNTING_VIEW"))
        {
            var card = Card(Body, NativeLanguage.Text("Préparer la dépense"));
            // The amount starts at the receipt's suggested amount, and the date starts at its
            // creation date.
            var amount = Input(card, "Montant " + receipt.Text("currency"), receipt.Text("suggestedAmount"));
            var date = Date(card, NativeLanguage.Text("Date"), receipt.Text("createdAt"));
            Track(amount, date);
            Button(Actions, NativeLanguage.Text("Préparer le brouillon"), () => Run(async () =>
                {
                    // Decimal and Date throw through Require inside Run, so an invalid amount or a
                    // missing day stops the request before it is sent.
                    var saved = await api.Send(OrderPath + "/" + Segment(order.Text("id")) + "/receipts/" + Segment(receipt.Text("id")) + "/expense", HttpMethod.Post, new { client_request_id = Guid.NewGuid().ToString(), amount = Decimal(amount, NativeLanguage.Text("Montant")), expense_date = Date(date, NativeLanguage.Text("Date")) }, task => Taken<string>(task.Result, "message", NativeLanguage.Text("Dépense impossible.")));
                    if (saved.Ok) await ReceiptDetails(order.Id, receipt.Id);
                    RunOnUi(() =>
                    {
                        Notify(saved.Ok ? NativeLanguage.Text("Dépense préparée.") : saved.Failure, !saved.Ok);
                    });
                }), true);
        }
    }

    /// <summary>
    /// Escapes one value for use as a URL path segment.
    /// </summary>
    private static string Segment(string value) => Uri.EscapeDataString(value);
    /// <summary>
    /// Blank or whitespace text gives null, so the field is sent as null instead of as an empty
    /// string.
    /// </summary>
    private static string? Optional(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Gives "" when the child object is missing, so a line without a provider shows an empty cell.
    /// </summary>
    private static string ChildText(DayRow row, string child, string field)
    {
        var value = row.Child(child);
        return value != null ? value.Text(field) : "";
    }

    private static List<DayRow> Items(DayRow result, string key = "items")
    {
        // A missing key gives an empty list instead of null.
        var value = result.Get(key);
        return value != null ? DayRow.List(value) : new List<DayRow>();
    }

    /// <summary>
    /// A time without an offset is taken as UTC and shown in local time as day/month/year
    /// hours:minutes. Text that cannot be parsed is returned as it is.
    /// </summary>
    private static string Timestamp(string raw) =>
        DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var moment)
            ? moment.ToLocalTime().ToString("dd/MM/yyyy HH:mm", DayLabels.French)
            : raw;

    private static int Count(TextBox input, string caption, int minimum = 0)
    {
        // For example, with minimum 0, "7" passes, while "-3", "1.5" and "" fail with the caption
        // as the message.
        CabinetPage.Require(int.TryParse(input.Text.Trim(), out var value) && !(value < minimum), caption);
        return value;
    }

    private static string? Price(TextBox input)
    {
        // A blank field means no price and gives null.
        var value = Optional(input.Text);
        if (value is null) return null;
        // A comma is read as a point, and signs are refused by AllowDecimalPoint. For example,
        // "12,5" becomes "12.50".
        CabinetPage.Require(decimal.TryParse(value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) && amount >= 0,
            NativeLanguage.Text("Saisissez un prix positif ou nul."));
        return amount.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static decimal Decimal(TextBox input, string caption)
    {
        // Like Count, with decimals: a comma or a point, no sign, and never below zero.
        CabinetPage.Require(decimal.TryParse(input.Text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value), caption);
        // For example, "3,25" gives 3.25, while "1 000" or "-2" fail.
        return value;
    }

    /// <summary>The picked day as yyyy-MM-dd; a missing day is reported under the field's caption.</summary>
    private static string Date(DatePicker picker, string caption)
    {
        // Iso gives null when no day is picked. Require then reports the caption.
        var value = Iso(picker);
        CabinetPage.Require(value != null, caption);
        return value!;
    }

    private static string Text(DayRow row, string key) => row.Text(key);

    // --- Requests of the screens above --------------------------------------

    /// <summary>The screens above read and write through the page's own requests.</summary>
    private StockNativeView api => this;

    /// <summary>
    /// Reading an object goes through the page's own ReadRow.
    /// </summary>
    private Task<DayRow> ReadObject(string path) => ReadRow(path);

    /// <summary>The outcome of a write: the answer once accepted, otherwise the message to show.</summary>
    private sealed class Sent
    {
        /// <summary>
        /// A default Sent is a failure. Result is set only when Ok is true.
        /// </summary>
        public bool Ok;
        public DayRow Result = null!;
        public string Failure = "";
    }

    /// <summary>
    /// A refused write (the service's message arrives as an InvalidOperationException) gives a
    /// failed outcome, whose message <paramref name="failure"/> reads from that answer; an expired
    /// session or any other failure is left to Run.
    /// </summary>
    private async Task<Sent> Send(string path, HttpMethod method, object body, Func<Task<object>, string> failure)
    {
        try
        {
            // Only InvalidOperationException is caught here. Every other exception propagates to
            // the caller's Run.
            var answer = await Write(method, path, body);
            // An empty answer becomes an empty row, so callers can still read fields from Result.
            return new Sent { Ok = true, Result = new DayRow(answer ?? new Dictionary<string, object>()) };
        }
        catch (InvalidOperationException error)
        {
            // The failure callback receives a completed task that wraps {"message":
            // error.Message}. When it gives "", the raw exception message is used.
            var message = failure(Task.FromResult<object>(new Dictionary<string, object> { ["message"] = error.Message }));
            return new Sent { Failure = message == "" ? error.Message : message };
        }
    }

    /// <summary>The value under <paramref name="key"/> when it has the type asked for, otherwise <paramref name="fallback"/>.</summary>
    private static T Taken<T>(object data, string key, T fallback) =>
        data is IDictionary<string, object> map && map.TryGetValue(key, out var value) && value is T typed ? typed : fallback;

    /// <summary>
    /// Invoke is synchronous, so the action has finished before the awaiting code continues.
    /// </summary>
    private void RunOnUi(Action action) => Dispatcher.Invoke(action);

    private void Notify(string text, bool error) => SetNotice(text, error);

    /// <summary>A list's filter, under its caption.</summary>
    private void WithField(Panel parent, string caption, Control field)
    {
        // The caption sits above the control, with a right margin that separates filters in a
        // WrapPanel.
        var box = new StackPanel { Margin = new Thickness(0, 0, 12, 0), MinWidth = 160 };
        box.Children.Add(Label(caption, 13, false, true));
        box.Children.Add(field);
        parent.Children.Add(box);
    }

    /// <summary>The query of the non-empty values, for example "?page=2&amp;state=ordered"; "" when all are empty.</summary>
    private static string Query(params (string Key, string Value)[] values)
    {
        // For example, ("page", "2") and ("state", "") give "?page=2". Every value is escaped.
        var parts = values.Where(pair => !string.IsNullOrEmpty(pair.Value)).Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)).ToArray();
        return parts.Length == 0 ? "" : "?" + string.Join("&", parts);
    }

    /// <summary>One value of an address's query, or <paramref name="fallback"/> when the address has none.</summary>
    private static string QueryValue(string address, string key, string fallback)
    {
        // An address with no '?', or with an empty value for the key, gives the fallback.
        var mark = address.IndexOf('?');
        var value = mark < 0 ? null : System.Web.HttpUtility.ParseQueryString(address.Substring(mark))[key];
        return string.IsNullOrEmpty(value) ? fallback : value!;
    }

    /// <summary>The movements screen is opened again at its filtered address.</summary>
    private StockNativeView Navigation() => this;

    /// <summary>
    /// Go runs Load inside Run, like any other screen load.
    /// </summary>
    private void Go(string address) => Run(() => Load(address));

    /// <summary>
    /// The only address-driven screen here is the movements screen.
    /// </summary>
    private Task Load(string address) => StockChart(address);

    /// <summary>A list's card, titled with its count.</summary>
    private UIElement Card(StackPanel content, string title, int count)
    {
        var holder = new StackPanel();
        // The content is placed in a titled card inside a fresh holder, and the holder is what
        // gets returned.
        Card(holder, title + " (" + count + ")").Children.Add(content);
        return holder;
    }

    /// <summary>A compact button under the body's fields.</summary>
    private Button Button(string text, Action click) => Button(Body, text, click, false, true);

    /// <summary>The reception form of a new lot of the same product.</summary>
    private void LotFormWith(StackPanel card, string id, DayRow item, Action reload) => Run(() => ReceiveLot(item.Text("productId")));

    /// <summary>Opens the printable page in the browser, which prints it.</summary>
    private static void ShowPrintDocument(string title, string address) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true });

    /// <summary>
    /// Opens the order form: the row is the draft to edit, or null for a new draft of Prefill.
    /// </summary>
    private sealed class PurchaseOrderEditor(StockNativeView view, DayRow? order)
    {
        /// <summary>
        /// These settings are read only when OpenAsync runs, so they must be set before it is
        /// called.
        /// </summary>
        public string Prefill = "", RequestId = "";
        public decimal Quantity = 1m;
        public bool Replenishment;

        /// <summary>
        /// Form takes the quantity before the request id, which is a different order from the
        /// fields above.
        /// </summary>
        public Task OpenAsync() => view.Form(order, Prefill, Quantity, RequestId, Replenishment);
    }
}
