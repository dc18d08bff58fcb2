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
        async Task Open(string kind, string variant)
        {
            StudioFamily family = DocumentStudio.Family(kind);
            // A null variant falls back to the family's first seed, which assumes every family has
            // at least one seed.
            variant = variant ?? family.seeds.Keys.First();
            string path = family.PathFor(variant);
            var stored = family.Extract(await Read(path), variant);
            bool general = kind == "general", invoice = kind == "invoice" || kind == "quote";
            // The general document is its own source of defaults; other kinds read the
            // practice-wide defaults record, used below for the identity fields.
            Dictionary<string, object> defaults = general ? stored : DocumentStudio.Map(new DayRow(await Read("practice-configurations/document-defaults")).Get("value"));
            var draft = DocumentStudio.Merge(family.seeds[variant], stored);
            // The general theme has no per-document options such as inheritance, font or
            // signature.
            if (general) draft.Remove("documentOptions");
            // Baseline is captured after the merge, before any edits.
            var baseline = DocumentStudio.Map(draft);
            bool canEdit = Can(invoice ? "BILLING_MANAGE" : "PRACTICE_MANAGE");

            Screen(NativeLanguage.Text(family.title), Documents, NativeLanguage.Text("Centre de documents"));
            if (family.seeds.Count > 1)
            {
                var variants = new WrapPanel(); Body.Children.Add(variants);
                foreach (var item in DocumentStudio.Catalog.Where(value => value["kind"] == kind))
                {
                    string key = item["variant"];
                    // The selected variant is drawn as active and made non-clickable so it cannot
                    // reopen itself.
                    var button = Button(variants, NativeLanguage.Text(item["label"]), () => Open(kind, key), key == variant);
                    if (key == variant) button.IsHitTestVisible = false;
                }
            }

            var layout = new Grid(); Body.Children.Add(layout);
            layout.ColumnDefinitions.Add(new ColumnDefinition());
            layout.ColumnDefinitions.Add(new ColumnDefinition());
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackPanel edit = new StackPanel { IsEnabled = canEdit };
            layout.Children.Add(edit);
            var previewCard = Card(layout, NativeLanguage.Text("Aperçu du document"));
            previewCard.Children.Add(Label(NativeLanguage.Text("Données d’exemple"), 12, false, true));
            FrameworkElement frame = (FrameworkElement)previewCard.Parent; frame.VerticalAlignment = VerticalAlignment.Top;
            var page = new DocumentPageView { PageNumber = 0, FlowDirection = FlowDirection.LeftToRight };
            var plate = new Viewbox { Child = page, MaxHeight = 510, Stretch = Stretch.Uniform, Margin = new Thickness(7) };
            previewCard.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(227, 233, 235)), Child = plate, Padding = new Thickness(8), CornerRadius = new CornerRadius(6) });
            AutomationProperties.SetName(page, NativeLanguage.Text("Aperçu du document"));

            WrapPanel pages = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
            TextBlock pageCount = Label("", 12, false, true);
            pageCount.VerticalAlignment = VerticalAlignment.Center;
            Button previous = null, next = null;
            // previous and next are assigned before refresh first calls this, so the null
            // initialisers are never dereferenced.
            Action updatePages = () =>
            {
                // PageNumber is zero-based, so page 0 of 3 shows as "Page 1 sur 3".
                pageCount.Text = string.Format(NativeLanguage.Text("Page {0} sur {1}"), page.PageNumber + 1, page.DocumentPaginator.PageCount);
                previous.IsEnabled = page.PageNumber > 0;
                next.IsEnabled = page.PageNumber + 1 < page.DocumentPaginator.PageCount;
            };
            previous = Button(pages, NativeLanguage.Text("Précédente"), () => { page.PageNumber--; }, false, true);
            pages.Children.Add(pageCount);
            next = Button(pages, NativeLanguage.Text("Suivante"), () => { page.PageNumber++; }, false, true);
            previewCard.Children.Add(pages);

            bool enlarged = kind == "odontogram";
            // Side by side the page takes half the grid minus margins, clamped to 420–520; e.g. a
            // 1100 wide grid gives 494. Enlarged uses a fixed 560.
            Action fitPreview = () => { page.Width = enlarged ? 560 : Math.Max(420, Math.Min(layout.ActualWidth / 2 - 56, 520)); page.Margin = enlarged ? new Thickness() : new Thickness(7, 0, 7, 0); };
            layout.SizeChanged += (sender, args) => fitPreview();
            Button previewSize = null;
            previewSize = Button(Actions, NativeLanguage.Text(enlarged ? "Afficher côte à côte" : "Agrandir l’aperçu"), () =>
            {
                enlarged = !enlarged; previewSize.Content = NativeLanguage.Text(enlarged ? "Afficher côte à côte" : "Agrandir l’aperçu");
                // Enlarging moves the editor below the preview; the preview frame always spans
                // both columns after the first toggle.
                Grid.SetRow(edit, enlarged ? 0 : 1); Grid.SetColumnSpan(frame, 2); Grid.SetRow(frame, enlarged ? 1 : 0);
                fitPreview();
            });
            fitPreview();

            // The preview renders resolved(): a copy of the draft where only top-level keys the
            // user actually touched are re-copied from the draft, so changed tracks first path
            // segments; refresh rebuilds the whole paginator, then re-syncs the pager.
            var changed = new HashSet<string>(); Func<Dictionary<string, object>> resolved = () => { var copy = DocumentStudio.Map(draft); foreach (string key in changed) copy[key] = draft[key]; return copy; }; Action refresh = () => { page.DocumentPaginator = ((IDocumentPaginatorSource)(family.engine == "PatientDocumentEngine" ? PatientDocumentEngine.Build(kind, resolved(), PatientDocumentEngine.Data()) : DocumentPayloadRenderer.Build(resolved(), PatientDocumentEngine.Data(), false))).DocumentPaginator; updatePages(); }; Action<string, object> update = (fieldPath, value) =>
            {
                // Walks every segment but the last, creating a nested dictionary wherever the slot
                // holds something else, so "documentOptions.font" becomes
                // draft["documentOptions"]["font"]; a missing intermediate key throws here
                // instead.
                var values = draft; foreach (string part in fieldPath.Split('.').Reverse().Skip(1).Reverse()) { if (!(values[part] is Dictionary<string, object> child)) values[part] = child = new Dictionary<string, object>(); values = child; }
                // Only the first segment is marked changed, e.g. "selectedCharts.revenue_total"
                // marks "selectedCharts", and every edit triggers a full re-render.
                values[fieldPath.Split('.').Last()] = value; changed.Add(fieldPath.Split('.')[0]); refresh();
            };

            // The template already stored is the gallery's starting selection, with "modern" as
            // fallback.
            string current = DocumentStudio.Text(resolved(), family.templateField, "modern");
            var tabs = new WrapPanel(); edit.Children.Add(tabs);
            var sections = new Dictionary<string, FrameworkElement>();
            Action<string> switchTab = key => { foreach (var item in sections) item.Value.Visibility = item.Key == key ? Visibility.Visible : Visibility.Collapsed; };
            Action<string, StackPanel> addTab = (title, panel) => { sections[title] = panel; var button = Button(tabs, NativeLanguage.Text(title), () => switchTab(title), false, true); button.FontWeight = FontWeights.SemiBold; };
            var style = Card(edit, NativeLanguage.Text(general ? "Thème général" : "Modèle"));
            var inherit = general ? null : Toggle(style, NativeLanguage.Text("Utiliser le thème du cabinet"), DocumentStudio.Flag(draft, "documentOptions.inheritTheme", false));
            var gallery = new DocumentThemeGallery(current, value => update(family.templateField, value), item => DocumentPayloadRenderer.Build(resolved(), PatientDocumentEngine.Data(), false, item), kind == "invoice");
            style.Children.Add(gallery);
            // For the general document the gallery is switched off and only redrawn; other kinds
            // get the gallery reselected from the current template.
            RoutedEventHandler setMode = (sender, args) => { gallery.Enabled = !general; if (gallery.Enabled) gallery.Update(DocumentStudio.Text(resolved(), family.templateField, current)); else gallery.Draw(); };
            if (inherit != null) { inherit.Checked += setMode; inherit.Unchecked += setMode; }
            gallery.Draw();
            // Redraws when the Modèle tab becomes visible again, since thumbnails laid out while
            // collapsed may be stale.
            style.IsVisibleChanged += (sender, args) => { if ((bool)style.IsVisible) { gallery.Enabled = !general; gallery.Draw(); } };
            addTab("Modèle", style);

            var identity = Card(edit, NativeLanguage.Text("Identité et couleurs"));
            addTab("Identité", identity);
            var custom = new StackPanel();
            if (!general)
            {
                var follow = Toggle(identity, NativeLanguage.Text("Utiliser l’identité du cabinet"), DocumentStudio.Flag(draft, "documentOptions.inheritIdentity", false));
                // When following the practice identity, the defaults overwrite the draft at open
                // time but are not marked changed, so they reach a save only if another edit
                // touches the same key.
                if (follow.IsChecked == true) foreach (string key in DocumentStudio.Identity) if (defaults.ContainsKey(key)) draft[key] = defaults[key];
                custom.IsEnabled = follow.IsChecked != true;
                RoutedEventHandler setFollow = (sender, args) => { custom.IsEnabled = follow.IsChecked != true; }; follow.Checked += setFollow; follow.Unchecked += setFollow;
            }
            identity.Children.Add(custom);
            var colors = new WrapPanel(); custom.Children.Add(colors);
            var inputs = IdentityColors(custom, key => DocumentStudio.Text(resolved(), key, ""), (key, value) => update(key, value));
            foreach (string line in new[] { "Sarcelle|#23816f|#003c57|#243746", "Océan|#2563eb|#1e3a5f|#1e293b", "Prune|#7c3aed|#44305e|#302b3a", "Sable|#946b2d|#493b29|#35312b", "Terracotta|#b4533c|#713b32|#3b302d", "Ardoise|#64748b|#334155|#1e293b" })
            {
                // Presets write straight into the draft and bypass update, so the three colour
                // keys must be added to changed by hand and the colour inputs refilled from the
                // draft, falling back to black.
                var p = line.Split('|'); var preset = Button(colors, NativeLanguage.Text(p[0]), () => { draft["accentColor"] = p[1]; draft["headingColor"] = p[2]; draft["linkColor"] = p[3]; foreach (var item in inputs) item.Text = DocumentStudio.Text(draft, item.Tag.ToString(), "#000000"); changed.Add("accentColor"); changed.Add("headingColor"); changed.Add("linkColor"); refresh(); }, false, true);
                preset.MinHeight = 32; preset.BorderThickness = new Thickness(0, 0, 0, 3); preset.BorderBrush = DocumentStudio.Ink(p[1], "#23816F");
            }
            if (general) { if (Can("PRACTICE_MANAGE")) Button(identity, NativeLanguage.Text("Logo et coordonnées du cabinet"), () => Section("PracticeSettings"), false, true); }
            else
            {
                var texts = new[] { CabinetPage.Pair("practiceName", NativeLanguage.Text("Nom du cabinet")), CabinetPage.Pair("practiceAddress", NativeLanguage.Text("Adresse")), CabinetPage.Pair("practiceCity", NativeLanguage.Text("Ville")), CabinetPage.Pair("practicePhone", NativeLanguage.Text("Téléphone")), CabinetPage.Pair("practiceEmail", NativeLanguage.Text("E-mail")) };
                // Phone and e-mail stay left-to-right whatever the interface direction; each
                // keystroke stores the trimmed text and rerenders.
                foreach (var item in texts) { TextBox box = TextField(custom, item.Value, DocumentStudio.Text(resolved(), item.Key, "")); if (item.Key == "practicePhone" || item.Key == "practiceEmail") box.FlowDirection = FlowDirection.LeftToRight; box.TextChanged += (sender, args) => update(item.Key, box.Text.Trim()); }
                var logo = new PracticeLogoPicker(this, DocumentStudio.Text(resolved(), "logoUrl", ""), () => DocumentStudio.Text(resolved(), "logoUrl", ""), "document", null);
                // The logo picker holds its own value; only the key is flagged, so the draft's
                // logoUrl must be set by the picker for saving to pick it up.
                custom.Children.Add(logo); logo.ValueChanged += () => changed.Add("logoUrl");
                StudioFieldControl(custom, new StudioField("logoPosition", "Position du logo", "select") { options = new[] { "left", "center", "right" } }, resolved(), update);
            }

            var contentCard = Card(edit, NativeLanguage.Text("Contenu"));
            addTab("Contenu", contentCard);
            foreach (StudioField field in family.content) StudioFieldControl(contentCard, field, draft, update);
            if (kind == "medical-certificate") { contentCard.Children.Add(Label(NativeLanguage.Text("Champs disponibles"), 13, true)); contentCard.Children.Add(Label(string.Join("   ", DocumentStudio.CertificateFields.Keys.Select(key => "{" + key + "}")), 12, false, true)); }
            if (kind == "medical-certificate" || invoice)
            {
                // The certificate keeps its signature at top level; invoices and quotes nest it
                // under documentOptions.
                string signatureKey = kind == "medical-certificate" ? "signature" : "documentOptions.signature";
                var signature = new PracticeLogoPicker(this, DocumentStudio.Text(draft, signatureKey, ""), () => DocumentStudio.Text(draft, signatureKey, ""), "signature", null);
                contentCard.Children.Add(signature); signature.ValueChanged += () => changed.Add(signatureKey);
            }
            if (kind == "statistics") foreach (var item in new[] { CabinetPage.Pair("revenue_total", NativeLanguage.Text("Chiffre d’affaires")), CabinetPage.Pair("acts_per_period", NativeLanguage.Text("Actes par période")) }) { StudioFieldControl(contentCard, new StudioField("selectedCharts." + item.Key, item.Value, "toggle"), draft, update); StudioFieldControl(contentCard, new StudioField("chartColors." + item.Key, "Couleur · " + item.Value, "text"), draft, update); }
            if (!general)
            {
                var page2 = Card(edit, NativeLanguage.Text("Mise en page"));
                addTab("Mise en page", page2);
                StudioFieldControl(page2, new StudioField("pageFormat", "Format", "select") { options = new[] { "A4", "A5", "Letter" } }, draft, update);
                StudioFieldControl(page2, new StudioField("documentOptions.font", "Police", "select") { options = new[] { "", "sans", "serif" } }, draft, update);
                StudioFieldControl(page2, new StudioField("documentOptions.density", "Espacement", "select") { options = new[] { "comfortable", "compact" } }, draft, update);
            }
            // Shows the first tab and renders the preview once all fields exist.
            switchTab("Modèle"); refresh();
            Button(Actions, NativeLanguage.Text("Exporter l’aperçu"), () => ExportPdf(resolved(), family, refresh), false, false);
            Button(Actions, NativeLanguage.Text("Imprimer l’aperçu"), () => PrintDocument(resolved(), family, refresh), false, false);
            // Saving writes the resolved copy to the same path it was read from, and only users
            // with the edit permission get the button.
            if (canEdit) Save(Actions, async () => { await Write(HttpMethod.Put, path, new qy<Dictionary<string, object>>(resolved())); });
        }

        async Task SaveDocumentCatalog(HashSet<string> disabled, Dictionary<string, CheckBox> options)
        {
            var catalog = DocumentStudio.Map(new DayRow(await Read("practice-configurations/patient-document-catalog")).Get("value"));
            var stored = new HashSet<string>(Strings(DocumentStudio.Get(catalog, "disabled")));
            // Only boxes whose state differs from the disabled set the screen loaded with are
            // applied, so entries changed elsewhere since loading survive instead of being
            // overwritten.
            foreach (var item in options) if ((item.Value.IsChecked != true) != disabled.Contains(item.Key)) { if (item.Value.IsChecked != true) stored.Add(item.Key); else stored.Remove(item.Key); }
            // The stored value is replaced by the merged set as an array; unrelated keys in the
            // catalog record are written back unchanged.
            catalog["disabled"] = stored.ToArray();
            await Write(HttpMethod.Put, "practice-configurations/patient-document-catalog", new qy<Dictionary<string, object>>(catalog));
            // Reloads the catalog screen so its disabled set matches what was just saved.
            await DocumentCatalogSettings();
            SetNotice(NativeLanguage.Text("Catalogue patient enregistré."));
        }
    }
}
