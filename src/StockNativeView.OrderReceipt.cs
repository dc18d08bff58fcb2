/*
 * Builds the purchase-order screens of a stock page: creating or editing an order with its item
 * lines, cancelling it, recording received quantities with optional lots, and preparing an expense
 * draft from a receipt. Each form keeps its controls in local lists of small form objects,
 * registers them with Track, and reads them only when a button is pressed. Input is checked with
 * Count and Require before any request is sent to a "stock/purchase-orders" path. After a
 * successful write, OrderDetails reloads the order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native
{
    public sealed partial class StockNativeView : CabinetPage
    {
        /// <summary>
        /// A null order means creating. On creation, prefill is a catalog id: it preselects the
        /// first line's article and supplies the provider through that product's providerId, and
        /// quantity seeds only that first line.
        /// </summary>
        async Task OrderForm(DayRow order, string prefill, string requestId, decimal quantity, bool replenishment)
        {
            bool creating = order == null;
            Screen(creating ? "Nouvelle commande" : "Modifier la commande", delegate { Run(Orders); }, NativeLanguage.Text("Commandes"), null);
            // Without CanOrder the screen header is still set, but only a notice is shown and no
            // form is built.
            if (!CanOrder)
            {
                SetNotice(NativeLanguage.Text("Votre compte peut consulter les commandes."));
                return;
            }
            var catalog = ActiveProducts();
            var providers = ReadList(ProviderPath);
            // Both reads run concurrently, so the later .Result accesses do not block.
            await Task.WhenAll(catalog, providers);
            var orderCard = Card(Body, NativeLanguage.Text("Commande"));
            DayRow prefilled = catalog.Result.FirstOrDefault(r => r.Id == prefill);
            // If prefill matches no active product, the provider starts as "", which selects the
            // placeholder option.
            string providerId = creating ? (prefilled == null ? "" : prefilled.Text("providerId")) : ChildText(order, "provider", "id");
            var provider = Select(orderCard, NativeLanguage.Text("Fournisseur"), new[] { Pair("", "Choisir un fournisseur") }.Concat(providers.Result.Select(r => Pair(r.Id, r.Text("name")))), providerId);
            var expected = Date(orderCard, NativeLanguage.Text("Réception prévue"), creating ? "" : order.Text("expectedAt"));
            var notes = Input(orderCard, NativeLanguage.Text("Notes"), creating ? "" : order.Text("notes"), true);
            var linesCard = Card(Body, NativeLanguage.Text("Articles"));
            var linePanel = new StackPanel();
            linesCard.Children.Add(linePanel);
            var lines = new List<OrderLineForm>();
            // With a null line, the row is filled from itemId and lineQuantity; otherwise it is
            // filled from the existing order line. The remove button takes the form out of lines
            // as well as the panel, so a save never sends a removed row.
            Action<DayRow, string, decimal> add = delegate (DayRow line, string itemId, decimal lineQuantity)
            {
                var row = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
                var form = new OrderLineForm
                {
                    Product = Select(row, NativeLanguage.Text("Article"), catalog.Result.Select(r => Pair(r.Id, r.Text("name"))), line == null ? itemId : ChildText(line, "stockItem", "id")),
                    Quantity = Input(row, NativeLanguage.Text("Quantité"), line == null ? lineQuantity.ToString(CultureInfo.InvariantCulture) : line.Text("quantity"), false)
                };
                lines.Add(form);
                linePanel.Children.Add(row);
                Track(form.Product, form.Quantity);
                Button(row, NativeLanguage.Text("Retirer la ligne"), delegate { lines.Remove(form); linePanel.Children.Remove(row); Dirty = true; }, false, true);
            };
            if (creating)
            {
                add(null, prefill, quantity);
            }
            else
            {
                // The "" and 1 arguments are ignored here because each existing line is non-null.
                foreach (var line in Items(order, "lines")) add(line, "", 1);
            }
            Button(linesCard, NativeLanguage.Text("Ajouter une ligne"), delegate { add(null, "", 1); }, false, false);
            Track(provider, expected, notes);
            // The same operation object is passed to every save made from this form instance.
            var operation = new StockOperation();
            Button(Actions, NativeLanguage.Text("Enregistrer le brouillon"), delegate
            {
                Run(async delegate
                {
                    // Lines are read at click time. Each quantity goes through Count with 1 as the
                    // last argument, whereas receipts pass 0.
                    var orderLines = lines.Select(l => new { stockItemId = Choice(l.Product), quantity = Count(l.Quantity, NativeLanguage.Text("Indiquez une quantité positive."), 1) }).ToList();
                    // Creating posts to the collection path, while editing targets the order's own
                    // path. requestId and replenishment are passed through unchanged, and Dirty is
                    // cleared before the page moves to the saved order's details.
                    DayRow saved = await WriteStockOperation(creating ? "stock/purchase-orders" : "stock/purchase-orders/" + Segment(order.Id), new { providerId = Choice(provider), expectedAt = Iso(expected), notes = Optional(notes.Text), requestId, replenishment, lines = orderLines }, operation);
                    Dirty = false;
                    await OrderDetails(saved.Id);
                });
            }, true, false);
        }

        void CancelOrder(DayRow order, TextBox reason)
        {
            // Declining the confirmation returns before any request is made.
            if (!Confirm(NativeLanguage.Text("Annuler la commande"), NativeLanguage.Text("Confirmer l’annulation de ") + order.Text("reference") + " ?")) return;
            Run(async delegate
            {
                await Write(HttpMethod.Post, "stock/purchase-orders/" + Segment(order.Id) + "/cancel", new { reason = Optional(reason.Text) });
                await OrderDetails(order.Id);
            });
        }

        /// <summary>
        /// Collects one entry per receipt field that has something to record, then sends them all
        /// in a single write.
        /// </summary>
        async Task ReceiveOrder(DayRow order, List<ReceiptForm> fields, StockOperation operation)
        {
            var received = new List<object>();
            foreach (var field in fields)
            {
                int count = Count(field.Quantity, NativeLanguage.Text("Renseignez une quantité reçue entière et positive ou nulle."), 0);
                // Lines left at zero with no lots are skipped, so untouched lines are not sent.
                if (count == 0 && field.Lots.Count == 0) continue;
                // For example, with remainingQuantity 5, a count of 6 fails here.
                Require(count <= field.Line.Number("remainingQuantity"), NativeLanguage.Text("La quantité reçue dépasse le reste à recevoir."));
                var lots = field.Lots.Select(lot => new { lotNumber = lot.Number.Text.Trim(), quantity = Count(lot.Quantity, NativeLanguage.Text("Indiquez une quantité positive pour chaque lot."), 1), expiresOn = Iso(lot.Expiry) }).ToArray();
                Require(lots.All(lot => lot.lotNumber != ""), NativeLanguage.Text("Indiquez le numéro de chaque lot."));
                // Lots are optional, but when present their total must equal count: 4 and 6 pass
                // for a count of 10, while 4 and 5 fail. Each quantity is summed as long so that
                // large entries cannot overflow int.
                Require(lots.Length == 0 || lots.Sum(lot => (long)lot.quantity) == count, NativeLanguage.Text("Le total des lots doit correspondre à la quantité reçue."));
                received.Add(new { orderItemId = field.Line.Id, quantity = count, lots });
            }
            Require(received.Count > 0, NativeLanguage.Text("Renseignez la quantité d’au moins un article."));
            await WriteStockOperation("stock/purchase-orders/" + Segment(order.Id) + "/receive", new { lines = received }, operation);
            Dirty = false;
            // The screen is reset before the order details are loaded into it.
            Screen(NativeLanguage.Text("Réception enregistrée"), delegate { Run(Orders); }, NativeLanguage.Text("Commandes"), null);
            await OrderDetails(order.Id);
        }

        /// <summary>
        /// The new lot starts with quantity "1" and its number limited to 120 characters. Dirty is
        /// set at once because adding a lot changes the form even before anything is typed.
        /// </summary>
        void AddLot(ReceiptForm entry, StackPanel lots)
        {
            var row = new StackPanel { Margin = new Thickness(8, 4, 0, 5) };
            var lot = new LotForm { Number = Input(row, NativeLanguage.Text("Numéro de lot"), "", false), Quantity = Input(row, NativeLanguage.Text("Quantité du lot"), "1", false), Expiry = Date(row, NativeLanguage.Text("Péremption (facultative)"), "") };
            lot.Number.MaxLength = 120;
            entry.Lots.Add(lot);
            lots.Children.Add(row);
            Track(lot.Number, lot.Quantity, lot.Expiry);
            Dirty = true;
            Button(row, NativeLanguage.Text("Retirer le lot"), delegate
            {
                entry.Lots.Remove(lot);
                lots.Children.Remove(row);
                Dirty = true;
            }, false, true);
        }

        /// <summary>
        /// Cells are the product name, the quantity, the unit price formatted in the receipt's
        /// currency, and the lots joined as "number × quantity" pairs separated by commas.
        /// </summary>
        static object[] ReceiptLineCells(DayRow receipt, DayRow line)
        {
            return new object[] { line.Text("productName"), line.Number("quantity"), Money(line.Text("unitPrice"), receipt.Text("currency")), string.Join(", ", Items(line, "lots").Select(l => l.Text("lotNumber") + " × " + l.Text("quantity"))) };
        }

        async Task PrepareExpense(DayRow order, DayRow receipt, TextBox amount, DatePicker date)
        {
            string price = Price(amount);
            // The price string from Price must parse as greater than zero under the invariant
            // culture, and a date must be chosen, before the user is asked to confirm.
            Require(price != null && decimal.Parse(price, CultureInfo.InvariantCulture) > 0 && Iso(date) != null, NativeLanguage.Text("Renseignez le montant et la date."));
            if (!Confirm(NativeLanguage.Text("Préparer la dépense"), NativeLanguage.Text("Créer un brouillon de dépense pour cette réception ?"))) return;
            // The expense is created with draft set, scoped to this receipt under its order.
            await Write(HttpMethod.Post, "stock/purchase-orders/" + Segment(order.Id) + "/receipts/" + Segment(receipt.Id) + "/expense", new { draft = true, amount = price, date = Iso(date) });
            await OrderDetails(order.Id);
        }

        async Task<List<DayRow>> ReadList(string path)
        {
            return DayRow.List(await Read(path));
        }

        async Task<DayRow> ReadOne(string path)
        {
            return new DayRow(await Read(path));
        }
    }
}
