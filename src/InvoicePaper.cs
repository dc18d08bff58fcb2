/*
 * Builds WPF FlowDocument invoices and quotes whose look varies with the inherited theme string.
 * Render and Quote each create a paper from the config, open the page with Begin, add the parties
 * row, then their own amounts table, then any notes, and close with Finish. Example feeds Render a
 * sample bill. Themes switch only padding, borders, margins and brushes, while the table layout
 * comes from the shared Columns, Row and Cell helpers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace CyteRel.Native
{
    internal sealed class InvoicePaper : DocumentPaperTheme
    {
        /// <summary>
        /// Private, so instances come only from the static Quote and Render entry points.
        /// </summary>
        private InvoicePaper(Dictionary<string, object> config) : base(config, "selectedTemplate") { }

        /// <summary>
        /// Builds one row with the patient name under a label on the left and the right-aligned
        /// issue date on the right; dental adds 13 units of side padding and tints both cells, and
        /// a bottom margin of gap times 1.6 separates the row from the amounts table.
        /// </summary>
        private void AddParties(FlowDocument page, string patient, string date)
        {
            var table = Columns(3, 2);
            int pad = theme == "dental" ? 13 : 0;
            var head = new Thickness(pad, 7, pad, 8);
            var left = Cell(Text("PATIENT", 11, ink, true), head);
            left.Blocks.Add(Text(patient, 18, ink, true));
            var right = Cell(Text("DATE D’ÉMISSION", 11, ink, true), head, true);
            var issued = Text(date, 16, ink);
            issued.TextAlignment = TextAlignment.Right;
            right.Blocks.Add(issued);
            if (theme == "dental") { left.Background = tint; right.Background = tint; }
            Row(table, left, right);
            table.Margin = new Thickness(0, 0, 0, gap * 1.6);
            page.Blocks.Add(table);
        }

        private static string Money(DayRow bill, string key)
        {
            // Formats the value with two decimals in the French culture and appends the bill's
            // currency; TrimEnd drops the trailing space when the currency text is empty.
            return (bill.Number(key).ToString("N2", DayLabels.French) + " " + bill.Text("currency")).TrimEnd();
        }

        private void Headings(Table table, string[] captions)
        {
            bool branded = theme == "professional" || theme == "dental";
            var cells = new List<TableCell>();
            foreach (string caption in captions)
            {
                // The third argument is false only for the first caption, the same flag that
                // amount cells get; branded themes fill the header with accent and draw the text
                // in On(accent), while other themes use ink.
                var cell = Cell(Text(caption, 11, branded ? On(accent) : ink, true),
                    new Thickness(6, 9, 6, 9), cells.Count > 0);
                if (branded) cell.Background = accent;
                cell.BorderBrush = primary;
                // Classic headers get a rule above and below, every other theme only below.
                cell.BorderThickness = new Thickness(0, theme == "classic" ? 1 : 0, 0, 1);
                cells.Add(cell);
            }
            Row(table, cells.ToArray());
        }

        internal static FlowDocument Quote(Dictionary<string, object> config, string title, string patient, string date, string reference, IEnumerable<Dictionary<string, object>> items, string currency)
        {
            var paper = new InvoicePaper(config);
            var page = paper.Begin(title, reference); paper.AddParties(page, patient, date);
            var t = Columns(4, 1, 2, 2); paper.Headings(t, new[] { "DÉSIGNATION", "QTÉ", "PRIX UNITAIRE", "MONTANT" });
            decimal total = 0; var pad = new Thickness(6, 9, 6, 9);
            foreach (var item in items)
            {
                // Each line amount is qty times price, so 2 at 150 gives 300, which is also added
                // to total; the 0.## format shows 2 without decimals and keeps up to two for 1.5.
                var row = new DayRow(item); decimal qty = row.Number("qty"); decimal price = row.Number("price"); total += qty * price;
                Row(t,
                    Cell(Text(row.Text("name"), 15, paper.ink), pad),
                    Cell(Text(qty.ToString("0.##", DayLabels.French), 15, paper.ink), pad, true),
                    Cell(Text(DayLabels.Money(price, currency), 15, paper.ink), pad, true),
                    Cell(Text(DayLabels.Money(qty * price, currency), 15, paper.ink), pad, true));
            }
            // The caption spans the first three columns, so the total value lines up under the
            // fourth, amount, column.
            var totalCaption = Cell(Text("Total", 16, paper.accent, true), pad); totalCaption.ColumnSpan = 3;
            var totalValue = Cell(Text(DayLabels.Money(total, currency), 18, paper.accent, true), pad, true);
            foreach (var bar in new[] { totalCaption, totalValue })
            {
                bar.BorderBrush = paper.primary; bar.BorderThickness = new Thickness(0, 1, 0, 0);
                if (paper.theme == "modern" || paper.theme == "professional" || paper.theme == "dental") bar.Background = paper.tint;
            }
            Row(t, totalCaption, totalValue);
            page.Blocks.Add(t); paper.AddNotes(page); paper.Finish(page);
            return page;
        }

        private void AddNotes(FlowDocument page)
        {
            foreach (string key in new[] { "note.title", "note.description" })
            {
                // Empty or missing entries are skipped; only the title is bold.
                string text = DocumentStudio.Text(config, key, "");
                if (text.Length > 0) page.Blocks.Add(Text(text, 13, ink, key == "note.title"));
            }
        }

        private void AddCharges(FlowDocument page, DayRow bill)
        {
            bool branded = theme == "professional" || theme == "dental";
            var head = Columns(3, 2); var padding = new Thickness(6, 9, 6, 9);
            Headings(head, new[] { "DÉSIGNATION", "MONTANT" });
            var valuePad = new Thickness(6, gap, 6, gap);
            Row(head,
                Cell(Text(bill.Text("acte"), 16, ink), valuePad),
                Cell(Text(Money(bill, "montant"), 16, ink), valuePad, true));
            page.Blocks.Add(head);
            // A modern bill that has a remaining balance and is not cancelled gets the balance
            // card instead, and the early return skips the summary table below.
            if (theme == "modern" && bill.Get("remaining") != null && bill.Text("statut") != "annulée")
            {
                AddBalanceCard(page, bill);
                return;
            }
            var summary = Columns(3, 2);
            // Minimal and elegant indent the summary by 17% of the page width from the left.
            summary.Margin = new Thickness(theme == "minimal" || theme == "elegant" ? page.PageWidth * 0.17 : 0, gap, 0, gap);
            var label = Cell(Text("Total des honoraires", 16, accent, true), padding);
            var value = Cell(Text(Money(bill, "montant"), 20, accent, true), padding, true);
            foreach (var bar in new[] { label, value })
            {
                bar.BorderBrush = primary;
                bar.BorderThickness = new Thickness(0, 1, 0, theme == "classic" ? 1 : 0);
                if (theme == "modern" || branded) bar.Background = tint;
            }
            Row(summary, label, value);
            if (bill.Get("received") != null)
                Row(summary, Cell(Text("Montant réglé", 14, ink), padding), Cell(Text(Money(bill, "received"), 14, ink), padding, true));
            // A cancelled bill shows a full-width notice in place of the remaining row, even when
            // remaining is set.
            if (bill.Text("statut") == "annulée")
            {
                var cancelled = Cell(Text("Facture annulée", 16, ink, true), padding); cancelled.ColumnSpan = 2; Row(summary, cancelled);
            }
            else if (bill.Get("remaining") != null)
                Row(summary, Cell(Text("Reste à payer", 16, ink, true), padding), Cell(Text(Money(bill, "remaining"), 18, ink, true), padding, true));
            page.Blocks.Add(summary);
        }

        /// <summary>
        /// The left cell nests a table with the total and any received amount, and the right cell
        /// is an accent block with the remaining amount in large type; the only caller reaches this
        /// when remaining is present.
        /// </summary>
        private void AddBalanceCard(FlowDocument page, DayRow bill)
        {
            var spacer = Columns(3, 2); spacer.Margin = new Thickness(0, gap, 0, gap);
            var summary = Columns(3, 2);
            var point = new Thickness(0, 5, 9, 5);
            Row(summary, Cell(Text("Total des honoraires", 14, ink, true), point), Cell(Text(Money(bill, "montant"), 15, ink, true), point, true));
            if (bill.Get("received") != null)
                Row(summary, Cell(Text("Montant réglé", 14, ink), point), Cell(Text(Money(bill, "received"), 14, ink), point, true));
            var leftCell = new TableCell(summary) { Padding = new Thickness(3, 6, 10, 6) };
            var due = Cell(Text("Reste à payer", 13, On(accent), true), new Thickness(10), true);
            due.Background = accent;
            var amount = Text(Money(bill, "remaining"), 25, On(accent), true);
            amount.TextAlignment = TextAlignment.Right;
            due.Blocks.Add(amount);
            Row(spacer, leftCell, due);
            page.Blocks.Add(spacer);
        }

        internal static FlowDocument Render(Dictionary<string, object> config, string title, string patient, DayRow bill, string reference)
        {
            var paper = new InvoicePaper(config);
            // The bill's date entry is passed through PatientPaneControls.Date before it is shown
            // as the issue date.
            var page = paper.Begin(title, reference); paper.AddParties(page, patient, PatientPaneControls.Date(bill.Text("date"), null));
            paper.AddCharges(page, bill); paper.AddNotes(page); paper.Finish(page); return page;
        }

        internal static FlowDocument Example(Dictionary<string, object> config)
        {
            // The sample is consistent, since 150 received plus 300 remaining equals the 450
            // total; with no statut entry it takes the unpaid path: the balance card under modern
            // and the full summary otherwise.
            var bill = new DayRow(new Dictionary<string, object>
            {
                { "acte", "Détartrage et polissage" }, { "date", "2026-06-10" }, { "currency", "MAD" },
                { "montant", 450 }, { "received", 150 }, { "remaining", 300 }
            });
            return Render(config, StudioPaper.Title(config, "Facture"), "Alex Martin", bill, "FAC-2026-0142");
        }
    }
}
