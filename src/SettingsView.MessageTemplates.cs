/*
 * Builds several settings pages and the helpers behind them: document catalogue toggles, a
 * per-channel message template library, the template save path, live SMS previews, a mailing page,
 * and a nested holder for the paper-theme editor's state. DocumentMessages reads the library,
 * keeps French, non-archived items of one channel, adds embedded presets whose names are not
 * already taken, then shows them as SMS cards or as resizable tiles. Each card, tile or create
 * button opens DocumentMessageForm. Save checks the fields, writes the template, clears Dirty and
 * redraws the list through DocumentMessages. PaperThemeEditor stores the chosen theme in OwnTheme
 * and Follow, and its handlers react by calling Refresh or Gallery.Draw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace CyteRel.Native
{
    public sealed partial class SettingsView : CabinetPage
    {
        private async Task DocumentCatalogSettings() {
            // The stored "disabled" entry lists the ids of hidden templates, so a row is shown
            // checked unless its id appears in that set.
            Dictionary<string, object> catalog = DocumentStudio.Map(new DayRow(await Read("practice-configurations/patient-document-catalog")).Get("value"));
            HashSet<string> disabled = new HashSet<string>(Strings(DocumentStudio.Get(catalog, "disabled")));
            Screen(NativeLanguage.Text("Catalogue patient"), Documents, NativeLanguage.Text("Centre de documents"), null);
            Body.Children.Add(Label(NativeLanguage.Text("Choisissez les modèles proposés lors de la création d’un document dans le dossier patient."), 14, false, true));
            Dictionary<string, CheckBox> options = new Dictionary<string, CheckBox>();
            foreach (IGrouping<string, Dictionary<string, string>> group in DocumentStudio.Catalog.GroupBy(row => row["group"])) {
                StackPanel card = Card(Body, NativeLanguage.Text(group.Key));
                // Without PRACTICE_MANAGE the cards stay visible but their toggles are disabled,
                // and no save action is added.
                card.IsEnabled = Can("PRACTICE_MANAGE");
                // Toggles are keyed by row id, so a repeated id keeps only the last toggle made
                // for it.
                foreach (Dictionary<string, string> row in group)
                    options[row["id"]] = Toggle(card, NativeLanguage.Text(row["label"]), !disabled.Contains(row["id"]));
            }
            if (Can("PRACTICE_MANAGE"))
                Save(Actions, () => SaveDocumentCatalog(disabled, options));
        }

        private async Task SmsTemplates() {
            await DocumentMessages("sms");
        }

        private async Task DocumentMessages(string channel) {
            DayRow library = new DayRow(await Read(MessageLibrary));
            DayRow examples = SmsMessageCard.CampaignSamples(library.Child("email_identity"));
            // The channel must match exactly, because a missing channel falls back to "" and never
            // equals a real key. A missing language counts as "fr".
            List<Dictionary<string, object>> items = ((object[])library.Get("items"))
                .Select(item => DocumentStudio.Map(item))
                .Where(m => DocumentStudio.Text(m, "channel", "") == channel && DocumentStudio.Text(m, "language", "fr") == "fr" && !Convert.ToBoolean(DocumentStudio.Get(m, "archived")))
                .ToList();
            Screen(NativeLanguage.Text("Modèles de messages"), Documents, NativeLanguage.Text("Centre de documents"), null);
            WrapPanel channels = new WrapPanel();
            Body.Children.Add(channels);
            KeyValuePair<string, string>[] choices = { Pair("sms", NativeLanguage.Text("SMS")), Pair("email", NativeLanguage.Text("E-mail")), Pair("whatsapp", NativeLanguage.Text("WhatsApp")), Pair("rcs", NativeLanguage.Text("RCS")) };
            foreach (KeyValuePair<string, string> choice in choices) {
                // The key is copied into a local so that each button's closure reloads the page
                // for its own channel.
                string key = choice.Key;
                // Choosing a channel re-runs this method, which rebuilds the whole screen. The
                // button for the current channel gets true as its fourth argument.
                Button(channels, choice.Value, () => Run(() => DocumentMessages(key)), key == channel, false);
            }
            Button(Actions, NativeLanguage.Text("Créer un modèle"), () => DocumentMessageForm(channel, new Dictionary<string, object>(), examples), true, false);
            // The embedded presets are not filtered by channel. A preset is appended only when no
            // item already in the list has an equal "name".
            using (Stream stream = typeof(SettingsView).Assembly.GetManifestResourceStream("CyteRel.GroupMessagePresets.fr"))
            using (StreamReader reader = new StreamReader(stream)) {
                List<Dictionary<string, object>> presets = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(reader.ReadToEnd());
                foreach (Dictionary<string, object> preset in presets.Where(p => !items.Any(i => Equals(i["name"], p["name"]))))
                    items.Add(preset);
            }
            // SMS items go into the SMS gallery as phone-style cards and the method returns early,
            // so no tile grid is built for this channel.
            if (channel == "sms") {
                WrapPanel gallery = SmsGallery();
                foreach (Dictionary<string, object> item in items) {
                    SmsMessageCard card = new SmsMessageCard(DocumentStudio.Text(item, "name", ""), "fr", DocumentStudio.Text(item, "body", ""), examples, () => DocumentMessageForm(channel, item, examples), null, null);
                    card.Margin = new Thickness(5, 4, 5, 6);
                    gallery.Children.Add(card);
                }
                return;
            }
            UniformGrid grid = new UniformGrid { Columns = 2 };
            Body.Children.Add(grid);
            // The grid starts with 2 columns and then follows its width: 790 or more gives 3, 510
            // to 789 gives 2, and less gives 1. For example, a width of 600 gives 2 columns.
            grid.SizeChanged += (sender, e) => grid.Columns = e.NewSize.Width >= 790 ? 3 : e.NewSize.Width >= 510 ? 2 : 1;
            foreach (Dictionary<string, object> item in items)
                DocumentTile(grid, DocumentStudio.Text(item, "name", ""), DocumentStudio.Text(item, "body", ""), "✉", "#176B5C", () => DocumentMessageForm(channel, item, examples));
        }

        /// <summary>
        /// A null subject, waName or design box means the form did not offer that field. In that
        /// case its check is skipped and a default value is stored.
        /// </summary>
        private async Task Save(bool existing, Dictionary<string, object> source, string channel, TextBox name, ComboBox purpose, TextBox subject, TextBox waName, TextBox waLang, TextBox waParams, ComboBox design, TextBox body) {
            // Name and body must be non-blank after trimming, and the subject must be non-blank
            // only when an e-mail subject box exists.
            Require(name.Text.Trim() != "" && body.Text.Trim() != "", NativeLanguage.Text("Renseignez le nom et le message."));
            if (subject != null)
                Require(subject.Text.Trim() != "", "Renseignez l’objet de l’e-mail.");
            // Starts from the source's map and then overwrites each edited key, so keys not set
            // below keep their source values.
            Dictionary<string, object> template = DocumentStudio.Map(source);
            template["channel"] = channel;
            template["language"] = "fr";
            template["archived"] = false;
            template["name"] = name.Text.Trim();
            template["subject"] = subject == null ? "" : subject.Text.Trim();
            template["body"] = body.Text.Trim();
            template["purpose"] = Choice(purpose);
            template["email_style"] = design == null ? "plain" : Choice(design);
            if (waName != null) {
                Require(waName.Text.Trim() != "" && waLang.Text.Trim() != "", NativeLanguage.Text("Renseignez le modèle WhatsApp et sa langue."));
                // There is one parameter per non-empty line. Splitting on both '\r' and '\n' with
                // RemoveEmptyEntries turns "a\r\nb" into ["a","b"]. The lines themselves are not
                // trimmed.
                template["provider_template"] = new { name = waName.Text.Trim(), language = waLang.Text.Trim(), parameters = waParams.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) };
            }
            // An existing template is updated with PUT at its own id, and a new one is created
            // with POST to the library.
            await Write(existing ? HttpMethod.Put : HttpMethod.Post, existing ? "communications/campaign-templates/" + source["id"] : MessageLibrary, template);
            Dirty = false;
            // The list is redrawn for the same channel before the notice is set, so the notice
            // belongs to the rebuilt screen.
            await DocumentMessages(channel);
            SetNotice(NativeLanguage.Text("Modèle de message enregistré."));
        }

        private void RenderCampaignDraft(TextBox body, SmsMessageCard preview) {
            // The preview only reflects edits made after this point, because nothing pushes the
            // current text when the handler is attached.
            body.TextChanged += delegate { preview.ShowDraft(body.Text); };
        }

        private void UpdateCampaignSample(TextBox body, TextBlock sample, DayRow examples) {
            // The sample is shown once at once and then recomputed from the whole body on every
            // text change.
            Action show = () => sample.Text = SmsMessageCard.RenderDraft(body.Text, examples, null);
            show();
            body.TextChanged += delegate { show(); };
        }

        private async Task Mailing() {
            Templates(Rows(new DayRow(await Read("nps/templates")), "items"));
        }

        private sealed partial class PaperThemeEditor {
            /// <summary>
            /// Defaults is the base for rendering examples, and Current is the stored row that Same
            /// compares against.
            /// </summary>
            public DayRow Defaults;
            public DayRow Current;
            public Grid Layout;
            /// <summary>
            /// Inherited is the theme used while Follow is checked, and OwnTheme is the theme
            /// picked in the gallery.
            /// </summary>
            public string Inherited;
            public string OwnTheme;
            public CheckBox Follow;
            public TextBox TitleBox;
            public TextBox ColorBox;
            public CheckBox Logo;
            public TextBox FooterBox;
            public FrameworkElement PreviewFrame;
            public DocumentPageView Page;
            public Action Refresh;
            public DocumentThemeGallery Gallery;

            public void Arrange(object sender, SizeChangedEventArgs e) {
                // At 690 px or wider the form gets a fixed 340 px column and the preview sits
                // beside it. Narrower, the second column collapses to 0 and the preview moves
                // below the form into row 1.
                bool wide = e.NewSize.Width >= 690;
                Layout.ColumnDefinitions[0].Width = wide ? new GridLength(340) : new GridLength(1, GridUnitType.Star);
                Layout.ColumnDefinitions[1].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
                Grid.SetColumn(PreviewFrame, wide ? 1 : 0);
                Grid.SetRow(PreviewFrame, wide ? 0 : 1);
                PreviewFrame.Margin = new Thickness(wide ? 12 : 0, 0, 0, 9);
            }

            public Dictionary<string, object> Settings() {
                return new Dictionary<string, object> {
                    { "template", Follow.IsChecked == true ? null : OwnTheme },
                    { "title", TitleBox.Text.Trim() },
                    { "color", ColorBox.Text.Trim() },
                    { "showLogo", Logo.IsChecked == true },
                    { "footer", FooterBox.Text.Trim() }
                };
            }

            public FlowDocument Example(string key) {
                Dictionary<string, object> values = Settings();
                // Forces the given theme onto the current title, colour, logo and footer, so the
                // gallery can show every theme with the user's own values.
                values["template"] = key;
                Dictionary<string, object> snapshot = PrescriptionPresentation.Snapshot(Defaults, new DayRow(values));
                return PrescriptionViewer.CreatePaper("Patient de démonstration", "Préparation de démonstration", "Les consignes apparaîtront ici.", null, new DayRow(snapshot));
            }

            public string Selected() {
                return Follow.IsChecked == true ? Inherited : OwnTheme;
            }

            public void ShowPage() {
                FlowDocument document = Example(Selected());
                // Sizes the page view to the example document's page so the preview matches its
                // paper size.
                Page.Width = document.PageWidth;
                Page.Height = document.PageHeight;
                Page.DocumentPaginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
            }

            public void Choose(string key) {
                OwnTheme = key;
                // Picking a theme stops following the inherited one, so that Selected returns the
                // chosen key.
                Follow.IsChecked = false;
                Refresh();
            }

            public void FollowChanged(object sender, RoutedEventArgs e) {
                // If OwnTheme is not a known layout, it falls back to the inherited theme, so
                // unchecking Follow never selects an unknown theme.
                if (!DocumentPaperTheme.Layouts.ContainsKey(OwnTheme))
                    OwnTheme = Inherited;
                Gallery.Select(Selected());
                Refresh();
            }

            public void FocusLeft(object sender, KeyboardFocusChangedEventArgs args) {
                // Typing only refreshes the page. The gallery is redrawn once, when focus leaves
                // the title, colour or footer box.
                if (args.OldFocus == TitleBox || args.OldFocus == FooterBox || args.OldFocus == ColorBox)
                    Gallery.Draw();
            }

            public void TextEdited(object sender, TextChangedEventArgs e) {
                Refresh();
            }

            public void Toggled(object sender, RoutedEventArgs e) {
                Refresh();
                Gallery.Draw();
            }

            public bool Same(DayRow latest, string key) {
                // A null row counts as a null value, so two null rows compare equal for any key.
                return Equals(Current == null ? null : Current.Get(key), latest == null ? null : latest.Get(key));
            }
        }
    }
}
