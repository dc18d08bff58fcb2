/*
 * Shows an SMS template as a message bubble, replacing {{name}} placeholders with preview values.
 * Without an edit action the card is read-only and shows the sender name; with one it shows an
 * edit button and clamps the text. ShowDraft can re-render a new draft with the samples and
 * allow-list kept from construction.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace CyteRel.Native;

internal partial class SmsMessageCard : UserControl
{
    /// <summary>
    /// Placeholder names are lowercase letters and underscores, with optional spaces inside the
    /// braces.
    /// </summary>
    private static readonly Regex token = new("\\{\\{\\s*([a-z_]+)\\s*\\}\\}", RegexOptions.CultureInvariant);
    private readonly DayRow samples;
    private readonly HashSet<string> allowedVariables;

    internal SmsMessageCard(string title, string locale, string draft, DayRow previewValues, Action edit = null, bool? enabled = null, IEnumerable<string> variables = null)
    {
        InitializeComponent();
        samples = previewValues;
        // A null list means no allow-list, and RenderDraft then replaces only tightly written
        // placeholders.
        allowedVariables = variables == null ? null : new HashSet<string>(variables);
        Title.Text = title;
        Thread.FlowDirection = locale == "ar" ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        // Read-only mode: the sender is the clinic or practice name via TeamView.First, hidden
        // when empty, and the edit tools are hidden.
        if (edit == null) { Sender.Text = previewValues == null ? "" : TeamView.First(previewValues.Text("clinic_name"), previewValues.Text("practice_name")); Sender.Visibility = DashboardView.Show(Sender.Text.Length > 0); Tools.Visibility = Visibility.Collapsed; }
        else
        {
            Edit.Click += (_, _) => edit();
            AutomationProperties.SetName(Edit, NativeLanguage.Text("Modifier le modèle") + " – " + title);
            Message.MaxHeight = 80; Message.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        // Without an enabled value the active/inactive badge is hidden.
        if (enabled == null) State.Visibility = Visibility.Collapsed;
        else { StateLabel.Text = NativeLanguage.Text(enabled.Value ? "Actif" : "Inactif"); StateDot.SetResourceReference(Shape.FillProperty, enabled.Value ? "PatientAccent" : "PatientMuted"); }
        ShowDraft(draft);
    }
    internal void ShowDraft(string draft) => Message.Text = RenderDraft(draft, samples, allowedVariables);
    /// <summary>
    /// Fixed sample values for previews; a missing identity leaves the practice name empty, so its
    /// placeholder stays visible.
    /// </summary>
    internal static DayRow CampaignSamples(DayRow identity) =>
        new(new Dictionary<string, object> { ["first_name"] = "Alex", ["last_name"] = "Martin", ["practice_name"] = identity == null ? "" : identity.Text("practiceName"), ["appointment_date"] = NativeLanguage.Text("[date du rendez-vous]"), ["action_link"] = NativeLanguage.Text("[lien personnel]"), ["google_review_link"] = NativeLanguage.Text("[lien d’avis Google]") });

    /// <summary>
    /// With no allow-list only exact "{{name}}" forms are replaced and "{{ name }}" stays literal;
    /// with one, spacing is accepted but the name must be listed. A blank value also keeps the
    /// token, so "Bonjour {{first_name}}" gives "Bonjour Alex" with the campaign samples.
    /// </summary>
    internal static string RenderDraft(string draft, DayRow values, HashSet<string> allowed = null)
    {
        return token.Replace(draft ?? "", match =>
        {
            var name = match.Groups[1].Value;
            if (allowed == null ? match.Value != "{{" + name + "}}" : !allowed.Contains(name)) return match.Value;
            var value = values == null ? "" : values.Text(name);
            return string.IsNullOrWhiteSpace(value) ? match.Value : value;
        });
    }
}
