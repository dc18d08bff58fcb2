/*
 * Builds the edit form for one message template of a channel, starting from a source map and from
 * example patient values used in the preview. The fields depend on the channel: e-mail adds a
 * subject and a style, and WhatsApp adds the approved template's name, language and parameters. A
 * preview below the form follows the message body as it is typed. Save receives every control,
 * with null for fields the channel does not show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows.Controls;

namespace CyteRel.Native;

public sealed partial class SettingsView
{
    /// <summary>
    /// For a new template the caller passes an empty source map.
    /// </summary>
    private void DocumentMessageForm(string channel, Dictionary<string, object> source, DayRow examples)
    {
        // A template counts as existing only when the source holds an id; otherwise the save posts
        // a null id to create one.
        bool existing = source.ContainsKey("id");
        // The back action reopens the template list of the same channel.
        Screen(NativeLanguage.Text(existing ?
            "Modifier le message" : "Créer un modèle de message"),
            () => Run(() => DocumentMessages(channel)), NativeLanguage.Text("Modèles de messages"));
        // E-mail gets a fixed title; any other channel is upper-cased, so "sms" becomes "SMS".
        StackPanel card = Card(Body, channel == "email" ? "E-mail" : channel.ToUpperInvariant());
        TextBox name = TextField(card, NativeLanguage.Text("Nom du modèle"),
            DocumentStudio.Text(source, "name", ""));
        name.MaxLength = 120;
        ComboBox purpose = Option(card, NativeLanguage.Text("Usage"), new[] {
            CabinetPage.Pair("transactional", NativeLanguage.Text("Suivi du patient")),
            CabinetPage.Pair("promotional", NativeLanguage.Text("Promotion")) },
            DocumentStudio.Text(source, "purpose", "transactional"));
        // These stay null for channels that don't show them. Save skips the subject and WhatsApp
        // checks when they are null, and a null design stores the style "plain".
        TextBox subject = null, waName = null, waLang = null, waParams = null;
        ComboBox design = null;
        if (channel == "email")
        {
            // When the source has no subject, the field starts with the template name.
            subject = TextField(card, NativeLanguage.Text("Objet"),
                DocumentStudio.Text(source, "subject", name.Text));
            subject.MaxLength = 250;
            design = Option(card, NativeLanguage.Text("Style de l’e-mail"), new[] {
                CabinetPage.Pair("plain", NativeLanguage.Text("Texte simple")),
                CabinetPage.Pair("modern", NativeLanguage.Text("Moderne")),
                CabinetPage.Pair("classic", NativeLanguage.Text("Classique")),
                CabinetPage.Pair("minimal", NativeLanguage.Text("Minimaliste")),
                CabinetPage.Pair("dental", NativeLanguage.Text("Dentaire")),
                CabinetPage.Pair("professional", NativeLanguage.Text("Professionnel")),
                CabinetPage.Pair("elegant", NativeLanguage.Text("Élégant")) },
                DocumentStudio.Text(source, "email_style", "modern"));
        }
        TextBox body = TextField(card, NativeLanguage.Text("Message"),
            DocumentStudio.Text(source, "body", ""), true);
        body.MinHeight = 140;
        // Length caps per channel: 480 for SMS, 20000 for email, 1600 for the others.
        body.MaxLength = channel == "sms" ? 480 : channel == "email" ? 20000 : 1600;
        if (channel == "whatsapp")
        {
            waName = TextField(card, NativeLanguage.Text("Nom du modèle WhatsApp approuvé"),
                DocumentStudio.Text(source, "provider_template.name", ""));
            waLang = TextField(card, NativeLanguage.Text("Langue du modèle"),
                DocumentStudio.Text(source, "provider_template.language", "fr"));
            // Stored parameters are shown one per line, the same form Save splits them back from.
            waParams = TextField(card, NativeLanguage.Text("Paramètres du modèle (un par ligne)"),
                string.Join("\n", Strings(DocumentStudio.Get(source, "provider_template.parameters"))), true);
        }
        if (channel == "sms")
        {
            // Aperçu SMS dans le formulaire lui-même, actualisé au fil de la saisie.
            SmsMessageCard smsPreview = new SmsMessageCard(
                NativeLanguage.Text("Aperçu du SMS"), "fr", body.Text, examples);
            Body.Children.Add(smsPreview);
            // The card starts from the current body text, and each later edit redraws it through
            // ShowDraft.
            RenderCampaignDraft(body, smsPreview);
        }
        else
        {
            // The variables of the template are filled with the example patient's values.
            StackPanel preview = Card(Body, NativeLanguage.Text("Aperçu"));
            TextBlock sample = CabinetPage.Label("", 15, false);
            preview.Children.Add(sample);
            UpdateCampaignSample(body, sample, examples);
        }
        // Saving updates a stored template or adds a new one, then the list for the same channel
        // is reloaded.
        Save(Actions, () => Save(existing, source, channel, name, purpose, subject, waName, waLang, waParams, design, body));
    }
}
