/*
 * Loads an embedded JSON catalogue of document families, themes and certificate fields once, and
 * offers helpers that read and write dotted keys in nested dictionaries, layer saved settings over
 * seeds, and copy inherited practice identity into a document's settings. DocumentPaperTheme turns
 * such a resolved settings dictionary into a FlowDocument: its constructor picks a layout and
 * brushes, Begin creates the page with practice header and title band, AddSubject adds an optional
 * subject line, and Finish adds the footer to the same page. IdentityColorPicker is a button that
 * shows a swatch and hex code and opens the Windows Forms colour dialog, owned by the WPF window
 * that hosts the button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Web.Script.Serialization;

namespace CyteRel.Native
{
    /// <summary>Embedded catalogue and document styles.</summary>
    internal static class DocumentStudio
    {
        /// <summary>
        /// Deserialized when the class is first used; every static property below reads this one
        /// instance, so the catalogue is not reread afterwards.
        /// </summary>
        private static readonly Resource resource = Load();

        /// <summary>
        /// Target shape for the JSON resource; the serializer fills these properties by matching
        /// them to the JSON's top-level keys.
        /// </summary>
        internal sealed class Resource
        {
            public Dictionary<string, StudioFamily> families { get; set; }
            public Dictionary<string, string>[] catalog { get; set; }
            public Dictionary<string, string>[] themes { get; set; }
            public Dictionary<string, string> certificateFields { get; set; }
        }

        internal static Dictionary<string, StudioFamily> Families { get { return resource.families; } }
        internal static Dictionary<string, string>[] Catalog { get { return resource.catalog; } }
        internal static Dictionary<string, string>[] Themes { get { return resource.themes; } }
        internal static Dictionary<string, string> CertificateFields { get { return resource.certificateFields; } }

        /// <summary>
        /// Reads the whole manifest resource as text before deserializing it into a Resource in one
        /// call.
        /// </summary>
        private static Resource Load()
        {
            using (System.IO.Stream stream = typeof(DocumentStudio).Assembly.GetManifestResourceStream("CyteRel.DocumentCatalog.fr.json"))
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                return new JavaScriptSerializer().Deserialize<Resource>(reader.ReadToEnd());
        }

        /// <summary>
        /// Practice identity keys: Resolve copies these from the practice defaults when a document
        /// inherits identity, and PageIdentity keeps them when building a page's identity.
        /// </summary>
        internal static readonly string[] Identity = { "practiceName", "practiceAddress", "practiceCity", "practicePhone", "practiceEmail", "logoUrl", "logoPosition", "primaryColor", "accentColor", "textColor" };

        /// <summary>
        /// Any kind not listed here, such as "statistics" or "general", gets the report
        /// description.
        /// </summary>
        internal static string Description(string kind)
        {
            switch (kind)
            {
                case "patient": return "Export du dossier, transmission confrère, assurance et synthèse.";
                case "medical-certificate": return "Huit certificats, de la présence en consultation au certificat personnalisé.";
                case "odontogram": return "Schéma dentaire, explications et prochaines étapes.";
                case "patient-creation-form": return "Champs et signature du formulaire d’accueil.";
                default: return "Période, indicateurs et couleurs du rapport.";
            }
        }

        /// <summary>
        /// Unlisted kinds, including "general" and "invoice", get the pencil glyph.
        /// </summary>
        internal static string Glyph(string kind)
        {
            switch (kind)
            {
                case "patient": return "▤";
                case "medical-certificate": return "✚";
                case "statistics": return "▥";
                case "odontogram": return "◈";
                default: return "✎";
            }
        }

        /// <summary>
        /// A family from the catalogue wins; otherwise a fallback is built. "general" becomes the
        /// practice-wide document defaults, saved with PUT and keyed by "template"; any other kind
        /// becomes a billing configuration posted with the kind as the type query value, titled
        /// "Factures" only for "invoice" and "Devis" otherwise. Content fields with dotted keys
        /// such as "note.title" are later read and written through Get and Set.
        /// </summary>
        internal static StudioFamily Family(string kind)
        {
            if (Families.ContainsKey(kind)) return Families[kind];
            bool practice = kind == "general";
            Dictionary<string, object> seed = new Dictionary<string, object> {
                { "selectedTemplate", "modern" }, { "template", "modern" }, { "pageFormat", "A4" },
                { "primaryColor", "#35A28B" }, { "accentColor", "#003C57" }, { "textColor", "#243746" }, { "logoPosition", "left" } };
            if (!practice)
            {
                // Non-practice seeds also carry their kind and QR and practice-colour defaults,
                // which DocumentPaperTheme reads through Flag and Text.
                seed["type"] = kind; seed["includeQr"] = false; seed["qrPosition"] = "right"; seed["includePracticeColor"] = true;
            }
            return new StudioFamily {
                title = practice ? "Style des documents" : (kind == "invoice" ? "Factures" : "Devis"),
                path = practice ? "practice-configurations/document-defaults" : "practices/me/billing-configuration?type=" + kind,
                method = practice ? "PUT" : "POST", templateField = practice ? "template" : "selectedTemplate",
                seeds = new Dictionary<string, Dictionary<string, object>> { { "default", seed } },
                content = practice
                    ? new[] { new StudioField("footerText", "Pied de page", "textarea") }
                    : new[] { new StudioField("includePracticeColor", "Utiliser les couleurs du cabinet", "toggle"), new StudioField("includeQr", "Afficher le QR code", "toggle"), new StudioField("qrPosition", "Position du QR code", "select") { options = new[] { "left", "center", "right" } }, new StudioField("note.title", "Titre de la note", "text"), new StudioField("note.description", "Note", "textarea"), new StudioField("footer.title", "Titre du pied de page", "text"), new StudioField("footer.description", "Pied de page", "textarea") }
            };
        }

        /// <summary>
        /// Without an access profile or the PRACTICE_VIEW right this returns an empty dictionary
        /// and makes no request.
        /// </summary>
        internal static async Task<Dictionary<string, object>> PracticeStyle(ClinicApi api, DayProfile access, CancellationToken token)
        {
            if (access == null || !access.Can("PRACTICE_VIEW")) return new Dictionary<string, object>();
            DayRow row = new DayRow(await api.DashboardReadAsync("practice-configurations/document-defaults", token));
            // Checked after the await so a cancellation that arrives while the request is in
            // flight surfaces as an exception rather than a result.
            token.ThrowIfCancellationRequested();
            // Only the "value" member is kept; if it is missing or not an object the caller gets
            // an empty dictionary.
            return Map(row.Get("value"));
        }
        /// <summary>
        /// Keys absent from the defaults are left out rather than set to null, so a later merge
        /// keeps its own values for them.
        /// </summary>
        internal static Dictionary<string, object> PageIdentity(Dictionary<string, object> defaults)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (string key in Identity.Concat(new[] { "template", "pageFormat", "footerText" }))
                if (defaults.ContainsKey(key)) result[key] = defaults[key];
            return result;
        }
        /// <summary>
        /// Returns a shallow copy of a dictionary value, so callers can add keys without touching
        /// the source; null or any non-dictionary value yields an empty dictionary.
        /// </summary>
        internal static Dictionary<string, object> Map(object value)
        {
            return value is IDictionary<string, object> ? new Dictionary<string, object>((IDictionary<string, object>)value) : new Dictionary<string, object>();
        }
        /// <summary>
        /// The look a document is stored with, fixed when it is written so that it prints the same
        /// later: the chosen template over the practice's presentation, as
        /// PrescriptionPresentation.Snapshot builds it; a snapshot left with the default title
        /// takes the given one.
        /// </summary>
        internal static Dictionary<string, object> StableSnapshot(Dictionary<string, object> template, Dictionary<string, object> presentation, string title)
        {
            Dictionary<string, object> snapshot = PrescriptionPresentation.Snapshot(new DayRow(presentation), template == null ? null : new DayRow(template));
            // A snapshot still carrying the title produced for no input counts as untitled and
            // takes the caller's title instead.
            if (Equals(snapshot["title"], PrescriptionPresentation.Title(null))) snapshot["title"] = title;
            return snapshot;
        }
        /// <summary>
        /// Splits only at the first dot and recurses: "note.title" looks up "note", turns its value
        /// into a dictionary through Map, then looks up "title". A missing segment or a
        /// non-dictionary value along the way gives null.
        /// </summary>
        internal static object Get(IDictionary<string, object> data, string key)
        {
            object value; string[] parts = key.Split(new[] { '.' }, 2);
            if (!data.TryGetValue(parts[0], out value)) return null;
            return parts.Length == 1 ? value : Get(Map(value), parts[1]);
        }
        /// <summary>
        /// Nested writes go into a copy of the child, which is then stored back, so missing levels
        /// are created. For example, Set(d, "footer.title", "X") with no "footer" stores {"title":
        /// "X"} under "footer"; a non-dictionary value already there is replaced.
        /// </summary>
        internal static void Set(IDictionary<string, object> data, string key, object value)
        {
            string[] parts = key.Split(new[] { '.' }, 2);
            if (parts.Length == 1) data[key] = value;
            else { Dictionary<string, object> child = Map(Get(data, parts[0])); Set(child, parts[1], value); data[parts[0]] = child; }
        }
        internal static string Text(IDictionary<string, object> data, string key, string fallback = "")
        {
            // A missing key gives null, which converts to an empty string and so falls back like
            // whitespace.
            string value = Convert.ToString(Get(data, key));
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
        internal static bool Flag(IDictionary<string, object> data, string key, bool fallback = false)
        {
            // Only a stored boolean counts; a string such as "true" or a number returns the
            // fallback.
            bool? value = Get(data, key) as bool?;
            return value.HasValue ? value.Value : fallback;
        }
        /// <summary>Saved values override the seed; document option colours and page format override both.</summary>
        internal static Dictionary<string, object> Merge(Dictionary<string, object> seed, Dictionary<string, object> saved)
        {
            Dictionary<string, object> result = Map(seed);
            // Null saved values never overwrite a seed value.
            foreach (KeyValuePair<string, object> item in saved) if (item.Value != null) result[item.Key] = item.Value;
            // With no saved document options, inheritance is switched on only when nothing at all
            // is saved. A new family therefore follows the practice, while a stored family without
            // options keeps its own theme and identity.
            if (Get(saved, "documentOptions") == null)
                result["documentOptions"] = new Dictionary<string, object> { { "inheritTheme", saved.Count == 0 }, { "inheritIdentity", saved.Count == 0 } };
            // Option colours and page format are lifted to the top level last, so they beat both
            // seed and saved values. For example, saved {"primaryColor": "#222222",
            // "documentOptions": {"primaryColor": "#111111"}} resolves to "#111111".
            foreach (string key in new[] { "primaryColor", "accentColor", "textColor", "pageFormat" })
            {
                object current = Get(result, "documentOptions." + key);
                if (current != null) result[key] = current;
            }
            return result;
        }
        /// <summary>
        /// The template field differs by family ("template" or "selectedTemplate"), so the
        /// inherited practice template, "modern" when none is set, is written under the name the
        /// caller passes.
        /// </summary>
        internal static Dictionary<string, object> Resolve(Dictionary<string, object> data, Dictionary<string, object> defaults, string templateField)
        {
            Dictionary<string, object> result = Map(data);
            if (Flag(data, "documentOptions.inheritTheme")) result[templateField] = Text(defaults, "template", "modern");
            if (Flag(data, "documentOptions.inheritIdentity"))
                foreach (string key in Identity) if (defaults.ContainsKey(key)) result[key] = defaults[key];
            return result;
        }
        internal static SolidColorBrush Ink(string value, string fallback)
        {
            // An invalid value falls back; the fallback itself is not validated and must be a
            // colour string the converter can parse.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(PrescriptionPresentation.ValidColor(value) ? value : fallback));
        }
    }

    /// <summary>One visual language rendered as a flow document page.</summary>
    internal class DocumentPaperTheme
    {
        /// <summary>
        /// A key that exists in Layouts, since the constructor replaces unknown names with
        /// "modern".
        /// </summary>
        protected readonly string theme;
        protected readonly Dictionary<string, object> config;
        protected readonly SolidColorBrush primary, accent, ink, tint;
        /// <summary>
        /// Vertical spacing, in device-independent units, used around the title band and subject.
        /// </summary>
        protected readonly double gap;

        internal DocumentPaperTheme(Dictionary<string, object> config, string themeField = "template")
        {
            this.config = config;
            string requested = DocumentStudio.Text(config, themeField, "modern");
            theme = Layouts.ContainsKey(requested) ? requested : "modern";
            Layout layout = Layouts[theme];
            // Practice colours are used unless the settings explicitly disable them; passing an
            // empty string then forces the layout's own primary and accent.
            bool practiceColor = DocumentStudio.Flag(config, "includePracticeColor", true);
            primary = DocumentStudio.Ink(practiceColor ? DocumentStudio.Text(config, "primaryColor", "") : "", layout.Primary);
            accent = DocumentStudio.Ink(practiceColor ? DocumentStudio.Text(config, "accentColor", "") : "", layout.Accent);
            ink = DocumentStudio.Ink(DocumentStudio.Text(config, "textColor", ""), "#243746");
            Color paper = primary.Color;
            // Pale background derived from the primary colour, used by the modern band and the
            // dental subject.
            tint = new SolidColorBrush(Color.FromRgb(Tint(paper.R), Tint(paper.G), Tint(paper.B)));
            // Compact density tightens spacing to 10; any other value, or none, gives 17.
            gap = DocumentStudio.Text(config, "documentOptions.density", "") == "compact" ? 10 : 17;
        }

        /// <summary>
        /// Keeps 13% of the channel's distance from white. For example, 39 becomes 255 − 216 × 0.13
        /// = 226.92, which the cast truncates to 226.
        /// </summary>
        private static byte Tint(byte channel) { return (byte)(255 - (255 - channel) * 0.13); }
        /// <summary>
        /// Converts an sRGB channel to linear light, as relative luminance requires, with a
        /// straight segment for the darkest values.
        /// </summary>
        private static double Linear(byte channel)
        {
            double value = channel / 255.0;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        /// <summary>Picks white type for dark fills and black type for bright fills, by relative luminance.</summary>
        protected static Brush On(SolidColorBrush fill)
        {
            Color color = fill.Color;
            double luminance = 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
            // For example, a white fill has luminance 1 and gets black type, while black has 0 and
            // gets white.
            return luminance <= 0.179 ? Brushes.White : Brushes.Black;
        }
        protected static Paragraph Text(string value, double size, Brush color, bool bold = false)
        {
            // Margins are zeroed so spacing comes only from the Sections and margins set by
            // callers; bold means SemiBold.
            return new Paragraph(new Run(value)) { Margin = new Thickness(0), Foreground = color, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        }
        protected static Table Columns(params double[] weights)
        {
            Table table = new Table { CellSpacing = 0, Margin = new Thickness(0), Padding = new Thickness(0) };
            // Star widths share the row in proportion: Columns(3, 2) gives the two cells 60% and
            // 40%.
            foreach (double weight in weights) table.Columns.Add(new TableColumn { Width = new GridLength(weight, GridUnitType.Star) });
            // A single row group is created because Row always appends to the first one.
            table.RowGroups.Add(new TableRowGroup());
            return table;
        }
        protected static void Row(Table table, params TableCell[] cells)
        {
            TableRow row = new TableRow();
            foreach (TableCell cell in cells) row.Cells.Add(cell);
            table.RowGroups[0].Rows.Add(row);
        }
        /// <summary>
        /// Alignment is set on the paragraph, which the cell then holds.
        /// </summary>
        protected static TableCell Cell(Paragraph text, Thickness padding, bool right = false) { text.TextAlignment = right ? TextAlignment.Right : TextAlignment.Left; return new TableCell(text) { Padding = padding }; }
        private void AddHeading(FlowDocument page, string title, string reference)
        {
            // Only the professional theme fills the band, so its heading ink is chosen by contrast
            // with the accent; classic and elegant centre the heading, and elegant uses a larger,
            // italic, non-bold title.
            bool filled = theme == "professional", centered = theme == "classic" || theme == "elegant";
            Brush headingInk = filled ? On(accent) : accent;
            Paragraph heading = Text(title, theme == "elegant" ? 43 : 36, headingInk, theme != "elegant");
            heading.TextAlignment = centered ? TextAlignment.Center : TextAlignment.Left;
            if (theme == "elegant") heading.FontStyle = FontStyles.Italic;
            // Applied after the theme defaults so the configured title style can override them.
            StudioPaper.ApplyTitleStyle(heading, config);
            // Minimal and elegant take no case here, so their band has neither background nor
            // border.
            Section band = new Section { Margin = new Thickness(0, gap, 0, gap), BorderBrush = primary }; switch (theme)
            {
                case "professional": band.Background = accent; band.Padding = new Thickness(20, gap, 20, gap); break;
                case "modern": band.Background = tint; band.BorderThickness = new Thickness(0, 4, 0, 0); band.Padding = new Thickness(18, gap, 18, gap); break;
                case "classic": band.BorderThickness = new Thickness(0, 1, 0, 1); band.Padding = new Thickness(0, 10, 0, 10); break;
                case "dental": band.BorderThickness = new Thickness(5, 0, 0, 0); band.Padding = new Thickness(16, 2, 0, 3); break;
            } bool sideReference = (filled || theme == "modern") && !string.IsNullOrWhiteSpace(reference) && DocumentStudio.Text(config, "documentOptions.titleStyle.align", "") == "";
            if (sideReference)
            {
                Table side = Columns(3, 2);
                TableCell cell = Cell(Text("RÉFÉRENCE", 11, headingInk, true), new Thickness(6, 2, 0, 0), true);
                Paragraph value = Text(reference, 15, headingInk); value.TextAlignment = TextAlignment.Right; cell.Blocks.Add(value);
                Row(side, Cell(heading, new Thickness(0)), cell); band.Blocks.Add(side);
            }
            else band.Blocks.Add(heading);
            // Otherwise a non-blank reference appears under the heading as "N° …" with the
            // heading's alignment.
            if (!sideReference && !string.IsNullOrWhiteSpace(reference)) { Paragraph sub = Text("N° " + reference, 13, headingInk); sub.Margin = new Thickness(0, 3, 0, 0); sub.TextAlignment = heading.TextAlignment; band.Blocks.Add(sub); }
            // Elegant ends the band with a short centred rule in the primary colour.
            if (theme == "elegant") band.Blocks.Add(new BlockUIContainer(new System.Windows.Controls.Border { Width = 45, Height = 2, Background = primary, Margin = new Thickness(0, 9, 0, 0), HorizontalAlignment = HorizontalAlignment.Center }));
            page.Blocks.Add(band);
        }
        internal FlowDocument Begin(string title, string reference = null)
        {
            // Classic and elegant pass true to AddPractice; the header is added before the heading
            // so it sits above the title band.
            FlowDocument page = StudioPaper.CreatePage(config, theme, ink); bool left = theme == "classic" || theme == "elegant";
            // The logo box is 46% of the content width and 13.5% of the content height; a content
            // width of 600 gives a 276-wide box.
            Size logo = new Size((page.PageWidth - page.PagePadding.Left - page.PagePadding.Right) * 0.46, (page.PageHeight - page.PagePadding.Top - page.PagePadding.Bottom) * 0.135);
            StudioPaper.AddPractice(page, config, left, accent, ink, logo); AddHeading(page, title, reference); return page;
        }
        internal void AddSubject(FlowDocument page, string subject)
        {
            // A blank subject adds nothing, leaving no empty paragraph or extra spacing.
            if (string.IsNullOrWhiteSpace(subject)) return;
            Paragraph paragraph = Text(subject, 16, accent, true); paragraph.Margin = new Thickness(0, 0, 0, gap);
            if (theme == "dental") { paragraph.Background = tint; paragraph.Padding = new Thickness(13, 7, 13, 8); }
            page.Blocks.Add(paragraph);
        }
        /// <summary>
        /// Uses the same config and brushes as Begin, so it belongs to the page Begin returned.
        /// </summary>
        internal void Finish(FlowDocument page) { StudioPaper.AddFooter(page, config, primary, ink); }
        /// <summary>
        /// Name and Detail describe the layout; Primary and Accent are the colours used when
        /// practice colours are off or invalid.
        /// </summary>
        internal sealed class Layout { internal readonly string Name, Detail, Primary, Accent; internal Layout(string name, string detail, string primary, string accent) { Name = name; Detail = detail; Primary = primary; Accent = accent; } }
        /// <summary>
        /// The keys are the theme values the constructor accepts.
        /// </summary>
        internal static readonly Dictionary<string, Layout> Layouts = new Dictionary<string, Layout> {
            { "modern", new Layout("Horizon", "Bandeau teinté et solde en cartouche", "#278479", "#184C49") },
            { "classic", new Layout("Papier à en-tête", "Composition centrée et doubles filets", "#9D845B", "#433C35") },
            { "minimal", new Layout("Ligne claire", "Typographie aérée et traits fins", "#74818A", "#283441") },
            { "dental", new Layout("Clinique", "Marge colorée et encadré patient", "#427FAE", "#214563") },
            { "elegant", new Layout("Signature", "Titre en italique et total en retrait", "#996E83", "#593649") },
            { "professional", new Layout("Registre", "En-tête plein et tableau contrasté", "#537499", "#293E57") } };
    }
    /// <summary>Button that shows the selected color and opens the standard color dialog.</summary>
    public sealed class IdentityColorPicker : Button, System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Stored without alpha, as the SelectedColor setter rebuilds it from RGB only.
        /// </summary>
        private Color selected = Colors.Black;
        private readonly System.Windows.Controls.Border swatch;
        private readonly System.Windows.Controls.TextBlock code;
        /// <summary>
        /// Raised only when the RGB value really changes.
        /// </summary>
        internal event Action ValueChanged;

        public IdentityColorPicker()
        {
            // Links the button to the application's Button style, which an implicit style keyed by
            // the Button type would not reach in this subclass.
            SetResourceReference(StyleProperty, typeof(Button));
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Padding = new Thickness(8, 4, 8, 4);
            MinHeight = 37;
            System.Windows.Controls.DockPanel panel = new System.Windows.Controls.DockPanel();
            swatch = new System.Windows.Controls.Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, Background = Brushes.Black, Margin = new Thickness(0, 0, 8, 0) };
            panel.Children.Add(swatch);
            System.Windows.Controls.TextBlock arrow = new System.Windows.Controls.TextBlock { Text = "▾", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0) };
            System.Windows.Controls.DockPanel.SetDock(arrow, System.Windows.Controls.Dock.Right);
            panel.Children.Add(arrow);
            // Starts as "#000000", matching the black swatch and initial selection.
            code = new System.Windows.Controls.TextBlock { Text = Hex, FontSize = 13, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(code); Content = panel;
            ToolTip = NativeLanguage.Text("Choisir une couleur");
            Click += Choose;
        }

        /// <summary>
        /// Lets the Windows Forms dialog be owned by the WPF window containing the button; outside
        /// a window it returns a zero handle.
        /// </summary>
        IntPtr System.Windows.Forms.IWin32Window.Handle
        {
            get
            {
                Window owner = Window.GetWindow(this);
                return owner == null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(owner).Handle;
            }
        }
        internal Color SelectedColor
        {
            get { return selected; }
            set
            {
                // Alpha is dropped, so colours differing only in transparency compare equal and
                // raise no change.
                Color next = Color.FromRgb(value.R, value.G, value.B);
                if (next == selected) return;
                selected = next; swatch.Background = new SolidColorBrush(selected); code.Text = Hex;
                // Exposes the hex code to accessibility clients as the item status.
                System.Windows.Automation.AutomationProperties.SetItemStatus(this, Hex);
                if (ValueChanged != null) ValueChanged();
            }
        }
        internal string Hex
        {
            get { return string.Format("#{0:X2}{1:X2}{2:X2}", selected.R, selected.G, selected.B); }
            // Accepts any text the WPF colour converter understands, such as "#35A28B" or a named
            // colour, and throws on text it cannot parse.
            set { SelectedColor = (Color)ColorConverter.ConvertFromString(value); }
        }
        private void Choose(object sender, RoutedEventArgs e)
        {
            // The dialog opens on the current colour, and only OK applies the choice, which then
            // passes through the setter's change check.
            using (System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, Color = System.Drawing.Color.FromArgb(selected.R, selected.G, selected.B) })
                if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                    SelectedColor = Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
        }
    }
}
