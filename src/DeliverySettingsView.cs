/*
 * Loads the AI, mail and SMS delivery settings from a local service into a WPF form, lets the user
 * edit them, and sends them back through the same ConnectionSettingsAsync call. Open resets the
 * form, reads with a null payload and fills the controls. SaveClick sends a payload built from the
 * controls. Both async paths record the visit counter on entry and drop their results if Reset has
 * run since. Stored secrets are not loaded into the form: labels only say whether one is saved,
 * and the secret boxes are emptied after a successful save.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native
{
    public partial class DeliverySettingsView : UserControl {

        /// <summary>
        /// Set by Open and cleared by Reset; SaveClick reads it to send the payload.
        /// </summary>
        private LocalService service;

        private ClinicApi api;

        // Bumped on every reset so that late replies from an earlier opening are ignored.
        private int visit;

        /// <summary>
        /// True from the start of SaveClick until its finally block, if the visit is unchanged;
        /// CloseClick refuses to close while it is set.
        /// </summary>
        internal bool Saving { get; private set; }

        /// <summary>
        /// Raised only by CloseClick.
        /// </summary>
        internal event Action Closed;

        public DeliverySettingsView() {
            this.InitializeComponent();
        }

        /// <summary>
        /// The handler may fire while the XAML is still loading, before both panels exist. Index 1
        /// means a named sender, and any other index shows the phone fields.
        /// </summary>
        private void SenderModeChanged(object sender, SelectionChangedEventArgs e) {
            if (this.PhoneFields == null || this.NameFields == null) {
                return;
            }
            bool byName = this.SenderMode.SelectedIndex == 1;
            this.PhoneFields.Visibility = byName ? Visibility.Collapsed : Visibility.Visible;
            this.NameFields.Visibility = byName ? Visibility.Visible : Visibility.Collapsed;
        }

        private void MailHostChanged(object sender, TextChangedEventArgs e) {
            if (this.GmailHelp == null) {
                return;
            }
            // Trimming and dropping trailing dots lets "smtp.gmail.com." or " smtp.gmail.com "
            // match too.
            string host = this.HostName.Text.Trim().TrimEnd('.');
            bool gmail = string.Equals(host, "smtp.gmail.com", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "smtp.googlemail.com", StringComparison.OrdinalIgnoreCase);
            this.GmailHelp.Visibility = gmail ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The visit is incremented first, so any load or save still awaiting sees a different
        /// number and discards its reply.
        /// </summary>
        internal void Reset() {
            this.visit++;
            this.service = null;
            this.api = null;
            this.MailPassword.Clear();
            this.SmsToken.Clear();
            this.AiKey.Clear();
            this.AiModel.Clear();
            this.AiEnabled.IsChecked = false;
            this.HostName.Clear();
            this.Port.Clear();
            this.FromAddress.Clear();
            this.MailUser.Clear();
            this.SenderMode.SelectedIndex = 0;
            this.SenderName.Clear();
            this.MessagingServiceSid.Clear();
            this.AccountSid.Clear();
            this.PhoneSid.Clear();
            this.VerificationFrom.Clear();
            this.MailEnabled.IsChecked = this.SmsEnabled.IsChecked = false;
            this.Status.Text = "";
            this.Saving = false;
        }

        internal async void Open(LocalService local, ClinicApi client) {
            this.Reset();
            // Captured after Reset so that this call's own increment counts as the current visit.
            int current = this.visit;
            this.service = local;
            this.api = client;
            // Editing stays off until the load succeeds. If it fails, only Close is usable and the
            // error is shown.
            this.Fields.IsEnabled = this.SaveButton.IsEnabled = false;
            this.CloseButton.IsEnabled = true;
            this.CloseButton.Focus();
            this.Status.Text = "Lecture des réglages…";
            try {
                // A null payload reads the settings, while SaveClick passes an object to write
                // them.
                DayRow settings = await this.service.ConnectionSettingsAsync(this.api.ActiveSession(), null);
                if (current != this.visit) {
                    return;
                }
                DayRow ai = settings.Child("ai");
                // Equals(object, true) holds only for a boxed true, so a missing or non-boolean
                // value leaves the box unchecked.
                this.AiEnabled.IsChecked = Equals(ai.Get("enabled"), true);
                this.AiModel.Text = ai.Text("model");
                this.AiKeyLabel.Content = Equals(ai.Get("hasKey"), true) ? "Clé API OpenAI (déjà enregistrée)" : "Clé API OpenAI";
                DayRow mail = settings.Child("mail");
                DayRow sms = settings.Child("sms");
                this.MailEnabled.IsChecked = Equals(mail.Get("enabled"), true);
                this.HostName.Text = mail.Text("host");
                this.Port.Text = mail.Text("port");
                this.MailUser.Text = mail.Text("username");
                // Any value other than "starttls" selects index 0, which SaveClick writes back as
                // "tls".
                this.Security.SelectedIndex = mail.Text("security") == "starttls" ? 1 : 0;
                this.FromAddress.Text = mail.Text("from");
                this.PasswordLabel.Content = Equals(mail.Get("hasPassword"), true) ? "Mot de passe SMTP (déjà enregistré)" : "Mot de passe SMTP";
                this.SmsEnabled.IsChecked = Equals(sms.Get("enabled"), true);
                // Any sender mode other than "name" falls back to phone, matching the "phone" that
                // SaveClick writes.
                this.SenderMode.SelectedIndex = sms.Text("senderMode") == "name" ? 1 : 0;
                this.SenderName.Text = sms.Text("senderName");
                this.MessagingServiceSid.Text = sms.Text("serviceSid");
                this.AccountSid.Text = sms.Text("accountSid");
                this.PhoneSid.Text = sms.Text("phoneSid");
                this.VerificationFrom.Text = sms.Text("verificationFrom");
                this.TokenLabel.Content = Equals(sms.Get("hasToken"), true) ? "Jeton Twilio (déjà enregistré)" : "Jeton Twilio";
                this.Fields.IsEnabled = this.SaveButton.IsEnabled = true;
                this.Status.Text = "";
            } catch (Exception ex) {
                if (current == this.visit) {
                    this.Status.Text = ex.Message;
                }
            }
        }

        private async void SaveClick(object sender, RoutedEventArgs e) {
            // Captured so a Reset during the await can be detected afterwards.
            int current = this.visit;
            this.Saving = true;
            // Close is disabled too, so the panel cannot be dismissed while the write is in
            // flight.
            this.Fields.IsEnabled = this.SaveButton.IsEnabled = this.CloseButton.IsEnabled = false;
            try {
                await this.service.ConnectionSettingsAsync(this.api.ActiveSession(), new {
                    ai = new {
                        enabled = this.AiEnabled.IsChecked == true,
                        model = this.AiModel.Text.Trim(),
                        key = this.AiKey.Password
                    },
                    mail = new {
                        enabled = this.MailEnabled.IsChecked == true,
                        host = this.HostName.Text.Trim(),
                        port = this.Port.Text.Trim(),
                        security = this.Security.SelectedIndex == 1 ? "starttls" : "tls",
                        @from = this.FromAddress.Text.Trim(),
                        username = this.MailUser.Text.Trim(),
                        password = this.MailPassword.Password
                    },
                    sms = new {
                        enabled = this.SmsEnabled.IsChecked == true,
                        accountSid = this.AccountSid.Text.Trim(),
                        token = this.SmsToken.Password,
                        senderMode = this.SenderMode.SelectedIndex == 1 ? "name" : "phone",
                        senderName = this.SenderName.Text.Trim(),
                        serviceSid = this.MessagingServiceSid.Text.Trim(),
                        phoneSid = this.PhoneSid.Text.Trim(),
                        verificationFrom = this.VerificationFrom.Text.Trim()
                    }
                });
                if (current != this.visit) {
                    return;
                }
                // Checked before the boxes are cleared below. A box left empty leaves its label as
                // it was.
                if (this.MailPassword.Password.Length > 0) {
                    this.PasswordLabel.Content = NativeLanguage.Text("Mot de passe SMTP (déjà enregistré)");
                }
                if (this.SmsToken.Password.Length > 0) {
                    this.TokenLabel.Content = NativeLanguage.Text("Jeton Twilio (déjà enregistré)");
                }
                if (this.AiKey.Password.Length > 0) {
                    this.AiKeyLabel.Content = NativeLanguage.Text("Clé API OpenAI (déjà enregistrée)");
                }
                this.MailPassword.Clear();
                this.SmsToken.Clear();
                this.AiKey.Clear();
                // The message tells the user that the saved settings take effect only after the
                // app is reopened.
                this.Status.Text = "Réglages enregistrés. Rouvrez CyteRel pour les appliquer.";
            } catch (Exception ex) {
                if (current == this.visit) {
                    this.Status.Text = NativeLanguage.Text(ex.Message);
                }
            } finally {
                // After a Reset, Saving is already false and the controls belong to the new visit,
                // so they are left alone.
                if (current == this.visit) {
                    this.Saving = false;
                    this.Fields.IsEnabled = this.SaveButton.IsEnabled = this.CloseButton.IsEnabled = true;
                }
            }
        }

        private void CloseClick(object sender, RoutedEventArgs e) {
            // Does nothing while a save is running or when no handler is attached.
            if (!this.Saving && this.Closed != null) {
                this.Closed();
            }
        }
    }
}
