/*
 * Builds the document part of the settings page as a grid of tiles, each shown only if the user's
 * permissions allow it and each opening a document editor, a template page or another workspace.
 * Helpers shared by the document editors follow: pickers for the three identity colours, and a
 * logo import that shrinks an image into a PNG data URI under a length cap. The act catalogue
 * editor builds one row per act on a fixed column layout from ActGrid, fills it with ActInput
 * fields and ActIcon buttons, and returns an ActLine draft whose Changed flag and callbacks report
 * edits, removals and commits. Small lookups turn plan keys and subscription states into display
 * text, and Stop detaches the network handler before the base shutdown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;

namespace CyteRel.Native {
public sealed partial class SettingsView : CabinetPage {
    /// <summary>
    /// Tiles are added in a fixed order: the three built-in models, then one tile per
    /// DocumentStudio family, then clinical, payroll and messaging tiles, each gated by its own
    /// permission checks.
    /// </summary>
    void Documents() {
        Heading(null);
        if (Can("PRACTICE_VIEW")) {
            Button(Actions, NativeLanguage.Text("Style des documents"), () => Run(() => OpenDocumentModel("general")), true);
            Button(Actions, NativeLanguage.Text("Catalogue patient"), () => Run(DocumentCatalogSettings));
        }
        var grid = new UniformGrid { Columns = 3 };
        // The column count follows the width: 800 px gives 3 columns, 600 gives 2 and 400 gives 1;
        // until the first resize the grid keeps the 3 set above.
        grid.SizeChanged += (sender, e) => grid.Columns = e.NewSize.Width >= 700 ? 3 : (e.NewSize.Width >= 475 ? 2 : 1);
        Body.Children.Add(grid);
        if (Can("PRACTICE_VIEW")) {
            DocumentTile(grid, NativeLanguage.Text("Ordonnances"), NativeLanguage.Text("Titre, logo et pied de page des prescriptions."), "℞", "#176B5C", () => Run(PrescriptionTemplate));
            DocumentTile(grid, NativeLanguage.Text("Factures"), NativeLanguage.Text("Présentation des honoraires et des règlements."), "€", "#34629B", () => Run(() => OpenDocumentModel("invoice")));
            DocumentTile(grid, NativeLanguage.Text("Devis"), NativeLanguage.Text("Mise en page des estimations de soins."), "≡", "#8B5931", () => Run(() => OpenDocumentModel("quote")));
            // Each lambda captures its own entry, because a foreach variable is fresh on every
            // pass, so each tile opens the model of its own family key.
            foreach (var entry in DocumentStudio.Families) {
                // The patient family tile needs PATIENT_VIEW as well as PRACTICE_VIEW.
                if (entry.Key == "patient" && !Can("PATIENT_VIEW")) continue;
                DocumentTile(grid, NativeLanguage.Text(entry.Value.title), NativeLanguage.Text(DocumentStudio.Description(entry.Key)), DocumentStudio.Glyph(entry.Key), "#435D83", () => Run(() => OpenDocumentModel(entry.Key)));
            }
        }
        if (Can("PATIENT_VIEW") && Can("CLINICAL_MANAGE"))
            DocumentTile(grid, NativeLanguage.Text("Plans de traitement et consentements"), NativeLanguage.Text("Choisissez un patient pour ouvrir ses plans et les consentements associés."), "✎", "#925530", () => Visit(WorkspacePage.Patients));
        if (Can("STAFF_VIEW") && Can("STAFF_PAYROLL_VIEW"))
            DocumentTile(grid, NativeLanguage.Text("Fiches de paie"), NativeLanguage.Text("Consulter les bulletins des membres du cabinet."), "▤", "#526D86", () => { if (OpenPayroll != null) OpenPayroll(); });
        if (Can("PRACTICE_MANAGE")) {
            DocumentTile(grid, NativeLanguage.Text("Modèles de messages"), NativeLanguage.Text("SMS, e-mails et messages WhatsApp du cabinet."), "✉", "#176B5C", () => Run(SmsTemplates));
            // This tile opens the survey settings: the rules, the questionnaires and the
            // invitations sent after a visit.
            DocumentTile(grid, NativeLanguage.Text("Questionnaires de satisfaction"), NativeLanguage.Text("Questions, traductions et invitations après une visite."), "✓", "#70518B", () => Run(LoadSurveySettings));
        }
    }
    /// <summary>
    /// The tile is a stretched button whose content is a stack of a glyph badge, the title, the
    /// description and an "Ouvrir" link line.
    /// </summary>
    void DocumentTile(Panel grid, string title, string description, string glyph, string color, Action open) {
        var tile = Button(grid, title, open);
        tile.HorizontalAlignment = HorizontalAlignment.Stretch;
        tile.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        tile.VerticalContentAlignment = VerticalAlignment.Top;
        tile.Margin = new Thickness(0, 0, 10, 10);
        tile.Padding = new Thickness(16, 13, 16, 11);
        var panel = new StackPanel();
        var ink = DocumentStudio.Ink(color, "#235568");
        var mark = Label(glyph, 20, true); mark.Foreground = ink; mark.HorizontalAlignment = HorizontalAlignment.Center; mark.VerticalAlignment = VerticalAlignment.Center;
        // The badge background reuses the ink's RGB at alpha 30 out of 255, giving a faint tint of
        // the glyph's own colour.
        panel.Children.Add(new Border { Child = mark, Background = new SolidColorBrush(Color.FromArgb(30, ink.Color.R, ink.Color.G, ink.Color.B)), CornerRadius = new CornerRadius(9), Width = 37, Height = 37, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(Label(title, 16, true));
        panel.Children.Add(Label(description, 13, false, true));
        var link = Label(NativeLanguage.Text("Ouvrir  ›"), 13, true); link.SetResourceReference(TextBlock.ForegroundProperty, "PatientAccent");
        panel.Children.Add(link);
        tile.Content = panel;
        // The visible content is a panel, so the accessible name is set to "Ouvrir " plus the
        // title for screen readers.
        AutomationProperties.SetName(tile, NativeLanguage.Text("Ouvrir ") + title);
    }
    /// <summary>
    /// Each of the three colour keys gets a labelled picker. The picker starts from read(key) when
    /// that value is a valid colour, and otherwise from the default seed of the general family.
    /// Every change calls update(key, hex). The returned dictionary, keyed by property name, lets
    /// the caller set the pickers later.
    /// </summary>
    Dictionary<string, IdentityColorPicker> IdentityColors(StackPanel form, Func<string, string> read, Action<string, string> update, Func<StackPanel> fieldContainer = null) {
        var colors = new Dictionary<string, IdentityColorPicker>();
        var defaults = DocumentStudio.Family("general").seeds["default"];
        foreach (var pair in new[] { Pair("primaryColor", NativeLanguage.Text("Couleur principale")), Pair("accentColor", NativeLanguage.Text("Couleur d’accent")), Pair("textColor", NativeLanguage.Text("Couleur du texte")) }) {
            var key = pair.Key; var value = read(key);
            var picker = new IdentityColorPicker { Hex = PrescriptionPresentation.ValidColor(value) ? value : DocumentStudio.Text(defaults, key, ""), Width = 148, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
            AutomationProperties.SetName(picker, pair.Value);
            picker.ValueChanged += () => update(key, picker.Hex);
            // When fieldContainer is given it is called once per colour, so each label and picker
            // pair can go into a fresh container.
            var container = fieldContainer == null ? form : fieldContainer();
            container.Children.Add(Label(pair.Value, 13, true));
            container.Children.Add(picker);
            colors.Add(key, picker);
        }
        return colors;
    }
    /// <summary>
    /// Returns a PNG data URI for the image at path, or throws InvalidOperationException with a
    /// user-facing message.
    /// </summary>
    internal static string ImportLogo(string path) {
        using (var stream = File.OpenRead(path)) {
            // The file must be non-empty and at most 2097152 bytes (2 × 1024 × 1024, that is 2
            // MiB) before any decoding is tried.
            Require(stream.Length > 0 && stream.Length <= 2097152, NativeLanguage.Text("Choisissez une image de 2 Mo maximum."));
            try {
                // This first decode only reads the format and the size of the first frame; the
                // real resize happens in the loop below.
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
                var frame = decoder.Frames[0];
                string format = decoder.CodecInfo.MimeTypes;
                Require(format.Contains("image/png") || format.Contains("image/jpeg") || format.Contains("image/webp"), NativeLanguage.Text("Choisissez une image PNG, JPEG ou WebP."));
                int width = frame.PixelWidth, height = frame.PixelHeight;
                Require(width > 0 && height > 0, NativeLanguage.Text("Cette image est illisible."));
                // The longest side is capped at 320 px: a 1000×400 image starts at width 320, and
                // a 200×500 image starts at height 200 because it is already smaller.
                int resolved = Math.Min(320, Math.Max(width, height));
                // Each pass shrinks the target to three quarters with integer division (320, 240,
                // 180, 135, 101, 75…). Once the target reaches 1, the next value is 0, the loop
                // ends and the "Impossible" error below is thrown.
                for (int target = resolved; target >= 1; target = target * 3 / 4) {
                    // The stream was already read by the decoder and by earlier passes, so it is
                    // rewound before each decode.
                    stream.Position = 0;
                    // Only one decode dimension is set, so WPF keeps the aspect ratio. OnLoad
                    // caching reads all pixels before the stream is disposed.
                    var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; if (width >= height) image.DecodePixelWidth = target; else image.DecodePixelHeight = target; image.StreamSource = stream; image.EndInit();
                    var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
                    using (var memory = new MemoryStream()) {
                        encoder.Save(memory);
                        string value = "data:image/png;base64," + Convert.ToBase64String(memory.ToArray());
                        // The 60000 limit applies to the whole string, including the data URI
                        // prefix.
                        if (value.Length <= 60000) return value;
                    }
                }
            } catch (NotSupportedException) {
                throw new InvalidOperationException(NativeLanguage.Text("Cette image ne peut pas être ouverte. Essayez une version PNG ou JPEG."));
            } catch (FormatException) {
                throw new InvalidOperationException(NativeLanguage.Text("Cette image est illisible."));
            } catch (System.Runtime.InteropServices.COMException) {
                throw new InvalidOperationException(NativeLanguage.Text("Cette image est illisible."));
            }
            throw new InvalidOperationException(NativeLanguage.Text("Impossible de préparer ce logo."));
        }
    }

    /// <summary>
    /// Two star columns share the free width 3 : 1.45 between the name and the code. Five fixed
    /// pixel columns follow for colour, active switch, minutes, price and row buttons (indexes 2 to
    /// 6). Each row builds its own grid, so rows line up only because they all use these same
    /// definitions.
    /// </summary>
    static Grid ActGrid() {
        var grid = new Grid { UseLayoutRounding = true };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.45, GridUnitType.Star) });
        foreach (int width in new[] { 63, 54, 87, 88, 70 }) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        return grid;
    }

    /// <summary>
    /// A null act means a new, blank row: it gets a 30-minute default and a confirm button, and it
    /// is placed at the top of the list. An existing act is appended. The returned draft holds the
    /// inputs the caller reads back.
    /// </summary>
    ActLine ActEditor(Panel records, DayRow act, int index, Action changed, Action<ActLine> removed, Action commit) {
        var grid = ActGrid();
        var line = new Border { Child = grid, Padding = new Thickness(12, 8, 12, 8), BorderThickness = new Thickness(0, 1, 0, 0) };
        line.SetResourceReference(Border.BorderBrushProperty, "PatientBorder");
        {
            string minutes = act == null ? "" : act.Text("durationMinutes"); if (minutes == "") minutes = "30";
            var draft = new ActLine {
                Original = act,
                Name = ActInput(grid, 0, "Nom de l’acte", act == null ? "" : act.Text("label"), 180),
                Code = ActInput(grid, 1, "Code de l’acte", act == null ? "" : act.Text("code"), 32),
                Minutes = ActInput(grid, 4, "Durée en minutes", minutes, 3, true),
                Price = ActInput(grid, 5, "Tarif de l’acte", act == null ? "" : act.Text("price"), 18),
                Color = act == null ? "" : act.Text("color")
            };
            // The colour must be #RRGGBB. Otherwise a palette colour is chosen by index modulo the
            // palette length, so with n entries, index n+1 gets entry 1.
            if (!Regex.IsMatch(draft.Color, "^#[0-9a-fA-F]{6}$")) draft.Color = ActPalette[index % ActPalette.Length];
            // The flag is set before changed() runs, so the caller's handler already sees this
            // draft as modified.
            Action mark = () => { draft.Changed = true; changed(); };
            foreach (var input in new[] { draft.Name, draft.Code, draft.Minutes, draft.Price })
                input.TextChanged += (_, __) => mark();
            var swatch = new Ellipse { Width = 17, Height = 17, Fill = ActBrush(draft.Color) };
            var color = new Button { Content = swatch, MinHeight = 34, Width = 43, ToolTip = NativeLanguage.Text("Choisir la couleur de l’acte"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(color, NativeLanguage.Text("Couleur de l’acte"));
            color.Click += (sender, e) => {
                // The dialog opens on the current colour. Cancelling returns early and leaves both
                // the colour and the Changed flag untouched.
                using (var dialog = new Forms.ColorDialog { FullOpen = true, Color = System.Drawing.ColorTranslator.FromHtml(draft.Color) }) {
                    if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
                    // The colour is stored as uppercase #RRGGBB without alpha, so it still matches
                    // the pattern checked above.
                    draft.Color = string.Format("#{0:X2}{1:X2}{2:X2}", dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    swatch.Fill = ActBrush(draft.Color);
                    mark();
                }
            };
            Grid.SetColumn(color, 2);
            grid.Children.Add(color);
            // A new act starts active; an existing act shows its stored "active" flag.
            var active = new ToggleButton { Style = (Style)FindResource("CabinetSwitch"), IsChecked = act == null || Flag(act, "active"), ToolTip = NativeLanguage.Text("Activer ou désactiver l’acte"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(active, NativeLanguage.Text("Acte actif"));
            // Click fires only on user action, so setting IsChecked in code does not mark the row
            // as changed.
            active.Click += (sender, e) => mark();
            Grid.SetColumn(active, 3);
            grid.Children.Add(active);
            draft.Active = active;
            var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            if (act == null) {
                var confirm = ActIcon(controls, "✓", "Enregistrer le nouvel acte", commit);
                // The confirm button stays disabled while the trimmed name is empty and is
                // re-evaluated on every name edit.
                confirm.IsEnabled = draft.Name.Text.Trim() != "";
                draft.Name.TextChanged += (sender, e) => confirm.IsEnabled = draft.Name.Text.Trim() != "";
            }
            // Deleting removes the row from the panel, passes the draft to removed, then calls
            // changed; it does not set the draft's Changed flag.
            ActIcon(controls, "⌫", "Supprimer l’acte du catalogue", () => { records.Children.Remove(line); removed(draft); changed(); });
            Grid.SetColumn(controls, 6);
            grid.Children.Add(controls);
            if (act == null) records.Children.Insert(0, line); else records.Children.Add(line);
            return draft;
        }
    }

    /// <summary>
    /// The column decides the layout: columns 0 and 1 get a 10 px right margin and the others 5 px,
    /// and columns 4 and up align text to the right for minutes and price. The caller's limit
    /// becomes MaxLength.
    /// </summary>
    TextBox ActInput(Grid grid, int column, string label, string value, int limit, bool minutes = false) {
        var input = new TextBox { Text = value, MaxLength = limit, Height = 36, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, column <= 1 ? 10 : 5, 0), Padding = new Thickness(7, 4, 7, 4), TextAlignment = column < 4 ? TextAlignment.Left : TextAlignment.Right };
        input.SetResourceReference(FrameworkElement.StyleProperty, "DrawerInput");
        // Only the name column keeps the inherited flow direction; the other columns are forced
        // left-to-right so codes and numbers read the same in a right-to-left layout.
        input.MinHeight = 36; if (column != 0) input.FlowDirection = FlowDirection.LeftToRight;
        AutomationProperties.SetName(input, NativeLanguage.Text(label));
        // The minutes field is wrapped with a "min" unit docked to the right, but the TextBox
        // itself is still returned so callers read its text the same way.
        if (minutes) {
            var panel = new DockPanel();
            var unit = Label(NativeLanguage.Text("min"), 11, false, true);
            unit.VerticalAlignment = VerticalAlignment.Center;
            unit.Margin = new Thickness(0, 0, 6, 0);
            DockPanel.SetDock(unit, Dock.Right);
            panel.Children.Add(unit);
            panel.Children.Add(input);
            Grid.SetColumn(panel, column);
            grid.Children.Add(panel);
        } else {
            Grid.SetColumn(input, column);
            grid.Children.Add(input);
        }
        return input;
    }

    Button ActIcon(Panel controls, string glyph, string label, Action click) {
        var button = Button(controls, glyph, click, false, true);
        button.ToolTip = NativeLanguage.Text(label);
        button.Width = 34;
        button.MinHeight = 34;
        button.Padding = new Thickness(1);
        button.Margin = new Thickness(1, 0, 0, 0);
        AutomationProperties.SetName(button, NativeLanguage.Text(label));
        return button;
    }

    /// <summary>
    /// ColorConverter throws on text it cannot parse; the callers here pass colours checked against
    /// the pattern above or written by the dialog.
    /// </summary>
    static Brush ActBrush(string value) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); }

    static string PlanName(string key) {
        // Known plan keys map to display names; any other key is returned unchanged.
        switch (key) { case "pro": return "Pro"; case "starter": return "Starter"; case "scale": return "Scale"; default: return key; }
    }
    static string SubscriptionStatus(string status) {
        switch (status) {
            case "active": return NativeLanguage.Text("Actif");
            case "trialing": return NativeLanguage.Text("Essai en cours");
            case "past_due": return NativeLanguage.Text("Paiement en retard");
            case "unpaid": return NativeLanguage.Text("Impayé");
            case "canceled": return NativeLanguage.Text("Annulé");
            case "paused": return NativeLanguage.Text("En pause");
            // Both incomplete states share one label. Unknown states are shown as the raw status
            // string.
            case "incomplete": case "incomplete_expired": return NativeLanguage.Text("Souscription incomplète");
            default: return status;
        }
    }
    internal override void Stop() {
        // The handler is detached only when both the source and the handler exist. The field is
        // then cleared, so a second Stop does not detach it again.
        if (Network != null && networkChanged != null) Network.Changed -= networkChanged;
        networkChanged = null;
        base.Stop();
    }
}
}
