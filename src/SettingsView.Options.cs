/*
 * Turns studio field descriptions into input controls: toggles become check boxes, selects become
 * combo boxes with localized option labels, and every other type becomes a text box. Each control
 * sends edits to the update callback as the field key plus a bool, option key, int or string, and
 * its starting value comes from source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native;

public sealed partial class SettingsView
{
    /// <summary>
    /// Keys are mapped to French labels before translation, and any unknown key, including paper
    /// sizes other than Letter, passes through unchanged.
    /// </summary>
    private static string StudioOption(string key) => key switch
    {
        "" => "Selon le modèle",
        "sans" => "Sans empattement",
        "serif" => "Avec empattement",
        "comfortable" => "Aéré",
        "compact" => "Compact",
        "month" => "Mois",
        "quarter" => "Trimestre",
        "year" => "Année",
        "left" => "Gauche",
        "center" => "Centre",
        "right" => "Droite",
        // Format de papier localisé.
        "Letter" => "Lettre",
        _ => key
    };

    private void StudioFieldControl(StackPanel panel, StudioField field,
        Dictionary<string, object> source, Action<string, object> update)
    {
        string key = field.key;
        string label = NativeLanguage.Text(field.label);
        if (field.type == "toggle")
        {
            CheckBox check = Toggle(panel, label,
                DocumentStudio.Flag(source, key, false));
            RoutedEventHandler changed = (_, _) => update(key,
                check.IsChecked == true);
            check.Checked += changed;
            check.Unchecked += changed;
        }
        else if (field.type == "select")
        {
            ComboBox box = Option(panel, label, field.options.Select(k =>
                CabinetPage.Pair(k, NativeLanguage.Text(StudioOption(k)))),
                DocumentStudio.Text(source, key, field.options[0]));
            box.SelectionChanged += (_, _) => update(key,
                CabinetPage.Choice(box));
        }
        else
        {
            TextBox box = TextField(panel, label, DocumentStudio.Text(source, key, ""),
                field.type == "textarea");
            if (key == "body") box.MinHeight = 180;
            // Number and colour fields stay left-to-right whatever the surrounding flow direction.
            if (field.type == "number" || key.EndsWith("Color", StringComparison.Ordinal))
                box.FlowDirection = FlowDirection.LeftToRight;
            // In a number field, text that parses as an int is sent as an int and anything else as
            // the raw string, so "12" gives 12 and "12a" gives "12a".
            box.TextChanged += (_, _) => update(key, field.type == "number" &&
                int.TryParse(box.Text, out int number) ? number : box.Text);
        }
    }
}
