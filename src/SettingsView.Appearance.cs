/*
 * Builds the appearance card: a light/dark pair of radio choices and a grid of palette choices,
 * all made by one shared helper that wraps a preview and two labels in a styled radio button.
 * While the card is loaded, the mode radios follow NativeTheme through its Changed event. Choosing
 * an option calls into NativeTheme, and a false result shows a notice that the choice holds only
 * for this session. Both grids change their column count with the available width.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CyteRel.Native;

public sealed partial class SettingsView
{
    // Choix de l'apparence (clair ou sombre) et de la palette de couleurs,
    // chaque palette accompagnée de son aperçu.
    private void AddAppearanceCards()
    {
        StackPanel appearance = Card(Body, NativeLanguage.Text("Apparence"));
        UniformGrid modes = new UniformGrid { Columns = 2 };
        // The grid shows two columns at 440 or wider and one below that, so a width of 500 gives 2
        // and a width of 400 gives 1.
        modes.SizeChanged += (_, e) => modes.Columns =
            e.NewSize.Width >= 440 ? 2 : 1;
        appearance.Children.Add(modes);
        RadioButton light = AddModeChoice(modes, false);
        RadioButton dark = AddModeChoice(modes, true);
        // This reads NativeTheme.IsDark again each time, so the radios match the theme even when
        // it was changed somewhere else.
        Action syncMode = () =>
        {
            light.IsChecked = !NativeTheme.IsDark;
            dark.IsChecked = NativeTheme.IsDark;
        };
        // The handler is added on Loaded and removed on Unloaded, so Changed does not keep this
        // card alive after it leaves the tree. The first call catches any change made before the
        // card loaded.
        appearance.Loaded += delegate { NativeTheme.Changed += syncMode; syncMode(); };
        appearance.Unloaded += delegate { NativeTheme.Changed -= syncMode; };

        TextBlock paletteTitle = CabinetPage.Label(NativeLanguage.Text("Palette de couleurs"), 16, true);
        paletteTitle.Margin = new Thickness(0, 10, 0, 4);
        appearance.Children.Add(paletteTitle);
        UniformGrid palettes = new UniformGrid { Columns = 3 };
        palettes.SizeChanged += (_, e) => palettes.Columns =
            e.NewSize.Width >= 660 ? 3 : e.NewSize.Width >= 430 ? 2 : 1;
        appearance.Children.Add(palettes);

        foreach (InterfacePalette palette in NativeTheme.Palettes)
        {
            // The PalettePreview template comes from the dictionary merged in the constructor, and
            // the palette object is its content.
            ContentPresenter preview = new ContentPresenter
            {
                Content = palette,
                ContentTemplate = (DataTemplate)FindResource("PalettePreview"),
                Margin = new Thickness(0, 0, 0, 8)
            };
            AddThemeChoice(palettes, "CabinetPalette", palette.Name,
                palette.Description, preview, Dock.Top,
                palette == NativeTheme.Palette, () =>
                {
                    // The active palette is not selected again, and a false return from
                    // SelectPalette shows the session-only notice.
                    if (palette != NativeTheme.Palette &&
                        !NativeTheme.SelectPalette(palette))
                        SetNotice(NativeLanguage.Text(
                            "Palette appliquée pour cette session."));
                });
        }
    }

    /// <summary>
    /// Each mode choice is a glyph inside a rounded badge, docked to the left of the labels.
    /// </summary>
    private RadioButton AddModeChoice(Panel modes, bool dark)
    {
        // Clair ou sombre, deux choix égaux.
        TextBlock icon = new TextBlock
        {
            Text = dark ? "\uE708" : "\uE706",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 19, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference lets the colour follow theme changes without rebuilding the
        // control.
        icon.SetResourceReference(TextBlock.ForegroundProperty, "PatientAccent");
        Border badge = new Border
        {
            Child = icon, CornerRadius = new CornerRadius(9),
            Width = 36, Height = 36, Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        badge.SetResourceReference(Border.BackgroundProperty, "PatientAccentSurface");
        return AddThemeChoice(modes, "CabinetAppearance",
            dark ? "Sombre" : "Clair",
            dark ? "Des surfaces sombres et un texte clair." :
                "Des surfaces claires et un texte foncé.", badge, Dock.Left,
            dark == NativeTheme.IsDark, () =>
            {
                // Setting IsChecked in syncMode raises Checked and reaches this callback, so this
                // guard stops a theme change made elsewhere from being flipped back.
                if (dark == NativeTheme.IsDark) return;
                // Toggle flips the mode and does not set it, so it must only run when the
                // requested mode differs. appearanceChanged runs whether or not the change was
                // applied.
                bool applied = NativeTheme.Toggle();
                appearanceChanged?.Invoke();
                if (!applied)
                    SetNotice(NativeLanguage.Text(
                        "Windows a appliqué le thème pour cette session."));
            });
    }

    /// <summary>
    /// GroupName makes the radios exclusive within one group, here modes or palettes.
    /// </summary>
    private RadioButton AddThemeChoice(Panel parent, string group, string title,
        string description, FrameworkElement preview, Dock placement,
        bool selected, Action select)
    {
        // The same translated strings serve as the visible labels and as the automation name and
        // help text.
        string accessibleName = NativeLanguage.Text(title);
        string accessibleDescription = NativeLanguage.Text(description);
        DockPanel content = new DockPanel();
        // The preview is added first, so the DockPanel docks it and the labels fill the remaining
        // space.
        DockPanel.SetDock(preview, placement);
        content.Children.Add(preview);
        StackPanel labels = new StackPanel();
        labels.Children.Add(CabinetPage.Label(accessibleName, 15, true));
        labels.Children.Add(CabinetPage.Label(accessibleDescription, 13, false, true));
        content.Children.Add(labels);
        // IsChecked is set before the Checked handler is attached, so the initial selection does
        // not call select.
        RadioButton choice = new RadioButton
        {
            GroupName = group, IsChecked = selected, Content = content,
            Style = (Style)FindResource("SettingsThemeChoice")
        };
        AutomationProperties.SetName(choice, accessibleName);
        AutomationProperties.SetHelpText(choice, accessibleDescription);
        // Checked fires on every change to checked, including the ones syncMode makes in code.
        choice.Checked += (_, _) => select();
        parent.Children.Add(choice);
        return choice;
    }
}
