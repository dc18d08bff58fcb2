using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native;

public sealed partial class SettingsView
{
    private static string EventName(string key)
    {
        // Unknown event keys fall back to the raw key, so a new server event still gets a title.
        return Titles.TryGetValue(key, out string title) ? title : key;
    }

    private WrapPanel SmsGallery()
    {
        WrapPanel gallery = new WrapPanel { Margin = new Thickness(-5, 0, -5, 0) };
        gallery.SizeChanged += (_, e) =>
        {
            // Une à trois colonnes selon la largeur disponible.
            double width = e.NewSize.Width;
            // A zero width arrives before layout; dividing it would give a zero item width and
            // collapse the gallery.
            if (width <= 0) return;
            // From 1120 pixels three columns, from 620 two; at 900 pixels each item is 450 wide.
            gallery.ItemWidth = width / (width >= 1120 ? 3 : width >= 620 ? 2 : 1);
        };
        Body.Children.Add(gallery);
        return gallery;
    }

    private void SmsEditor(DayRow item, string locale, int max, DayRow examples)
    {
        string key = item.Text("eventKey");
        Screen(NativeLanguage.Text(EventName(key)), () => _ = Sms(locale),
            NativeLanguage.Text("Modèles SMS"));
        Grid layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        // The second column starts at zero width so the preview sits under the form until the
        // layout is wide enough.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Body.Children.Add(layout);
        StackPanel editor = Card(layout);
        TextBox message = TextField(editor, NativeLanguage.Text("Message"),
            item.Text("message"), true);
        // Plafond SMS fourni par le modèle, jamais saisi à la main.
        message.MaxLength = max;
        message.MinHeight = 112;
        // Arabic messages are typed right to left; every other locale stays left to right.
        message.FlowDirection = locale == "ar" ?
            FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        CheckBox enabled = Toggle(editor, NativeLanguage.Text("Modèle activé"),
            Flag(item, "enabled"));
        Fact(editor, NativeLanguage.Text("Variables disponibles"),
            string.Join("   ", Strings(item.Get("variables"))
                .Select(v => "{{" + v + "}}")));
        SmsMessageCard preview = new SmsMessageCard(
            NativeLanguage.Text("Aperçu du SMS"), locale, message.Text,
            examples, null, null, Strings(item.Get("variables")))
        { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetRow(preview, 1);
        layout.Children.Add(preview);
        // Prévisualisation à côté du formulaire sur grand écran.
        layout.SizeChanged += (_, e) =>
        {
            // At 780 pixels or more the preview moves to a 360-pixel column spanning both rows;
            // below that it returns to row 1 under the form.
            bool side = e.NewSize.Width >= 780;
            layout.ColumnDefinitions[1].Width = new GridLength(
                side ? 360 : 0);
            Grid.SetColumn(preview, side ? 1 : 0);
            Grid.SetRow(preview, side ? 0 : 1);
            Grid.SetRowSpan(preview, side ? 2 : 1);
        };
        // Le compteur suit la saisie, à la manière de la composition SMS.
        message.TextChanged += (_, _) => preview.SetText(message.Text);
        WrapPanel actions = new WrapPanel();
        editor.Children.Add(actions);
        Button(actions, NativeLanguage.Text("Prévisualiser"), () =>
        { _ = Refresh(); }, false, false);
        Button(actions, NativeLanguage.Text("Rétablir le modèle par défaut"),
            () => message.Text = SmsDefaults.Message(locale, key), false, true);
        Save(Actions, async () =>
        {
            // L'identifiant fourni par le serveur est conservé tel quel,
            // sans devinette ni fusion avec des équivalents par défaut.
            long identifier = item.Require("id").GetInt64();
            await ApiRequest("/api/communications/campaign-templates",
                HttpMethod.Put, new Dictionary<string, object>
                {
                    ["messages"] = new[]
                    {
                        new Dictionary<string, object>
                        {
                            ["id"] = identifier,
                            ["locale"] = item.Text("locale"),
                            ["event_key"] = key,
                            ["message"] = message.Text,
                            ["enabled"] = enabled.IsChecked == true
                        }
                    }
                }, new Dictionary<string, string>
                { ["channel"] = "sms" });
            // Reloading the SMS list afterwards shows the server's stored version rather than the
            // edited text.
            await Sms(locale);
        });
    }
}
