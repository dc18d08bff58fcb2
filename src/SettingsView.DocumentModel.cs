/*
 * Builds and shows a settings page for one document family and variant. Stored settings are read
 * and merged over the variant's seed into a baseline and a draft. Every identity, palette and
 * style control writes into the draft through one update closure, which records the changed key
 * and redraws the theme gallery. Saving validates the draft and rereads the store to check that no
 * changed key moved since the page opened. It then builds and sends the body and calls
 * OpenDocumentModel again, so the page rebuilds from what was stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace CyteRel.Native
{
    // The document appearance studio: one model document with its identity,
    // palette and style, rendered as an example page beside the settings.
    public sealed partial class SettingsView : CabinetPage
    {
        /// <summary>
        /// The method is async because it reads the stored model first; save calls it again, which
        /// discards this page's draft and change set.
        /// </summary>
        private async Task OpenDocumentModel(string kind, string variant = null)
        {
            StudioFamily family = DocumentStudio.Family(kind);
            // A null variant falls back to the family's first seed.
            variant = variant ?? family.seeds.Keys.First();
            // The path, and the Extract on its result, depend on the variant, so each variant is
            // stored and read on its own.
            string path = family.PathFor(variant);
            bool general = kind == "general";
            Dictionary<string, object> stored = family.Extract(await Read(path), variant);
            // The baseline holds the values as opened; save compares the reread store against it,
            // key by key, to detect a change made elsewhere in the meantime.
            Dictionary<string, object> baseline = DocumentStudio.Merge(family.seeds[variant], stored);
            Dictionary<string, object> draft = DocumentStudio.Merge(family.seeds[variant], stored);
            // Only keys in this set are colour-checked and written; as a set, a key edited many
            // times is recorded once.
            HashSet<string> changed = new HashSet<string>();
            Dictionary<string, IdentityColorPicker> inputs = new Dictionary<string, IdentityColorPicker>();
            // Both stay null until assigned further down, because update and the gallery's
            // callbacks refer to them first; update uses ?. so a change before the gallery exists
            // only records the key.
            DocumentThemeGallery gallery = null;
            CheckBox inherit = null;
            // The preview, the export, the print and the field readers all read the draft through
            // this function.
            Func<Dictionary<string, object>> resolved = () => draft;
            Action<string, object> update = (key, value) =>
            {
                DocumentStudio.Set(draft, key, value);
                changed.Add(key);
                gallery?.Draw();
            };

            StackPanel root = Page();
            root.Children.Add(Banner(family.title, NativeLanguage.Text("Identité, thèmes et mise en page"),
                NativeLanguage.Text("Choisissez les réglages d’un document médical, vérifiez l’exemple et identifiez les paramètres réellement partagés.")));

            WrapPanel tabs = new WrapPanel();
            root.Children.Add(tabs);
            Dictionary<string, FrameworkElement> sections = new Dictionary<string, FrameworkElement>();
            // Shows only the card registered under the given name and collapses every other
            // registered card.
            Action<string> switchTab = name =>
            {
                foreach (KeyValuePair<string, FrameworkElement> entry in sections) { entry.Value.Visibility = entry.Key == name ? Visibility.Visible : Visibility.Collapsed; }
            };
            // panel.Parent is the card that holds the section's inner panel, so the whole card is
            // hidden or shown; the tab's button turns bold while its card is visible.
            Action<string, StackPanel> tab = (name, panel) =>
            {
                FrameworkElement element = (FrameworkElement)panel.Parent;
                sections[name] = element;
                Button action = Button(tabs, NativeLanguage.Text(name), () => switchTab(name), false, true);
                action.MinHeight = 33;
                element.IsVisibleChanged += (_, __) => action.FontWeight = element.Visibility == Visibility.Visible ? FontWeights.Bold : FontWeights.Normal;
            };

            DocumentPageView view = new DocumentPageView();
            // The Viewbox scales the example page uniformly to the available width, on a white
            // sheet.
            Viewbox box = new Viewbox { Child = view, Stretch = Stretch.Uniform };
            Border paper = new Border { Child = box, Background = Brushes.White };
            root.Children.Add(paper);

            StackPanel identity = Section(root, NativeLanguage.Text("Identité d’impression"), "");
            // The editable identity fields go into this one panel so that inheriting the general
            // identity can disable them all at once.
            StackPanel custom = new StackPanel();
            // Only non-general models offer the inherit toggle; for the general model the fields
            // always stay enabled.
            if (!general)
            {
                CheckBox follow = Toggle(identity, NativeLanguage.Text("Reprendre l’identité de la configuration générale"),
                    DocumentStudio.Flag(draft, "documentOptions.inheritIdentity", false));
                RoutedEventHandler followChanged = (sender, args) =>
                {
                    custom.IsEnabled = follow.IsChecked != true;
                    update("documentOptions.inheritIdentity", follow.IsChecked == true);
                };
                follow.Checked += followChanged;
                follow.Unchecked += followChanged;
                // Sets the initial enabled state without calling update, so opening the page
                // records no change.
                custom.IsEnabled = follow.IsChecked != true;
            }
            identity.Children.Add(custom);

            // The practice name is passed as a function, so the picker reads the current draft
            // value rather than the value at opening.
            PracticeLogoPicker logo = new PracticeLogoPicker(this, DocumentStudio.Text(draft, "logoUrl", ""), () => DocumentStudio.Text(draft, "practiceName", ""), "document");
            // 200 * 1024 gives a limit of 204800 bytes.
            logo.MaximumBytes = 200 * 1024;
            logo.HelperText = NativeLanguage.Text("PNG, JPEG ou WebP carré jusqu’à 200 Ko. Le téléversement remplace l’URL saisie et l’aperçu se met à jour avant l’enregistrement.");
            Label logoLabel = new Label { Content = NativeLanguage.Text("Logo du cabinet") };
            logoLabel.Target = logo;
            custom.Children.Add(logoLabel);
            custom.Children.Add(logo);
            logo.ValueChanged += delegate { update("logoUrl", logo.Value); };
            // Each pair is a draft key and its label; every keystroke records the trimmed text
            // under that key.
            foreach (string[] field in new[] { new[] { "practiceName", "Nom du cabinet" }, new[] { "practiceAddress", "Adresse postale" }, new[] { "practicePhone", "Téléphone" }, new[] { "practiceEmail", "Courriel" } })
            {
                string key = field[0];
                TextBox text = new TextBox { Text = DocumentStudio.Text(draft, key, "") };
                custom.Children.Add(new Label { Content = NativeLanguage.Text(field[1]), Target = text });
                custom.Children.Add(text);
                text.TextChanged += (_, __) => update(key, text.Text.Trim());
            }
            // Only these three kinds get a signature picker; any other kind shows none.
            if (kind == "medical-certificate" || kind == "invoice" || kind == "quote")
            {
                // The certificate keeps its signature at top level; invoices and quotes nest it
                // under documentOptions, where the example page reads it.
                string signatureKey = kind == "medical-certificate" ? "signature" : "documentOptions.signature";
                PracticeLogoPicker signature = new PracticeLogoPicker(this, DocumentStudio.Text(draft, signatureKey, ""), null, "signature");
                // 2097152 is 2 * 1024 * 1024 bytes, the 2 Mo stated in the helper text.
                signature.MaximumBytes = 2097152;
                signature.HelperText = NativeLanguage.Text("PNG ou JPEG de signature jusqu’à 2 Mo. Le logo et la carte de visite demeurent des fichiers distincts.");
                Label signatureLabel = new Label { Content = NativeLanguage.Text("Signature du praticien") };
                signatureLabel.Target = signature;
                custom.Children.Add(signatureLabel);
                custom.Children.Add(signature);
                signature.ValueChanged += delegate { update(signatureKey, signature.Value); };
            }

            StackPanel colours = Section(root, NativeLanguage.Text("Palette et logo"), "");
            WrapPanel presets = new WrapPanel();
            colours.Children.Add(presets);
            // Each preset holds a name and three hex values, in the order primary, accent and
            // text; the click relies on StudioControls having put those three pickers into inputs.
            foreach (string[] p in new[] { new[] { NativeLanguage.Text("Bleu cabinet"), "#003C57", "#EAF3F7", "#111111" }, new[] { NativeLanguage.Text("Navy élégant"), "#12243A", "#F5F7F8", "#111111" } })
            {
                Button(presets, p[0], () =>
                {
                    inputs["primaryColor"].Hex = p[1];
                    inputs["accentColor"].Hex = p[2];
                    inputs["textColor"].Hex = p[3];
                }, false, false);
            }

            StackPanel style = Section(root, NativeLanguage.Text("Style et document"), "");
            // The first callback renders a candidate theme: a map built from the draft gets the
            // candidate key in the template field. The second callback records the chosen theme
            // and unticks the inherit toggle.
            gallery = new DocumentThemeGallery(style, view, key =>
            {
                Dictionary<string, object> sample = DocumentStudio.Map(resolved());
                sample[family.templateField] = key;
                return StudioPaper.Example(kind, family, variant, sample);
            }, key =>
            {
                update(family.templateField, key);
                if (inherit != null && inherit.IsChecked == true)
                {
                    inherit.IsChecked = false;
                }
            });
            // Ticking or unticking records the flag and reselects the gallery from the draft's
            // template, or "modern" when none is set.
            inherit = Toggle(style, NativeLanguage.Text("Reprendre le thème"), DocumentStudio.Flag(draft, "documentOptions.inheritTheme", false));
            RoutedEventHandler inheritChanged = (_, __) =>
            {
                update("documentOptions.inheritTheme", inherit.IsChecked == true);
                gallery.Select(DocumentStudio.Text(resolved(), family.templateField, "modern"));
            };
            inherit.Checked += inheritChanged;
            inherit.Unchecked += inheritChanged;
            // Redraws the gallery when the style card becomes visible while Dirty is set.
            style.IsVisibleChanged += (_, __) => { if (style.IsVisible && Dirty) { gallery.Draw(); } };

            StudioControls(style, family, inputs,
                key => DocumentStudio.Text(resolved(), key, ""),
                (key, hex) => update(key, hex),
                () => DocumentStudio.Text(resolved(), "practiceName", ""),
                () => Run(async () =>
                {
                    // Cancelling the dialog returns before any file is written and without a
                    // notice.
                    SaveFileDialog dialog = new SaveFileDialog
                    {
                        Title = NativeLanguage.Text("Exporter l’aperçu"),
                        Filter = "Document PDF (*.pdf)|*.pdf",
                        FileName = family.title + " - exemple.pdf"
                    };
                    if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                    {
                        return;
                    }
                    // The PDF is built from the same example the page shows, then copied to the
                    // chosen file.
                    using (MemoryStream pdf = NativeRecordPdf.Create(StudioPaper.Example(kind, family, variant, resolved())))
                    using (Stream file = dialog.OpenFile())
                    {
                        await pdf.CopyToAsync(file);
                    }
                    SetNotice(NativeLanguage.Text("Aperçu exporté."));
                }),
                () => Run(() =>
                {
                    PrintDialog dialog = new PrintDialog();
                    if (dialog.ShowDialog() == true)
                    {
                        FlowDocument document = StudioPaper.Example(kind, family, variant, resolved());
                        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, family.title);
                    }
                    // Printing is synchronous, so a completed task is returned to satisfy Run.
                    return Task.FromResult(0);
                }));

            Func<Task> save = async () =>
            {
                // With no changed key there is nothing to check or write.
                if (changed.Count == 0)
                {
                    SetNotice(NativeLanguage.Text("Aucune modification."));
                    return;
                }
                foreach (string key in changed)
                {
                    // Only changed keys are colour-checked: those ending in Color or under
                    // chartColors., each tested in the form #003C57.
                    if (key.EndsWith("Color") || key.StartsWith("chartColors."))
                    {
                        Require(PrescriptionPresentation.ValidColor(DocumentStudio.Text(draft, key, "")), NativeLanguage.Text("Saisissez une couleur au format #003C57."));
                    }
                }
                // Every number field is checked, changed or not: it must parse as an integer
                // within min and max inclusive; with min 1 and max 10, "0" or "abc" gives the
                // range message.
                foreach (StudioField field in family.content.Where(f => f.type == "number"))
                {
                    Require(int.TryParse(DocumentStudio.Text(draft, field.key, ""), out int number) && number >= field.min && number <= field.max,
                        NativeLanguage.Text(field.label) + " " + NativeLanguage.Text("doit être compris entre") + " " + field.min + " et " + field.max + ".");
                }
                // The store is read again, so the comparison below sees any save made since this
                // page opened.
                Dictionary<string, object> saved = family.Extract(await Read(path), variant);
                Dictionary<string, object> current = DocumentStudio.Merge(family.seeds[variant], saved);
                // The general model sends only its changed keys; every other model sends the whole
                // current model with the draft's changes set over it.
                Dictionary<string, object> body = general ? new Dictionary<string, object>() : current;
                foreach (string key in changed)
                {
                    // For each changed key, the stored value must still equal the value at
                    // opening; Equals(object, object) also treats two nulls as equal.
                    Require(Equals(DocumentStudio.Get(current, key), DocumentStudio.Get(baseline, key)), "Le même réglage a changé. Rouvrez le modèle avant de l’enregistrer.");
                    DocumentStudio.Set(body, key, DocumentStudio.Get(draft, key));
                }
                if (!general)
                {
                    // An empty font is removed from documentOptions instead of being stored as an
                    // empty string.
                    if (DocumentStudio.Text(body, "documentOptions.font", "") == "")
                    {
                        Dictionary<string, object> documentOptions = DocumentStudio.Map(DocumentStudio.Get(body, "documentOptions"));
                        documentOptions.Remove("font");
                        body["documentOptions"] = documentOptions;
                    }
                    // Leaving the general identity copies the edited values this model did not change itself.
                    if (changed.Contains("documentOptions.inheritIdentity") && !DocumentStudio.Flag(body, "documentOptions.inheritIdentity", false))
                    {
                        foreach (string key in DocumentStudio.Identity)
                        {
                            if (draft.ContainsKey(key) && !changed.Contains(key))
                            {
                                body[key] = draft[key];
                            }
                        }
                    }
                    // The shared document defaults are read on each save and combined with the
                    // body through Resolve, keyed by the family's template field.
                    Dictionary<string, object> defaults = DocumentStudio.Map(new DayRow(await Read("practice-configurations/document-defaults")).Get("value"));
                    body = DocumentStudio.Resolve(body, defaults, family.templateField);
                    // Each of these four keys present at top level is also copied under
                    // documentOptions.
                    foreach (string key in new[] { "primaryColor", "accentColor", "textColor", "pageFormat" })
                    {
                        if (body.ContainsKey(key))
                        {
                            DocumentStudio.Set(body, "documentOptions." + key, body[key]);
                        }
                    }
                }
                if (family.method == "PUT")
                {
                    // The PUT body is wrapped in ValueEnvelope, while the POST body is sent as is.
                    await Write(HttpMethod.Put, path, new ValueEnvelope<Dictionary<string, object>>(body));
                }
                else
                {
                    // Map families tag the body with its variant under useCaseKey.
                    if (family.map)
                    {
                        body["useCaseKey"] = variant;
                    }
                    // POST goes to the path without its query string; for example "a/b?x=1"
                    // becomes "a/b".
                    await Write(HttpMethod.Post, path.Split('?')[0], body);
                }
                // Reopening resets baseline, draft and changed from the stored model.
                await OpenDocumentModel(kind, variant);
                SetNotice(NativeLanguage.Text("Modèle enregistré."));
            };
            Button(root, NativeLanguage.Text("Enregistrer"), () => Run(save), true, false);

            // One button per seed variant opens that variant's model through Go.
            StackPanel records = Section(style, NativeLanguage.Text("Modèles enregistrés"), "");
            foreach (string key in family.seeds.Keys)
            {
                Button(records, key, () => Go(() => Run(() => OpenDocumentModel(kind, key))), false, false);
            }

            // Tabs are registered only after every section exists, then the identity tab is shown
            // first.
            tab("Identité d'impression", identity);
            tab("Palette et logo", colours);
            tab("Style et document", style);
            switchTab("Identité d'impression");
            // Selects the draft's template, or "modern" when it has none.
            gallery.Select(DocumentStudio.Text(resolved(), family.templateField, "modern"));
            SetContent(root);
        }

        /// <summary>A panel for a page that its caller lays out, then shows with SetContent.</summary>
        private static StackPanel Page() => new StackPanel();

        /// <summary>The page's title (a catalogue name, translated here) over its subtitle and description.</summary>
        private static UIElement Banner(string title, string subtitle, string description)
        {
            StackPanel banner = new StackPanel();
            banner.Children.Add(Label(NativeLanguage.Text(title), 22, true));
            banner.Children.Add(Label(subtitle, 16, true));
            banner.Children.Add(Label(description, 13, false, true));
            return banner;
        }

        /// <summary>A card under its title, with the description when there is one; its inner panel is returned.</summary>
        private StackPanel Section(Panel parent, string title, string description)
        {
            StackPanel section = Card(parent, title);
            if (!string.IsNullOrEmpty(description)) section.Children.Add(Label(description, 13, false, true));
            return section;
        }

        /// <summary>Shows the page laid out in <paramref name="page"/> as a new screen, whose way back is the document centre.</summary>
        private void SetContent(StackPanel page)
        {
            Screen("", Documents, NativeLanguage.Text("Centre de documents"));
            Body.Children.Add(page);
        }

        /// <summary>
        /// The studio's colour pickers, put in <paramref name="inputs"/> and reporting each change
        /// through <paramref name="update"/>; then the family's fields and the page format, and the
        /// example's export and print.
        /// </summary>
        private void StudioControls(StackPanel panel, StudioFamily family, Dictionary<string, IdentityColorPicker> inputs, Func<string, string> read, Action<string, object> update, Func<string> practiceName, Action export, Action print)
        {
            // The colour pickers built by IdentityColors are registered in inputs under their
            // keys, which the preset buttons use.
            foreach (KeyValuePair<string, IdentityColorPicker> input in IdentityColors(panel, read, (key, hex) => update(key, hex))) inputs[input.Key] = input.Value;
            // A page format field, with the options A4, A5 and Letter, is appended after the
            // family's own fields.
            foreach (StudioField field in family.content.Concat(new[] { new StudioField("pageFormat", "Format", "select") { options = new[] { "A4", "A5", "Letter" } } }))
            {
                // The field reads its value from a map of its own: the text, or a switch as a boolean.
                Dictionary<string, object> value = new Dictionary<string, object>();
                // A toggle is on only when the text is exactly bool.TrueString: "True" gives true,
                // while "true" or "" gives false.
                DocumentStudio.Set(value, field.key, field.type == "toggle" ? read(field.key) == bool.TrueString : read(field.key));
                StudioFieldControl(panel, field, value, update);
            }
            // The export and print actions come from the caller; this method only places their
            // buttons after the fields.
            Button(panel, NativeLanguage.Text("Exporter l’aperçu"), export, false, false);
            Button(panel, NativeLanguage.Text("Imprimer l’aperçu"), print, false, false);
        }
    }
}
