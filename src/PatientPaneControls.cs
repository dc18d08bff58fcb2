/*
 * Builds themed WPF controls for a patient pane and reads loosely typed record dictionaries. Each
 * control factory creates an element, ties its brushes to resource keys, appends it to the given
 * panel and returns it for the caller to keep. The dictionary helpers read missing or null entries
 * as empty text or zero, decide whether two records are the same item, copy selected string
 * fields, and format date strings for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CyteRel.Native
{
    internal static class PatientPaneControls
    {
        /// <summary>
        /// Radio buttons with no group name act as one group per parent, so buttons added to the
        /// same row exclude each other.
        /// </summary>
        internal static RadioButton Radio(Panel row, string label)
        {
            var radio = new RadioButton { Content = label, Margin = new Thickness(2) };
            row.Children.Add(radio);
            return radio;
        }

        internal static TextBlock Text(string label, bool secondary = false)
        {
            var text = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 6) };
            // A resource reference is looked up dynamically, so the brush follows whichever value
            // the resources currently hold for that key.
            text.SetResourceReference(TextBlock.ForegroundProperty, secondary ? "PatientMuted" : "PatientText");
            return text;
        }

        internal static TextBox Input(StackPanel panel, string label, bool multi = false)
        {
            // The caption goes in before the box, so it sits directly above it in the stack.
            panel.Children.Add(Text(label));
            // A multi-line box accepts Enter, wraps, starts at least 110 high and shows a scroll
            // bar only when needed; a single-line box stays at 32 with no scroll bar.
            var box = new TextBox { Margin = new Thickness(0, 0, 0, 10), AcceptsReturn = multi, TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multi ? 110 : 32, VerticalScrollBarVisibility = multi ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden };
            // Giving the box the caption as its automation name lets screen readers announce it.
            AutomationProperties.SetName(box, label);
            box.SetResourceReference(Control.BackgroundProperty, "PatientSurface");
            box.SetResourceReference(Control.ForegroundProperty, "PatientText");
            box.SetResourceReference(Control.BorderBrushProperty, "PatientBorder");
            panel.Children.Add(box);
            return box;
        }

        internal static Button Button(Panel panel, string label, RoutedEventHandler click)
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 3, 8, 6), Padding = new Thickness(12, 6, 12, 6), HorizontalAlignment = HorizontalAlignment.Left };
            button.SetResourceReference(Control.BackgroundProperty, "PatientSurface");
            button.SetResourceReference(Control.ForegroundProperty, "PatientAccent");
            button.SetResourceReference(Control.BorderBrushProperty, "PatientBorder");
            button.Click += click;
            panel.Children.Add(button);
            return button;
        }

        internal static bool Matches(IDictionary<string, object> a, IDictionary<string, object> b)
        {
            if (a == null || b == null) return false;
            // An entry id, if either record has one, decides alone; for example, a record with an
            // entry id never matches one without it, even when their appointment ids agree.
            if (Str(a, "clinicalEntryId") != "" || Str(b, "clinicalEntryId") != "")
                return Str(a, "clinicalEntryId") != "" && Str(a, "clinicalEntryId") == Str(b, "clinicalEntryId");
            if (Str(a, "interventionId") != "" || Str(b, "interventionId") != "")
                return Str(a, "interventionId") != "" && Str(a, "interventionId") == Str(b, "interventionId") && Str(a, "stepId") == Str(b, "stepId");
            // Two records with none of these ids never match, because an empty appointment id
            // fails.
            return Str(a, "appointmentId") != "" && Str(a, "appointmentId") == Str(b, "appointmentId");
        }

        internal static string Str(IDictionary<string, object> data, string name)
        {
            object value;
            // A present key with a null value also gives an empty string.
            return data != null && data.TryGetValue(name, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        internal static decimal Number(IDictionary<string, object> data, string name)
        {
            object value;
            // A missing key or a null dictionary reads as 0.
            return Convert.ToDecimal(data != null && data.TryGetValue(name, out value) ? value : null, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies each listed key whose value is a non-empty string. Returns false as soon as a
        /// listed key holds something other than a string; a null source copies nothing.
        /// </summary>
        internal static bool CopyIfPresent(IDictionary<string, object> source, IDictionary<string, object> target, string[] keys)
        {
            if (source == null) return true;
            foreach (var key in keys)
            {
                object value;
                if (!source.TryGetValue(key, out value) || value == null) continue;
                var text = value as string;
                // Keys copied before this point stay in the target, so a false result can leave a
                // partial copy.
                if (text == null) return false;
                if (text != "") target[key] = text;
            }
            return true;
        }

        internal static string Date(string value, CultureInfo culture = null)
        {
            DateTimeOffset parsed;
            // Parsing is culture-independent and treats input without an offset as local time;
            // text that fails to parse is returned unchanged.
            return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed) ? parsed.ToString("d MMM yyyy", culture ?? NativeLanguage.Culture) : value;
        }
    }
}
