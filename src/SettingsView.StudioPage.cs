/*
 * Builds a document-template studio inside the settings view. Open reads the stored template for
 * one document kind and variant, lays it over the family's seed values, and places an editing
 * column beside a paginated preview. The handlers on a shared DocumentStudioState turn each edit
 * into redrawn preview content, and saving writes the resolved values back to where they were
 * read. ExportPdf and PrintDocument output the example document built from the current values.
 * SaveDocumentCatalog stores which patient documents are switched off, merging the changes into a
 * freshly read copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace CyteRel.Native
{
    public sealed partial class SettingsView : CabinetPage
    {
        /// <summary>
        /// Called on first display, from each variant button, and again after a save, so every call
        /// rebuilds the whole studio from the stored data.
        /// </summary>
        async Task Open(string kind, string variant)
        {
            StudioFamily family = DocumentStudio.Family(kind);
            // A null variant takes the first seed key, so the family needs at least one seed; on
            // an empty seed set First throws.
            variant = variant ?? family.seeds.Keys.First();
            string path = family.PathFor(variant);
            var stored = family.Extract(await Read(path), variant);
            // Quotes count as invoices here, so both need the billing permission and both get the
            // signature picker.
            bool general = kind == "general", invoice = kind == "invoice" || kind == "quote";
            // The general document serves as its own defaults and reuses what was just read. Every
            // other kind makes a second read for the practice-wide document defaults.
            Dictionary<string, object> defaults = general ? stored : DocumentStudio.Map(new DayRow(await Read("practice-configurations/document-defaults")).Get("value"));
            // Stored values are laid over the variant's seed. The general document drops
            // documentOptions because it has none of the inherit toggles that use that key.
            var draft = DocumentStudio.Merge(family.seeds[variant], stored);
            if (general) draft.Remove("documentOptions");
            // The baseline is built from the draft as opened, before any edit touches it.
            var baseline = DocumentStudio.Map(draft);
            bool canEdit = Can(invoice ? "BILLING_MANAGE" : "PRACTICE_MANAGE");
            // The studio's state, which its handlers below share.
            var studio = new DocumentStudioState { view = this, kind = kind, variant = variant, family = family, path = path, general = general, defaults = defaults, draft = draft, baseline = baseline };

            Screen(NativeLanguage.Text(family.title), Documents, NativeLanguage.Text("Centre de documents"));
            // The variant buttons appear only when the family has two or more seeds.
            if (family.seeds.Count > 1)
            {
                var variants = new WrapPanel(); Body.Children.Add(variants);
                foreach (var item in DocumentStudio.Catalog.Where(studio.MatchesKind))
                {
                    string key = item["variant"];
                    // Each button reopens the studio with its own catalog variant. The button for
                    // the current variant is passed key == variant and, on the next line, ignores
                    // clicks.
                    var button = Button(variants, NativeLanguage.Text(item["label"]), () => Go(() => Run(() => Open(kind, key))), key == variant);
                    if (key == variant) button.IsHitTestVisible = false;
                }
            }

            // The layout has two equal columns and two auto-height rows. The edit column goes in
            // first, and the preview card is added after it.
            var layout = studio.layout = new Grid(); Body.Children.Add(layout);
            layout.ColumnDefinitions.Add(new ColumnDefinition());
            layout.ColumnDefinitions.Add(new ColumnDefinition());
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackPanel edit = studio.edit = new StackPanel { IsEnabled = canEdit };
            layout.Children.Add(edit);
            var previewCard = Card(layout, NativeLanguage.Text("Aperçu du document"));
            previewCard.Children.Add(Label(NativeLanguage.Text("Données d’exemple"), 12, false, true));
            // The card's parent container is kept so that the studio's layout handler can move the
            // whole preview frame.
            FrameworkElement frame = studio.frame = (FrameworkElement)previewCard.Parent; frame.VerticalAlignment = VerticalAlignment.Top;
            var page = studio.page = new DocumentPageView { PageNumber = 0, FlowDirection = FlowDirection.LeftToRight };
            // The Viewbox scales the page uniformly so that the preview never exceeds 510 units of
            // height.
            var plate = studio.plate = new Viewbox { Child = page, MaxHeight = 510, Stretch = Stretch.Uniform, Margin = new Thickness(7) };
            previewCard.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(227, 233, 235)), Child = plate, Padding = new Thickness(8), CornerRadius = new CornerRadius(6) });
            AutomationProperties.SetName(page, NativeLanguage.Text("Aperçu du document"));

            WrapPanel pages = studio.pages = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
            TextBlock pageCount = studio.pageCount = Label("", 12, false, true);
            pageCount.VerticalAlignment = VerticalAlignment.Center;
            // The pager, the layout and the preview are the studio's handlers; previous and next
            // exist before refresh first calls updatePages.
            studio.updatePages = studio.UpdatePageNavigation;
            studio.previous = Button(pages, NativeLanguage.Text("Précédente"), studio.ShowPreviousPage, false, true);
            pages.Children.Add(pageCount);
            studio.next = Button(pages, NativeLanguage.Text("Suivante"), studio.ShowNextPage, false, true);
            previewCard.Children.Add(pages);

            // The odontogram opens with the preview enlarged, and the toggle button's label
            // reflects whichever mode is current.
            studio.enlarged = kind == "odontogram";
            studio.fitPreview = studio.FitPreviewLayout;
            layout.SizeChanged += studio.LayoutSizeChanged;
            studio.previewSize = Button(Actions, NativeLanguage.Text(studio.enlarged ? "Afficher côte à côte" : "Agrandir l’aperçu"), studio.TogglePreviewSize);
            // Called once here so the layout is arranged before the first SizeChanged event
            // arrives.
            studio.fitPreview();

            // The preview renders resolved(): the draft, resolved against the practice defaults
            // for every document but the general one; each edit records its key, marks the page
            // dirty and redraws the preview.
            var changed = studio.changed = new HashSet<string>();
            Func<Dictionary<string, object>> resolved = studio.resolved = studio.ResolveValues;
            Action refresh = studio.refresh = studio.RefreshPreview;
            Action<string, object> update = studio.update = studio.UpdateValue;

            // The template in use comes from the resolved values and falls back to "modern".
            string current = DocumentStudio.Text(resolved(), family.templateField, "modern");
            var tabs = studio.tabs = new WrapPanel(); edit.Children.Add(tabs);
            var sections = studio.sections = new Dictionary<string, FrameworkElement>();
            Action<string> switchTab = studio.switchTab = studio.ShowTab;
            // A tab shows or hides the whole card around its panel.
            Action<string, StackPanel> addTab = (title, panel) => { sections[title] = (FrameworkElement)panel.Parent; var button = Button(tabs, NativeLanguage.Text(title), () => switchTab(title), false, true); button.FontWeight = FontWeights.SemiBold; };
            var style = studio.style = Card(edit, NativeLanguage.Text(general ? "Thème général" : "Modèle"));
            // The general theme has no inherit toggle, so inherit stays null there and setMode is
            // never attached.
            var inherit = studio.inherit = general ? null : Toggle(style, NativeLanguage.Text("Utiliser le thème du cabinet"), DocumentStudio.Flag(draft, "documentOptions.inheritTheme", false));
            // Each thumbnail is the example document drawn in its own theme.
            var gallery = studio.gallery = new DocumentThemeGallery(current, value => update(family.templateField, value), item => { var sample = DocumentStudio.Map(resolved()); sample[family.templateField] = item; return StudioPaper.Example(kind, family, variant, sample); }, kind == "invoice");
            style.Children.Add(gallery);
            // This runs only for non-general kinds, so Enabled is always true here. The gallery
            // then re-selects from the resolved values, with current as the fallback.
            RoutedEventHandler setMode = (sender, args) => { update("documentOptions.inheritTheme", inherit.IsChecked == true); gallery.Enabled = !general; if (gallery.Enabled) gallery.Update(DocumentStudio.Text(resolved(), family.templateField, current)); else gallery.Draw(); };
            if (inherit != null) { inherit.Checked += setMode; inherit.Unchecked += setMode; }
            gallery.Draw();
            // The gallery is redrawn each time the Modèle card becomes visible, for example after
            // switching tabs.
            style.IsVisibleChanged += (sender, args) => { if (style.IsVisible) { gallery.Enabled = !general; gallery.Draw(); } };
            addTab("Modèle", style);

            var identity = Card(edit, NativeLanguage.Text("Identité et couleurs"));
            addTab("Identité", identity);
            var custom = studio.custom = new StackPanel();
            if (!general)
            {
                var follow = Toggle(identity, NativeLanguage.Text("Utiliser l’identité du cabinet"), DocumentStudio.Flag(draft, "documentOptions.inheritIdentity", false));
                // When following the practice identity, each identity key found in the defaults
                // replaces the draft's value before the inputs are built. Keys missing from the
                // defaults keep the draft's value.
                if (follow.IsChecked == true) foreach (string key in DocumentStudio.Identity) if (defaults.ContainsKey(key)) draft[key] = defaults[key];
                custom.IsEnabled = follow.IsChecked != true;
                // The custom fields lock while following. The flag is recorded through update, so
                // the preview and the change set follow it.
                RoutedEventHandler setFollow = (sender, args) => { custom.IsEnabled = follow.IsChecked != true; update("documentOptions.inheritIdentity", follow.IsChecked == true); }; follow.Checked += setFollow; follow.Unchecked += setFollow;
            }
            identity.Children.Add(custom);
            var colors = new WrapPanel(); custom.Children.Add(colors);
            // palette is a member of the view, not a local, so other code of the view can reach
            // it.
            palette = new WrapPanel(); custom.Children.Add(palette);
            // The returned inputs are keyed by colour key, and the preset buttons below rely on
            // that to refill them.
            var inputs = studio.inputs = IdentityColors(custom, key => DocumentStudio.Text(resolved(), key, ""), (key, value) => update(key, value), Row);
            // Each preset reads as name|accent|heading|link, split by position below.
            foreach (string line in new[] { "Sarcelle|#23816f|#003c57|#243746", "Océan|#2563eb|#1e3a5f|#1e293b", "Prune|#7c3aed|#44305e|#302b3a", "Sable|#946b2d|#493b29|#35312b", "Terracotta|#b4533c|#713b32|#3b302d", "Ardoise|#64748b|#334155|#1e293b" })
            {
                // The preset writes the three colours into the draft directly instead of through
                // update. It then refills every colour input from the draft, using #000000 for a
                // missing key, records the three keys as changed and redraws.
                var p = line.Split('|'); var preset = Button(colors, NativeLanguage.Text(p[0]), () => { draft["accentColor"] = p[1]; draft["headingColor"] = p[2]; draft["linkColor"] = p[3]; foreach (var item in inputs) item.Value.Hex = DocumentStudio.Text(draft, item.Key, "#000000"); changed.Add("accentColor"); changed.Add("headingColor"); changed.Add("linkColor"); refresh(); }, false, true);
                // A thick bottom border shows the preset's accent colour.
                preset.MinHeight = 32; preset.BorderThickness = new Thickness(0, 0, 0, 3); preset.BorderBrush = DocumentStudio.Ink(p[1], "#23816F");
            }
            // The general theme edits no practice identity here. It only links to the practice
            // page, and only for users with PRACTICE_MANAGE.
            if (general) { if (Can("PRACTICE_MANAGE")) Button(identity, NativeLanguage.Text("Logo et coordonnées du cabinet"), VisitPractice, false, true); }
            else
            {
                var texts = new[] { CabinetPage.Pair("practiceName", NativeLanguage.Text("Nom du cabinet")), CabinetPage.Pair("practiceAddress", NativeLanguage.Text("Adresse")), CabinetPage.Pair("practiceCity", NativeLanguage.Text("Ville")), CabinetPage.Pair("practicePhone", NativeLanguage.Text("Téléphone")), CabinetPage.Pair("practiceEmail", NativeLanguage.Text("E-mail")) };
                // Phone and email stay left-to-right. Each keystroke stores the trimmed text under
                // the field's key.
                foreach (var item in texts) { TextBox box = TextField(custom, item.Value, DocumentStudio.Text(resolved(), item.Key, "")); if (item.Key == "practicePhone" || item.Key == "practiceEmail") box.FlowDirection = FlowDirection.LeftToRight; box.TextChanged += (sender, args) => update(item.Key, box.Text.Trim()); }
                var logo = new PracticeLogoPicker(this, DocumentStudio.Text(resolved(), "logoUrl", ""), () => DocumentStudio.Text(resolved(), "practiceName", ""), "document", null);
                // The logo picker holds its own value, which is copied into the draft so that
                // saving picks it up.
                custom.Children.Add(logo); logo.ValueChanged += () => update("logoUrl", logo.Value);
                // The logo position reads its starting value from resolved(), while the content
                // fields below read from the draft.
                StudioFieldControl(custom, new StudioField("logoPosition", "Position du logo", "select") { options = new[] { "left", "center", "right" } }, resolved(), update);
            }

            var contentCard = Card(edit, NativeLanguage.Text("Contenu"));
            addTab("Contenu", contentCard);
            // Every field declared by the family gets a control bound to the draft and saved
            // through update.
            foreach (StudioField field in family.content) StudioFieldControl(contentCard, field, draft, update);
            // For certificates this lists the placeholder names, each wrapped in braces, for
            // example {name} for a key name.
            if (kind == "medical-certificate") { contentCard.Children.Add(Label(NativeLanguage.Text("Champs disponibles"), 13, true)); contentCard.Children.Add(Label(string.Join("   ", DocumentStudio.CertificateFields.Keys.Select(key => "{" + key + "}")), 12, false, true)); }
            if (kind == "medical-certificate" || invoice)
            {
                // Certificates keep the signature at the top level, while invoices and quotes keep
                // it under documentOptions.
                string signatureKey = kind == "medical-certificate" ? "signature" : "documentOptions.signature";
                var signature = new PracticeLogoPicker(this, DocumentStudio.Text(draft, signatureKey, ""), () => DocumentStudio.Text(draft, signatureKey, ""), "signature", null);
                contentCard.Children.Add(signature); signature.ValueChanged += () => update(signatureKey, signature.Value);
            }
            // For statistics, each chart key gets a toggle under selectedCharts and a colour field
            // under chartColors, both written as dotted keys.
            if (kind == "statistics") foreach (var item in new[] { CabinetPage.Pair("revenue_total", NativeLanguage.Text("Chiffre d’affaires")), CabinetPage.Pair("acts_per_period", NativeLanguage.Text("Actes par période")) }) { StudioFieldControl(contentCard, new StudioField("selectedCharts." + item.Key, item.Value, "toggle"), draft, update); StudioFieldControl(contentCard, new StudioField("chartColors." + item.Key, "Couleur · " + item.Value, "text"), draft, update); }
            // Page format, font and spacing are only offered for specific documents, never for the
            // general theme.
            if (!general)
            {
                var page2 = Card(edit, NativeLanguage.Text("Mise en page"));
                addTab("Mise en page", page2);
                StudioFieldControl(page2, new StudioField("pageFormat", "Format", "select") { options = new[] { "A4", "A5", "Letter" } }, draft, update);
                StudioFieldControl(page2, new StudioField("documentOptions.font", "Police", "select") { options = new[] { "", "sans", "serif" } }, draft, update);
                StudioFieldControl(page2, new StudioField("documentOptions.density", "Espacement", "select") { options = new[] { "comfortable", "compact" } }, draft, update);
            }
            // The first tab and the first preview are set only after every control and handler
            // exists.
            switchTab("Modèle"); refresh();
            // Export and print each build a new example document from the values resolved at the
            // moment of the click.
            Button(Actions, NativeLanguage.Text("Exporter l’aperçu"), () => Run(() => ExportPdf(StudioPaper.Example(kind, family, variant, resolved()), family)), false, false);
            Button(Actions, NativeLanguage.Text("Imprimer l’aperçu"), () => PrintDocument(StudioPaper.Example(kind, family, variant, resolved()), family), false, false);
            // Saving writes the resolved copy to the path it was read from, in the family's own
            // way, and only users with the edit permission get the button. The studio then opens
            // again from what is stored.
            if (canEdit) Save(Actions, async () =>
            {
                var body = resolved();
                // PUT sends the values wrapped in a ValueEnvelope, while POST sends the bare map.
                if (family.method == "PUT") await Write(HttpMethod.Put, path, new ValueEnvelope<Dictionary<string, object>>(body));
                else
                {
                    // A POST names the variant in the body, because the query part of the path is
                    // cut off.
                    if (family.map) body["useCaseKey"] = variant;
                    await Write(HttpMethod.Post, path.Split('?')[0], body);
                }
                // Dirty is cleared before Open rebuilds the page from the saved copy.
                Dirty = false;
                await Open(kind, variant);
                SetNotice(NativeLanguage.Text("Modèle enregistré."));
            });
        }

        /// <summary>
        /// Cancelling the dialog returns without writing anything or showing a notice. Otherwise
        /// the PDF is rendered into memory first and then copied into the chosen file, and both
        /// streams are disposed.
        /// </summary>
        async Task ExportPdf(FlowDocument document, StudioFamily family)
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = NativeLanguage.Text("Exporter l’aperçu"),
                Filter = "Document PDF (*.pdf)|*.pdf",
                FileName = family.title + " - exemple.pdf"
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }
            using (System.IO.MemoryStream pdf = NativeRecordPdf.Create(document))
            using (System.IO.Stream file = dialog.OpenFile())
            {
                await pdf.CopyToAsync(file);
            }
            SetNotice(NativeLanguage.Text("Aperçu exporté."));
        }

        void PrintDocument(FlowDocument document, StudioFamily family)
        {
            PrintDialog dialog = new PrintDialog();
            if (dialog.ShowDialog() == true)
            {
                // The FlowDocument is paginated through its DocumentPaginator, and the family
                // title names the print job.
                dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, family.title);
            }
        }

        /// <summary>
        /// disabled is the set as it was when the page loaded, and options maps each document key
        /// to its checkbox. Only the keys whose checkbox now differs from that set are changed in a
        /// freshly read catalog, so all other stored entries are kept. For example, with disabled
        /// {a}: a checked is removed, b unchecked is added, and c unchecked is left as it is.
        /// </summary>
        async Task SaveDocumentCatalog(HashSet<string> disabled, Dictionary<string, CheckBox> options)
        {
            var catalog = DocumentStudio.Map(new DayRow(await Read("practice-configurations/patient-document-catalog")).Get("value"));
            var stored = new HashSet<string>(Strings(DocumentStudio.Get(catalog, "disabled")));
            foreach (var item in options) if ((item.Value.IsChecked != true) != disabled.Contains(item.Key)) { if (item.Value.IsChecked != true) stored.Add(item.Key); else stored.Remove(item.Key); }
            // The disabled set is stored back as an array inside the same catalog map, which keeps
            // its other entries.
            catalog["disabled"] = stored.ToArray();
            await Write(HttpMethod.Put, "practice-configurations/patient-document-catalog", new ValueEnvelope<Dictionary<string, object>>(catalog));
            Dirty = false;
            // The catalog settings page is rebuilt from the saved data before the notice appears.
            await DocumentCatalogSettings();
            SetNotice(NativeLanguage.Text("Catalogue patient enregistré."));
        }
    }
}
