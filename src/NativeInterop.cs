using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyteRel.Native
{
    /// <summary>
    /// Plain controls in the look of the Windows desktop, for forms built in code, and the system
    /// settings they follow.
    /// </summary>
    internal static class NativeInterop
    {
        /// <summary>True while Windows runs a high-contrast theme.</summary>
        internal static bool HighContrast { get { return SystemParameters.HighContrast; } }

        /// <summary>A theme brush of the record, e.g. "Border" gives PatientBorder.</summary>
        internal static Brush NativeBrush(string key)
        {
            return (Brush)Application.Current.FindResource("Patient" + key);
        }

        internal static StackPanel Column()
        {
            return new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        }

        /// <summary>
        /// A text box named by its placeholder for screen readers and tooltips; multiline boxes
        /// accept returns and wrap.
        /// </summary>
        internal static TextBox Box(string placeholder, string value, bool multiline = false)
        {
            var box = new TextBox { Text = value ?? "", AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multiline ? 64 : 34, Margin = new Thickness(0, 0, 0, 8), ToolTip = placeholder };
            AutomationProperties.SetName(box, placeholder);
            return box;
        }

        /// <summary>The draft's value for the key, or null when the draft has none.</summary>
        internal static string field(Dictionary<string, string> draft, string key)
        {
            string value;
            return draft != null && draft.TryGetValue(key, out value) ? value : null;
        }

        internal static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        }

        internal static Button Action(string text)
        {
            return new Button { Content = text, MinHeight = 34, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 2, 6, 3) };
        }

        /// <summary>
        /// A button that runs click; a primary one takes the record's primary colours, and a border
        /// brush, when given, outlines it.
        /// </summary>
        internal static Button Button(string text, string tooltip, System.Action click, bool primary, Brush border)
        {
            var button = Action(text);
            button.ToolTip = tooltip;
            AutomationProperties.SetHelpText(button, tooltip);
            if (primary) { button.SetResourceReference(Control.BackgroundProperty, "PatientPrimary"); button.SetResourceReference(Control.ForegroundProperty, "PatientOnPrimary"); }
            if (border != null) button.BorderBrush = border;
            button.Click += (sender, args) => click();
            return button;
        }
    }
}
