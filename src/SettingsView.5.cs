using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows.Controls;

namespace CyteRel.Native;

public sealed partial class SettingsView
{
    private void DocumentMessageForm(string channel, Dictionary<string, object> source, DayRow examples)
    {
        // A template counts as existing only when the source holds an id; otherwise the save posts
        // a null id to create one.
        bool existing = source.ContainsKey("id");
        Screen(NativeLanguage.Text(existing ?
            "Modifier le message" : "Créer un modèle de message"),
            () => Run(() => DocumentMessages(channel)), NativeLanguage.Text("Modèles de messages"));
        StackPanel card = Card(Body, channel == "email" ? "E-mail" : channel.ToUpperInvariant());
        TextBox name = TextField(card, NativeLanguage.Text("Nom du modèle"),
            DocumentStudio.Text(source, "name", ""));
        name.MaxLength = 120;
        ComboBox purpose = Option(card, NativeLanguage.Text("Usage"), new[] {
            CabinetPage.Pair("transactional", NativeLanguage.Text("Suivi du patient")),
            CabinetPage.Pair("promotional", NativeLanguage.Text("Promotion")) },
            DocumentStudio.Text(source, "purpose", "transactional"));
        TextBox subject = null, waName = null, waLang = null, waParams = null;
        ComboBox design = null;
        if (channel == "email")
        {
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
            waParams = TextField(card, NativeLanguage.Text("Paramètres du modèle (un par ligne)"),
                string.Join("\n", Strings(DocumentStudio.Get(source, "provider_template.parameters"))), true);
        }
        if (channel == "sms")
        {
            // Aperçu SMS dans le formulaire lui-même, actualisé au fil de la saisie.
            SmsMessageCard smsPreview = new SmsMessageCard(
                NativeLanguage.Text("Aperçu du SMS"), "fr", body.Text, examples);
            Body.Children.Add(smsPreview);
            body.TextChanged += (_, _) => smsPreview.SetText(body.Text);
        }
        else
        {
            // Le serveur interprète les variables du modèle mis en forme.
            StackPanel preview = Card(Body, NativeLanguage.Text("Aperçu"));
            TextBlock sample = CabinetPage.Label("", 15, false);
            preview.Children.Add(sample);
            // Each keystroke posts a synchronous render call to the server, with example 0 and no
            // design outside email.
            Action show = () => sample.Text = DocumentStudio.Text(ControlPanel.Post("/api/messaging/render",
                new Dictionary<string, object> { ["body"] = body.Text, ["channel"] = channel,
                    ["purpose"] = CabinetPage.Choice(purpose),
                    ["design"] = design == null ? null : CabinetPage.Choice(design), ["exampleId"] = 0 }, Session), "body", "");
            show();
            body.TextChanged += (_, _) => show();
        }
        Save(Actions, async () =>
        {
            Dictionary<string, object> payload = new Dictionary<string, object> {
                ["id"] = existing ? source["id"] : null, ["channel"] = channel, ["language"] = DocumentStudio.Text(source, "language", Controller.Surface),
                ["name"] = name.Text.Trim(), ["subject"] = subject?.Text ?? "", ["body"] = body.Text, ["enabled"] = DocumentStudio.Flag(source, "enabled", true),
                ["locale"] = DocumentStudio.Text(source, "locale", "fr"), ["purpose"] = CabinetPage.Choice(purpose), ["design"] = CabinetPage.Choice(design),
                ["exampleId"] = DocumentStudio.Text(source, "exampleId") };
            if (channel == "whatsapp") payload["providerTemplate"] = new Dictionary<string, object> {
                ["name"] = waName?.Text ?? "", ["language"] = waLang?.Text ?? "",
                ["parameters"] = waParams?.Text.Split('\n') ?? Array.Empty<string>() };
            await ApiRequest("/api/messaging/templates", HttpMethod.Post, payload);
            // After saving, the list for the same channel is reloaded.
            await DocumentMessages(channel);
        });
    }
}
