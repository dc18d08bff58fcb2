/*
 * Drives one settings form that shows either stock settings or practice details, and hands the
 * categories and hours pages to two child controls. Start picks the page, checks the view
 * permission and loads the record. The loaded values are kept in original, and comparing the
 * controls against it decides the status text, whether Save is enabled and whether leaving needs a
 * prompt. A save first re-reads the server record, rejects edits whose fields changed elsewhere
 * since loading, then writes and refills the form. Loads and saves share one
 * CancellationTokenSource, so starting either cancels the other, and Stop resets every piece of
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native
{
    public partial class ConfigurationView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The switch key comes first so that Skip(1) in Payload yields just the four shipping text
        /// keys.
        /// </summary>
        private static readonly string[] addressKeys = { "usePracticeAddress", "shippingAddress", "shippingCity", "shippingCountry", "shippingPostalCode" };
        /// <summary>
        /// Each map links a settings key to its control, and the same keys index the value
        /// dictionaries built by RowValues, kept in original and collected as edits, so a key must
        /// match across all of them.
        /// </summary>
        private readonly Dictionary<string, TextBox> stockText;
        private readonly Dictionary<string, TextBox> practiceText;
        private readonly Dictionary<string, CheckBox> switches;
        private ClinicApi api;
        /// <summary>
        /// Null while stopped, which makes CanEdit false.
        /// </summary>
        private DayProfile access;
        /// <summary>
        /// IsStock, ReadPath and TextFields all depend on this value, so it must be set before a
        /// load or save runs.
        /// </summary>
        private WorkspacePage section;
        /// <summary>
        /// Source for the load or save in flight, replaced for each operation and cancelled by
        /// Stop.
        /// </summary>
        private CancellationTokenSource request;
        /// <summary>
        /// Values as last loaded or saved; null means nothing is loaded, which hides the panels and
        /// makes Dirty false.
        /// </summary>
        private Dictionary<string, object> original;
        /// <summary>
        /// Set while code writes into the controls, so Edited ignores the change events that
        /// writing raises.
        /// </summary>
        private bool filling;
        /// <summary>
        /// True from the start of a save to its end; it blocks leaving and makes the fields
        /// read-only.
        /// </summary>
        private bool saving;

        public event Action SessionExpired;

        public ConfigurationView()
        {
            InitializeComponent();
            stockText = new Dictionary<string, TextBox>
            {
                { "defaultUnit", DefaultUnit },
                { "shippingAddress", ShippingAddress },
                { "shippingCity", ShippingCity },
                { "shippingCountry", ShippingCountry },
                { "shippingPostalCode", ShippingPostal }
            };
            practiceText = new Dictionary<string, TextBox>
            {
                { "name", PracticeName },
                { "email", PracticeEmail },
                { "phone", PracticePhone },
                { "address", PracticeAddress },
                { "city", PracticeCity },
                { "description", PracticeDescription }
            };
            switches = new Dictionary<string, CheckBox>
            {
                { "lowStockAlerts", LowStockAlerts },
                { "allowNegativeStock", AllowNegativeStock },
                { "trackExpiryDates", TrackExpiryDates },
                { "usePracticeAddress", UsePracticeAddress }
            };
            // Every box and switch reports through Edited, so the status and the Save button
            // follow the current edits.
            foreach (TextBox field in stockText.Values.Concat(practiceText.Values))
            {
                field.TextChanged += Edited;
            }
            foreach (CheckBox field in switches.Values)
            {
                field.Checked += Edited;
                field.Unchecked += Edited;
            }
            // Session expiry reported by the child pages is passed on as this control's own
            // SessionExpired.
            Categories.SessionExpired += Expire;
            Hours.SessionExpired += Expire;
        }

        internal void Start(ClinicApi client, DayProfile profile, WorkspacePage page)
        {
            // Stopping first cancels any earlier request and clears the old values before the new
            // page takes over.
            Stop();
            api = client;
            access = profile;
            section = page;
            // Categories is checked against the stock permission, while Hours and Practice need
            // PRACTICE_VIEW; for example Hours gives stock false and so checks PRACTICE_VIEW.
            bool stock = page == WorkspacePage.StockSettings || page == WorkspacePage.Categories;
            if (!access.Can(stock ? "STOCK_VIEW" : "PRACTICE_VIEW"))
            {
                // Without view permission the control stays in the blank, collapsed state Stop
                // left, although api and section are already set.
                return;
            }
            PageTitle.Text = page == WorkspacePage.StockSettings ? NativeLanguage.Text("Paramètres du stock")
                : page == WorkspacePage.Hours ? NativeLanguage.Text("Horaires des rendez-vous")
                : page == WorkspacePage.Categories ? NativeLanguage.Text("Catégories")
                : NativeLanguage.Text("Informations du cabinet");
            // The title and the shared form show only for the two pages this control fills itself.
            PageTitle.Visibility = SettingsForm.Visibility = VisibleIf(page == WorkspacePage.StockSettings
                || page == WorkspacePage.Practice);
            Categories.Visibility = VisibleIf(page == WorkspacePage.Categories);
            Hours.Visibility = VisibleIf(page == WorkspacePage.Hours);
            if (page == WorkspacePage.Categories)
            {
                Categories.Start(api, access);
                return;
            }
            if (page == WorkspacePage.Hours)
            {
                Hours.Start(api, access);
                return;
            }
            FormScroll.ScrollToTop();
            LoadSettings();
        }

        internal void Stop()
        {
            // Cancelling first means a pending load or save that finishes later sees its token
            // cancelled and leaves the controls alone.
            CancelRequest();
            Categories.Stop();
            Hours.Stop();
            section = WorkspacePage.None;
            original = null;
            api = null;
            access = null;
            saving = false;
            // Setting filling around the reset keeps Edited from reacting to the cleared values.
            filling = true;
            foreach (TextBox field in stockText.Values.Concat(practiceText.Values))
            {
                field.Clear();
            }
            foreach (CheckBox field in switches.Values)
            {
                field.IsChecked = false;
            }
            PageTitle.Text = "";
            filling = false;
            Status.Text = PracticeAddressHint.Text = "";
            StockPanel.Visibility = PracticePanel.Visibility = Categories.Visibility = Hours.Visibility = Visibility.Collapsed;
            // Both buttons stay disabled until a later load or save re-enables them.
            Save.IsEnabled = Refresh.IsEnabled = false;
        }

        internal bool TryLeave()
        {
            // On the child pages the decision to leave belongs to the child control.
            if (section == WorkspacePage.Categories)
            {
                return Categories.TryLeave();
            }
            if (section == WorkspacePage.Hours)
            {
                return Hours.TryLeave();
            }
            // A page cannot be left while a save is running.
            if (saving)
            {
                return false;
            }
            // The prompt appears only when edits exist, and its default is No, so only an explicit
            // Yes discards them.
            return !Dirty()
                || System.Windows.MessageBox.Show(Window.GetWindow(this), NativeLanguage.Text("Abandonner les modifications de cette rubrique ?"), NativeLanguage.Text("Modifications en cours"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        private static Visibility VisibleIf(bool visible)
        {
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only StockSettings counts here, so every other section uses the practice keys, read path
        /// and permission.
        /// </summary>
        private bool IsStock
        {
            get
            {
                return section == WorkspacePage.StockSettings;
            }
        }

        private bool CanEdit
        {
            get
            {
                // False whenever access is null, as it is after Stop.
                return access != null && access.Can(IsStock ? "STOCK_MANAGE" : "PRACTICE_MANAGE");
            }
        }

        private string ReadPath
        {
            get
            {
                // The same path serves the first load and the fresh read done before each save.
                return IsStock ? "stock/settings" : "practices/me";
            }
        }

        private Dictionary<string, TextBox> TextFields
        {
            get
            {
                return IsStock ? stockText : practiceText;
            }
        }

        /// <summary>
        /// Cancelling, disposing and clearing lets the next operation start with a fresh source;
        /// with nothing pending it does nothing.
        /// </summary>
        private void CancelRequest()
        {
            if (request == null)
            {
                return;
            }
            request.Cancel();
            request.Dispose();
            request = null;
        }

        private void Expire()
        {
            // Copying the delegate before the null check keeps an unsubscription between the check
            // and the call from causing a null call.
            Action handler = SessionExpired;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Runs as a fire-and-forget async void. Expected errors become a status message or a
        /// session expiry. A cancelled token makes every step, including finally, leave the
        /// controls alone, because Stop or a newer operation owns them.
        /// </summary>
        private async void LoadSettings()
        {
            CancelRequest();
            request = new CancellationTokenSource();
            CancellationToken token = request.Token;
            // Clearing original hides the panels and disables Save while loading, through
            // UpdateControls.
            original = null;
            Status.Text = NativeLanguage.Text("Chargement…");
            UpdateControls();
            Refresh.IsEnabled = false;
            try
            {
                DayRow row = new DayRow(await api.DashboardReadAsync(ReadPath, token));
                // Cancellation after the await means another operation took over, so the fetched
                // data must not reach the form.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                AcceptRow(row);
                Status.Text = CanEdit ? "" : "Lecture seule";
            }
            catch (UnauthorizedAccessException)
            {
                // An unauthorized response is treated as an expired session unless the request was
                // already abandoned.
                if (!token.IsCancellationRequested)
                {
                    Expire();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException failure)
            {
                // These messages include the one RowValues throws for unreadable stock switches.
                if (!token.IsCancellationRequested)
                {
                    Status.Text = failure.Message;
                }
            }
            finally
            {
                if (!token.IsCancellationRequested)
                {
                    Refresh.IsEnabled = true;
                    UpdateControls();
                }
            }
        }

        /// <summary>
        /// Builds the comparable value map: every text key of the current page through row.Text,
        /// and for stock each switch as a bool. usePracticeAddress is the negation of
        /// addressIsCustom, so addressIsCustom false gives true. A missing or non-bool switch value
        /// throws, and callers show the message as the status.
        /// </summary>
        private Dictionary<string, object> RowValues(DayRow row)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (string key in TextFields.Keys)
            {
                values[key] = row.Text(key);
            }
            if (IsStock)
            {
                foreach (string key in switches.Keys)
                {
                    bool inverted = key == "usePracticeAddress";
                    object value = row.Get(inverted ? "addressIsCustom" : key);
                    if (!(value is bool))
                    {
                        throw new InvalidOperationException(NativeLanguage.Text("Les réglages du stock reçus sont illisibles."));
                    }
                    values[key] = inverted ? !(bool)value : (bool)value;
                }
            }
            return values;
        }

        /// <summary>
        /// After filling the form, the stock page also builds the one-line practice address shown
        /// while the practice address is in use.
        /// </summary>
        private void AcceptRow(DayRow row)
        {
            Accept(RowValues(row));
            if (!IsStock)
            {
                return;
            }
            DayRow address = row.Child("practiceAddress");
            string[] parts = address == null ? new string[0]
                : new[] { address.Text("address"), address.Text("postalCode"), address.Text("city"), address.Text("country") };
            // Blank parts are dropped; for example "A", "", "C", "D" gives "A, C, D".
            PracticeAddressHint.Text = string.Join(", ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
            // When no part is left, or the practiceAddress child is missing, a prompt is shown
            // instead.
            if (PracticeAddressHint.Text == "")
            {
                PracticeAddressHint.Text = NativeLanguage.Text("Adresse du cabinet à renseigner.");
            }
        }

        /// <summary>
        /// Writes values into the controls under filling, then keeps that same dictionary as
        /// original, so later comparisons use exactly what was shown. The casts rely on the shapes
        /// RowValues builds: strings for texts and bools for switches.
        /// </summary>
        private void Accept(Dictionary<string, object> values)
        {
            filling = true;
            foreach (KeyValuePair<string, TextBox> pair in TextFields)
            {
                pair.Value.Text = (string)values[pair.Key];
            }
            if (IsStock)
            {
                foreach (KeyValuePair<string, CheckBox> pair in switches)
                {
                    pair.Value.IsChecked = (bool)values[pair.Key];
                }
            }
            original = values;
            filling = false;
        }

        /// <summary>
        /// Returns only the keys whose control differs from original, with text trimmed; it is
        /// empty before any load.
        /// </summary>
        private Dictionary<string, object> Changes()
        {
            Dictionary<string, object> edits = new Dictionary<string, object>();
            if (original == null)
            {
                return edits;
            }
            foreach (KeyValuePair<string, TextBox> pair in TextFields)
            {
                // While the practice address is in use the shipping boxes are hidden and their
                // contents ignored, so only defaultUnit counts.
                if (IsStock && UsePracticeAddress.IsChecked == true && pair.Key != "defaultUnit")
                {
                    continue;
                }
                string text = pair.Value.Text;
                // A text counts as changed only when neither the raw nor the trimmed text matches;
                // with original "kg", a box holding "kg " gives no edit and "g" gives edit "g".
                if (!Equals(text, original[pair.Key]) && !Equals(text.Trim(), original[pair.Key]))
                {
                    edits[pair.Key] = text.Trim();
                }
            }
            if (IsStock)
            {
                foreach (KeyValuePair<string, CheckBox> pair in switches)
                {
                    // An indeterminate (null) state counts as unchecked.
                    bool value = pair.Value.IsChecked == true;
                    if (!Equals(value, original[pair.Key]))
                    {
                        edits[pair.Key] = value;
                    }
                }
            }
            return edits;
        }

        private bool Dirty()
        {
            return original != null && Changes().Count > 0;
        }

        private void Edited(object sender, RoutedEventArgs e)
        {
            // Ignores events caused by programmatic fills and any that arrive before a load.
            if (filling || original == null)
            {
                return;
            }
            Status.Text = Dirty() ? "Modifications en cours" : "";
            UpdateControls();
        }

        /// <summary>
        /// Recomputes visibility and enablement from original, section, permission and saving; it
        /// is called after every such change.
        /// </summary>
        private void UpdateControls()
        {
            bool loaded = original != null;
            StockPanel.Visibility = VisibleIf(loaded && IsStock);
            PracticePanel.Visibility = VisibleIf(loaded && section == WorkspacePage.Practice);
            Save.Visibility = VisibleIf(CanEdit);
            // Save needs permission, no save running, and at least one edit.
            Save.IsEnabled = CanEdit && !saving && Dirty();
            foreach (TextBox field in TextFields.Values)
            {
                field.IsReadOnly = !CanEdit || saving;
            }
            if (IsStock)
            {
                foreach (CheckBox field in switches.Values)
                {
                    field.IsEnabled = CanEdit && !saving;
                }
                // The shipping fields show only while the practice address is not in use, and the
                // practice address line shows otherwise.
                CustomAddressPanel.Visibility = VisibleIf(UsePracticeAddress.IsChecked != true);
                PracticeAddressHint.Visibility = VisibleIf(UsePracticeAddress.IsChecked == true);
            }
        }

        private void RefreshClick(object sender, RoutedEventArgs e)
        {
            // Reloads only when there are no edits or the user agrees to drop them; TryLeave also
            // returns false during a save.
            if (api != null && TryLeave())
            {
                LoadSettings();
            }
        }

        private static bool ValidEmail(string text)
        {
            try
            {
                MailAddress address = new MailAddress(text);
                return address.Address == text && text.IndexOf('@') > 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Shows the message and focuses and selects the offending field; returning false lets
        /// callers return this result directly.
        /// </summary>
        private bool Invalid(TextBox field, string message)
        {
            Status.Text = message;
            field.Focus();
            field.SelectAll();
            return false;
        }

        /// <summary>
        /// Checks the required fields in order and stops at the first failure.
        /// </summary>
        private bool ValidateForm()
        {
            if (IsStock)
            {
                if (string.IsNullOrWhiteSpace(DefaultUnit.Text))
                {
                    return Invalid(DefaultUnit, NativeLanguage.Text("Indiquez l’unité par défaut."));
                }
                if (UsePracticeAddress.IsChecked != true && string.IsNullOrWhiteSpace(ShippingAddress.Text))
                {
                    return Invalid(ShippingAddress, NativeLanguage.Text("Indiquez une adresse de livraison ou utilisez celle du cabinet."));
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(PracticeName.Text))
                {
                    return Invalid(PracticeName, NativeLanguage.Text("Indiquez le nom du cabinet."));
                }
                if (string.IsNullOrWhiteSpace(PracticeEmail.Text) || !ValidEmail(PracticeEmail.Text.Trim()))
                {
                    return Invalid(PracticeEmail, NativeLanguage.Text("Indiquez une adresse e-mail valide."));
                }
                // Allows an optional leading plus, then 7 to 20 digits, spaces or hyphens; an
                // empty box fails, and so does "123-45" with six characters.
                if (!Regex.IsMatch(PracticePhone.Text.Trim(), @"^\+?[0-9\s-]{7,20}$"))
                {
                    return Invalid(PracticePhone, NativeLanguage.Text("Indiquez un téléphone de 7 à 20 caractères."));
                }
                if (string.IsNullOrWhiteSpace(PracticeAddress.Text))
                {
                    return Invalid(PracticeAddress, NativeLanguage.Text("Indiquez l’adresse du cabinet."));
                }
            }
            return true;
        }

        /// <summary>
        /// Rejects any edit whose server value changed since loading unless the server already
        /// holds that edit. With original "kg" and latest "g", edit "l" throws, but edit "g"
        /// passes.
        /// </summary>
        private Dictionary<string, object> Payload(Dictionary<string, object> latest, Dictionary<string, object> edits)
        {
            foreach (KeyValuePair<string, object> edit in edits)
            {
                if (!Equals(original[edit.Key], latest[edit.Key]) && !Equals(edit.Value, latest[edit.Key]))
                {
                    throw new InvalidOperationException("Ces réglages ont changé sur un autre poste. Actualisez la rubrique avant de les modifier.");
                }
            }
            if (!IsStock)
            {
                // The practice save posts a full record. It starts from the server's current name,
                // email, phone, address, city and description, then overlays the local edits.
                Dictionary<string, object> practice = new Dictionary<string, object>();
                foreach (string key in new[] { "name", "email", "phone", "address", "city", "description" })
                {
                    practice[key] = latest[key];
                }
                foreach (KeyValuePair<string, object> pair in edits)
                {
                    practice[pair.Key] = pair.Value;
                }
                return practice;
            }
            // The stock payload starts from the edits alone and then adds address fields as
            // needed.
            Dictionary<string, object> values = new Dictionary<string, object>(edits);
            // True when the switch or any shipping field appears among the edits.
            bool addressEdited = addressKeys.Any(edits.ContainsKey);
            if (edits.ContainsKey("usePracticeAddress"))
            {
                // fetched means the server already holds the wanted address state: the same switch
                // value and, for a custom address, the same four trimmed shipping texts.
                bool usePractice = UsePracticeAddress.IsChecked == true;
                bool fetched = Equals(latest["usePracticeAddress"], usePractice)
                    && (usePractice || addressKeys.Skip(1).All(key => Equals(latest[key], stockText[key].Text.Trim())));
                // Otherwise any change to an address key on the server since loading counts as a
                // conflict.
                if (!fetched && addressKeys.Any(key => !Equals(original[key], latest[key])))
                {
                    throw new InvalidOperationException("Ces réglages ont changé sur un autre poste. Actualisez la rubrique avant de les modifier.");
                }
                // Switching to a custom address sends all four shipping texts, even unchanged
                // ones, so the server receives the whole address.
                if (!usePractice)
                {
                    foreach (string key in addressKeys.Skip(1))
                    {
                        values[key] = stockText[key].Text.Trim();
                    }
                }
            }
            else if (addressEdited && !Equals(original["usePracticeAddress"], latest["usePracticeAddress"]))
            {
                // Shipping edits are refused when the switch itself changed on the server since
                // loading.
                throw new InvalidOperationException("Ces réglages ont changé sur un autre poste. Actualisez la rubrique avant de les modifier.");
            }
            // The switch value is always sent, taken from the server record when it was not
            // edited.
            if (!values.ContainsKey("usePracticeAddress"))
            {
                values["usePracticeAddress"] = latest["usePracticeAddress"];
            }
            return values;
        }

        private async void SaveClick(object sender, RoutedEventArgs e)
        {
            // Nothing happens when stopped, without permission, during a save, with no edits, or
            // when validation fails; ValidateForm has already set the status in that case.
            if (api == null || !CanEdit || saving || !Dirty() || !ValidateForm())
            {
                return;
            }
            // Edits are captured before the re-read, and the fields turn read-only through
            // UpdateControls below.
            Dictionary<string, object> edits = Changes();
            CancelRequest();
            request = new CancellationTokenSource();
            CancellationToken token = request.Token;
            saving = true;
            Refresh.IsEnabled = false;
            UpdateControls();
            Status.Text = NativeLanguage.Text("Enregistrement…");
            try
            {
                // A fresh read gives the current server values that Payload checks the edits
                // against.
                DayRow latest = new DayRow(await api.DashboardReadAsync(ReadPath, token));
                if (token.IsCancellationRequested)
                {
                    return;
                }
                Dictionary<string, object> values = RowValues(latest);
                Dictionary<string, object> payload = Payload(values, edits);
                object result = await api.DashboardWriteAsync(
                    IsStock ? HttpMethod.Put : HttpMethod.Post,
                    IsStock ? "stock/settings" : "practice-details/save",
                    payload,
                    token
                );
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // The stock form is refilled from the write response; the practice form is
                // refilled from the re-read values with the edits applied, since its response is
                // not read.
                if (IsStock)
                {
                    AcceptRow(new DayRow(result));
                }
                else
                {
                    foreach (KeyValuePair<string, object> pair in edits)
                    {
                        values[pair.Key] = pair.Value;
                    }
                    Accept(values);
                }
                Status.Text = "Modifications enregistrées.";
            }
            catch (UnauthorizedAccessException)
            {
                if (!token.IsCancellationRequested)
                {
                    Expire();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException failure)
            {
                if (!token.IsCancellationRequested)
                {
                    Status.Text = failure.Message;
                }
            }
            finally
            {
                // When cancelled, Stop, which Start also runs, has already reset saving and the
                // controls.
                if (!token.IsCancellationRequested)
                {
                    saving = false;
                    Refresh.IsEnabled = true;
                    UpdateControls();
                }
            }
        }
    }
}
