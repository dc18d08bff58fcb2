/*
 * A WPF dialog for choosing a logo model from a gallery of radio-button cards, editing the brand
 * text, tagline and two colors, and watching a live preview. On apply, it encodes the preview and
 * passes the string to the save callback. The constructor seeds its state from an already encoded
 * logo, or from the practice name when that cannot be read, builds the gallery, and only then
 * clears the updating flag and draws the previews. Most handlers end in Refresh, which recomputes
 * validation, button states and the preview, while updating silences handlers during changes made
 * in code. Below 730 pixels wide, a compact tabbed layout shows one pane, chosen by editing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyteRel.Native
{
    public partial class LogoStudioWindow : Window
    {
        /// <summary>
        /// namePreviews keeps the gallery images of models whose thumbnail shows lettering, so they
        /// can be redrawn when the brand text changes; every other icon is drawn once.
        /// </summary>
        private readonly Func<string, System.Threading.Tasks.Task> save; private readonly Action expire; private readonly Dictionary<LogoModel, Image> namePreviews = new Dictionary<LogoModel, Image>();
        private Image dentistIcon; private LogoModel selected;
        /// <summary>
        /// saving blocks closing and a second apply while a save runs; compact and editing together
        /// decide which panes are shown.
        /// </summary>
        private bool updating, saving, compact, editing;
        /// <summary>
        /// Dentist has two portrait variants, and the woman option swaps in FemaleDentist for the
        /// preview and the encoded result.
        /// </summary>
        private LogoModel ActiveModel { get { return ReferenceEquals(selected, LogoArtwork.Dentist) && PortraitWoman.IsChecked == true ? LogoArtwork.FemaleDentist : selected; } }
        internal LogoStudioWindow(Window owner, string current, string practice, Func<string, System.Threading.Tasks.Task> save, Action expire)
        {
            this.save = save;
            this.expire = expire;
            // Set before InitializeComponent so that Checked, TextChanged and ValueChanged events
            // raised while loading and seeding controls return early instead of refreshing
            // half-built state.
            updating = true;
            InitializeComponent();
            Owner = owner;
            // For example, an 800x600 work area gives an 800x600 window with a 400x380 minimum,
            // while a larger screen gets 1070x710.
            var area = SystemParameters.WorkArea; Width = Math.Min(1070, area.Width); Height = Math.Min(710, area.Height); MinWidth = Math.Min(400, Width); MinHeight = Math.Min(380, Height);
            SourceInitialized += delegate { NativeTheme.UpdateTitleBar(this); };
            Closing += delegate (object sender, System.ComponentModel.CancelEventArgs e) { if (saving) e.Cancel = true; };
            string brand, tagline; Color primary, accent;
            bool parsed = LogoArtwork.TryRead(current, out selected, out brand, out tagline, out primary, out accent);
            // Fallback when the current value cannot be read: the first model, the trimmed
            // practice name, an empty tagline and that model's default colors.
            if (!parsed) { selected = LogoArtwork.Models[0]; brand = (practice ?? "").Trim(); tagline = ""; primary = ReadColor(selected.Primary); accent = ReadColor(selected.Accent); }
            if (ReferenceEquals(selected, LogoArtwork.FemaleDentist)) { selected = LogoArtwork.Dentist; PortraitWoman.IsChecked = true; } else PortraitMan.IsChecked = true;
            // An existing logo opens on the editor pane in compact layout, while a new one opens
            // on the gallery.
            editing = parsed;
            Title = NativeLanguage.Text(parsed ? "Personnaliser le logo" : "Créer un logo");
            BrandText.Text = brand; Tagline.Text = tagline; PrimaryColor.SelectedColor = primary; AccentColor.SelectedColor = accent;
            PrimaryColor.ValueChanged += Refresh; AccentColor.ValueChanged += Refresh;
            GalleryTitle.Text = LogoArtwork.Models.Length + NativeLanguage.Text(" modèles dentaires");
            foreach (LogoModel model in LogoArtwork.Models)
            {
                Image icon = new Image { Height = 48, Margin = new Thickness(5, 3, 5, 3), Stretch = Stretch.Uniform };
                // Lettered thumbnails get their source later, in RefreshNamePreviews.
                if (LogoArtwork.UsesLetteredPreview(model.Key)) namePreviews.Add(model, icon);
                else icon.Source = LogoArtwork.Emblem(model, ReadColor(model.Primary), ReadColor(model.Accent), null);
                if (ReferenceEquals(model, LogoArtwork.Dentist)) dentistIcon = icon;
                StackPanel content = new StackPanel();
                content.Children.Add(new Border { Background = Brushes.White, CornerRadius = new CornerRadius(5), Child = icon });
                TextBlock label = CabinetPage.Label(NativeLanguage.Text(model.Name), 12, true, false);
                label.TextAlignment = TextAlignment.Center; label.Margin = new Thickness(0, 5, 0, 0);
                content.Children.Add(label);
                RadioButton choice = new RadioButton
                {
                    Style = (Style)FindResource("ModelCard"), GroupName = "CabinetLogoModels", Content = content, IsChecked = ReferenceEquals(model, selected), Tag = model
                };
                System.Windows.Automation.AutomationProperties.SetName(choice, NativeLanguage.Text(model.Name));
                choice.Checked += SelectModel;
                Gallery.Children.Add(choice);
            }
            // Cleared before the refresh calls because Refresh returns at once while updating is
            // true.
            updating = false;
            UpdateDentistIcon();
            RefreshNamePreviews();
            Refresh();
            ContentRendered += delegate {
                // Runs after the first render, when layout exists, so the preselected card can be
                // scrolled into view.
                foreach (RadioButton choice in Gallery.Children) if (choice.IsChecked == true) { choice.BringIntoView(); break; }
            };
        }
        /// <summary>
        /// ColorConverter throws for text it cannot parse.
        /// </summary>
        private static Color ReadColor(string text) { return (Color)ColorConverter.ConvertFromString(text); }
        private void UpdateDentistIcon()
        {
            LogoModel model = PortraitWoman.IsChecked == true ? LogoArtwork.FemaleDentist : LogoArtwork.Dentist;
            dentistIcon.Source = LogoArtwork.Emblem(model, ReadColor(model.Primary), ReadColor(model.Accent), null);
        }
        private void PortraitChanged(object sender, RoutedEventArgs e) { if (updating) return; UpdateDentistIcon(); Refresh(); }
        private void SelectModel(object sender, RoutedEventArgs e)
        {
            if (updating) return;
            LogoModel chosen = (LogoModel)((RadioButton)sender).Tag;
            updating = true;
            // A color follows the new model only if it still equals the old model's default. An
            // untouched primary takes chosen.Primary, while a customised accent is kept.
            if (PrimaryColor.SelectedColor == ReadColor(selected.Primary)) PrimaryColor.Hex = chosen.Primary;
            if (AccentColor.SelectedColor == ReadColor(selected.Accent)) AccentColor.Hex = chosen.Accent;
            selected = chosen; updating = false; Refresh();
        }
        private void Refresh()
        {
            if (updating || selected == null) return;
            Color primary = PrimaryColor.SelectedColor, accent = AccentColor.SelectedColor;
            // Reset is offered only when either color differs from the model's defaults.
            ResetColors.IsEnabled = primary != ReadColor(selected.Primary) || accent != ReadColor(selected.Accent);
            // expanded means the compact gallery tab is showing; Apply then only switches tabs, so
            // validation feedback is hidden and the button stays enabled.
            bool expanded = compact && !editing;
            string brand = BrandText.Text.Trim();
            // MaxLength limits typing only; text assigned in code, such as a parsed or practice
            // name, can be longer, hence the explicit check.
            string error = brand.Length == 0 ? NativeLanguage.Text("Saisissez le texte à afficher sur le logo.") : brand.Length > BrandText.MaxLength ? NativeLanguage.Text("Raccourcissez le texte du logo à 90 caractères.") : "";
            Feedback.Text = expanded ? "" : error;
            SelectedTitle.Text = NativeLanguage.Text(selected.Name);
            PortraitOptions.Visibility = ReferenceEquals(selected, LogoArtwork.Dentist) ? Visibility.Visible : Visibility.Collapsed;
            Apply.Content = NativeLanguage.Text(expanded ? "Personnaliser" : "Utiliser ce logo");
            Apply.IsEnabled = !saving && (expanded || error.Length == 0);
            // An empty brand is previewed with a placeholder name, although Apply stays disabled.
            LogoPreview.Source = LogoArtwork.Preview(ActiveModel, brand.Length == 0 ? NativeLanguage.Text("Nom du cabinet") : brand, Tagline.Text.Trim(), primary, accent);
        }
        private void RefreshNamePreviews()
        {
            string name = BrandText.Text.Trim(); if (name.Length == 0) name = NativeLanguage.Text("Nom du cabinet");
            foreach (var pair in namePreviews)
            { LogoModel model = pair.Key; pair.Value.Source = LogoArtwork.Preview(model, name, "", ReadColor(model.Primary), ReadColor(model.Accent)); }
        }
        private void DraftChanged(object sender, TextChangedEventArgs e) { if (updating) return; if (sender == BrandText) RefreshNamePreviews(); Refresh(); }
        private void ResetClick(object sender, RoutedEventArgs e)
        { updating = true; PrimaryColor.Hex = selected.Primary; AccentColor.Hex = selected.Accent; updating = false; Refresh(); }
        private void LayoutChanged(object sender, SizeChangedEventArgs e)
        { compact = e.NewSize.Width < 730; ArrangePanes(); Gallery.Columns = compact ? Math.Max(2, Math.Min(5, (int)(e.NewSize.Width / 106))) : e.NewSize.Width < 900 ? 3 : 4; }
        private void ArrangePanes()
        {
            CompactTabs.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            GalleryPane.Visibility = compact && editing ? Visibility.Collapsed : Visibility.Visible;
            EditorPane.Visibility = compact && !editing ? Visibility.Collapsed : Visibility.Visible;
            GalleryColumn.Width = new GridLength(compact ? 1 : 1.14, GridUnitType.Star);
            // In compact mode the editor moves into column 0 beside the gallery, and visibility
            // alone decides which pane shows.
            EditorColumn.Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            Grid.SetColumn(EditorPane, compact ? 0 : 1);
            GalleryPane.Margin = new Thickness(0, 0, compact ? 0 : 12, 0);
            ShowEditor.FontWeight = editing ? FontWeights.Bold : FontWeights.Normal;
            ShowGallery.FontWeight = editing ? FontWeights.Normal : FontWeights.Bold;
            // The Apply label and feedback depend on compact and editing, so they are recomputed
            // here.
            Refresh();
        }
        private void GalleryClick(object sender, RoutedEventArgs e) { editing = false; ArrangePanes(); }
        private void EditorClick(object sender, RoutedEventArgs e) { editing = true; ArrangePanes(); BrandText.Focus(); }
        private void CancelClick(object sender, RoutedEventArgs e) { Close(); }
        private async void ApplyClick(object sender, RoutedEventArgs e)
        {
            // In the compact gallery tab, Apply acts as a switch to the editor.
            if (compact && !editing) { EditorClick(sender, e); return; }
            // Guards against double clicks and against invalid text if the button state is stale.
            if (saving || Apply.IsEnabled == false) return;
            saving = true; Surface.IsEnabled = false;
            Feedback.Text = NativeLanguage.Text("Enregistrement du logo…");
            // The encoded drawing is the current preview. saving is cleared before Close so the
            // Closing handler does not cancel it.
            try { string hex = LogoArtwork.Encode((DrawingImage)LogoPreview.Source, ActiveModel, BrandText.Text.Trim(), Tagline.Text.Trim(), PrimaryColor.SelectedColor, AccentColor.SelectedColor); await save(hex); saving = false; Close(); }
            catch (UnauthorizedAccessException) { saving = false; Close(); expire(); }
            catch (Exception ex) { Feedback.Text = ex.Message; }
            finally { saving = false; Surface.IsEnabled = true; }
        }
    }
}
