/*
 * Builds the settings screen for one messaging channel from the server row original: a sender
 * field, enable toggles, and a save action that sends them with PATCH to /api/settings/{channel}.
 * For SMS with a verification child row, a second card shows request, confirm and refresh buttons
 * according to flags in that row. Confirming and refreshing reload the messaging screen through
 * Messaging.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Controls;

namespace CyteRel.Native;

public sealed partial class SettingsView
{
    private void Sender(string channel, string name, DayRow original)
    {
        Screen(NativeLanguage.Text("Configurer ") + name, () =>
            Run(Messaging), "Messagerie");
        StackPanel card = Card(Body, name);
        // Le nom est géré par Dralalia : affiché, jamais saisi.
        if (original.Text("senderName") != "")
            Fact(card, NativeLanguage.Text("Nom d’expéditeur"), original.Text("senderName"));
        // When the server supplies a sender name, the number field holds the practice mobile used
        // for verification, not the sending number.
        string sendLabel = original.Text("senderName") != "" ?
            "Mobile du cabinet pour la vérification" : "Numéro d’envoi";
        TextBox phone = TextField(card, channel == "sms" ?
            NativeLanguage.Text(sendLabel) : "Expéditeur",
            original.Text("sender"), false);
        CheckBox enabled = Toggle(card, NativeLanguage.Text("Activer le canal"),
            Flag(original, "enabled"));
        // Only WhatsApp gets the assistant toggle; on other channels assistant is null, so
        // assistant_enabled is sent as false.
        CheckBox assistant = channel == "whatsapp" ? Toggle(card,
            NativeLanguage.Text("Activer l’assistant"),
            Flag(original, "assistantEnabled")) : null;
        // The controls are captured here and read when Save runs, so the values sent are the ones
        // shown at that moment.
        Save(Actions, async () =>
            await ApiRequest($"/api/settings/{channel}", new HttpMethod("PATCH"), new Dictionary<string, object>
            {
                ["sender"] = phone.Text,
                ["enabled"] = enabled.IsChecked == true,
                ["assistant_enabled"] = assistant?.IsChecked == true
            }));
        DayRow verification = original.Child("verification");
        // The verification card appears only for SMS when the row has a verification child.
        if (channel != "sms" || verification == null) return;
        StackPanel mobile = Card(Body, NativeLanguage.Text("Vérification du numéro"));
        Fact(mobile, NativeLanguage.Text("Numéro"),
            Flag(verification, "phoneVerified") ? NativeLanguage.Text("Vérifié") : "À vérifier");
        // The endpoint is appended to the verification path, so "/request-code" posts to
        // .../verification/request-code. The default message keeps the {{code}} placeholder.
        Action<string, string> request = (endpoint, made) => _ = ActionForm(
            $"/api/settings/messaging/sms/verification{endpoint}", new[]
            {
                new FormField("mobile", NativeLanguage.Text("Mobile de test"), true, verification.Text("phone")),
                new FormField("message", NativeLanguage.Text("Message de vérification"), true,
                    NativeLanguage.Text("Votre code de vérification Dralalia est {{code}}."), true)
            }, verification);
        if (Flag(verification, "canRequestCode"))
            Button(mobile, NativeLanguage.Text("Envoyer le code de vérification"),
                () => request("/request-code", NativeLanguage.Text("Envoyer le code de vérification")), false, false);
        // Code entry appears only while a code is pending, and confirming sends the typed code
        // with the current phone field text.
        if (Flag(verification, "codePending"))
        {
            TextBox code = Input(mobile, NativeLanguage.Text("Code reçu"), "", false);
            Button(mobile, NativeLanguage.Text("Confirmer le code"), async () =>
            {
                await ApiRequest("/api/settings/messaging/sms/verification/confirm", HttpMethod.Post,
                    new Dictionary<string, object> { ["code"] = code.Text, ["phone"] = phone.Text });
                await Messaging();
            }, false, false);
        }
        if (Flag(verification, "phoneVerified"))
            Button(mobile, NativeLanguage.Text("Actualiser l’approbation"), async () =>
            { await ApiRequest("/api/settings/messaging/sms/verification", HttpMethod.Get); _ = Messaging(); }, false, false);
    }
}
