/*
 * Builds parts of the settings page and the shared helpers its forms use. The network screen fills
 * its cards once, then rebuilds them from a closure stored in networkChanged each time Network
 * raises Changed. Every field made through TextField, Check, Toggle or Option sets Dirty on any
 * edit, and Save and Editor wrap each save in Run. Open stores the module in section before Start,
 * and Heading and Editor take their titles from section. The four events keep their handlers in
 * private delegates that the page invokes, as Visit does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CyteRel.Native
{
    public sealed partial class SettingsView : CabinetPage
    {
        /// <summary>
        /// The labels created here are captured by the networkChanged closure, which rewrites them
        /// in place on every network change instead of rebuilding the cards.
        /// </summary>
        private void ShowNetwork()
        {
            Heading();
            Button(Actions, NativeLanguage.Text("Actualiser la détection"), Network.Refresh, true, false);
            var me = Card(Body, NativeLanguage.Text("Ce poste"));
            me.Children.Add(Label(Network.Name, 16, true));
            var addresses = Label("", 13, false, true); me.Children.Add(addresses);
            // A polite live setting lets screen readers announce the new status without
            // interrupting what they are reading.
            var state = Label("", 13, false); AutomationProperties.SetLiveSetting(state, AutomationLiveSetting.Polite);
            me.Children.Add(state);
            var devices = Card(Body, null);
            var title = Label("", 17, true); AutomationProperties.SetLiveSetting(title, AutomationLiveSetting.Polite);
            devices.Children.Add(title);
            var results = new StackPanel();
            devices.Children.Add(results);
            networkChanged = () =>
            {
                // A null Status is treated as detection still in progress.
                state.Text = NativeLanguage.Text(Network.Status ?? "Détection en cours…");
                var local = Network.Addresses;
                // Two addresses read as "first · second"; with none the label is hidden through
                // DashboardView.Show(false).
                addresses.Text = string.Join(" · ", local.Select(address => address.ToString()));
                // Addresses are forced left to right so they keep their order under a
                // right-to-left language.
                addresses.FlowDirection = FlowDirection.LeftToRight;
                addresses.Visibility = DashboardView.Show(local.Length > 0);
                var peers = Network.Peers;
                title.Text = NativeLanguage.Text("Postes CyteRel détectés") + " · " + peers.Length;
                // Clearing first keeps repeated Changed events from stacking duplicate rows.
                results.Children.Clear();
                foreach (var peer in peers)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 7, 0, 4) };
                    // The address is docked right and added before the name, so the name, as the
                    // DockPanel's last child, fills the remaining width.
                    var direct = Label(peer.Address.ToString(), 13, false, true);
                    direct.FlowDirection = FlowDirection.LeftToRight;
                    direct.Margin = new Thickness(12, 2, 0, 4);
                    DockPanel.SetDock(direct, Dock.Right);
                    row.Children.Add(direct);
                    row.Children.Add(Label(peer.Name, 15, true));
                    results.Children.Add(row);
                }
                // With no peers, a hint to open the app on another machine on the same private
                // network replaces the empty list.
                if (peers.Length == 0) results.Children.Add(Label(NativeLanguage.Text("Ouvrez CyteRel sur un autre poste connecté au même réseau privé."), 14, false, true));
            };
            Network.Changed += networkChanged;
            // Called once straight away so the page shows the current state before any Changed
            // event.
            networkChanged();
        }

        /// <summary>
        /// The icon is path markup for Geometry.Parse. An empty tone uses the patient accent; any
        /// other tone builds the keys, so "Positive" gives "FeedbackPositiveText" and
        /// "FeedbackPositiveGradient".
        /// </summary>
        private void SatisfactionMetric(Panel parent, string caption, string value, string icon, string tone)
        {
            var accent = tone == "" ? "PatientAccent" : "Feedback" + tone + "Text";
            var surface = tone == "" ? "PatientAccentSurface" : "Feedback" + tone + "Gradient";
            var path = new Path { Data = Geometry.Parse(icon), Style = (Style)FindResource("DashIcon"), Width = 19, Height = 19 };
            // Resource references rather than fixed brushes keep the colours following a light or
            // dark theme switch.
            path.SetResourceReference(Shape.StrokeProperty, accent);
            var iconView = new Border { Child = path, Width = 34, Height = 34, CornerRadius = new CornerRadius(11), Margin = new Thickness(0, 0, 10, 0) };
            iconView.SetResourceReference(Border.BackgroundProperty, surface);
            var header = new DockPanel();
            DockPanel.SetDock(iconView, Dock.Left);
            header.Children.Add(iconView);
            var titleView = CabinetPage.Label(NativeLanguage.Text(caption), 14, true);
            titleView.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(titleView);
            // Only the caption is translated; the value is shown exactly as given.
            var valueView = CabinetPage.Label(value, 32, true);
            valueView.SetResourceReference(TextBlock.ForegroundProperty, accent);
            valueView.Margin = new Thickness(0, 8, 0, 0);
            var card = new Border
            {
                Style = (Style)FindResource("DashCard"),
                Padding = new Thickness(15, 12, 15, 12),
                Margin = new Thickness(3, 0, 3, 12),
                Child = new StackPanel { Children = { header, valueView } }
            };
            parent.Children.Add(card);
        }

        /// <summary>
        /// The four events only forward add and remove to their backing delegates, which are raised
        /// elsewhere: Navigate in Visit, OpenFeedbackPatient by a patient's name in the satisfaction
        /// results, AppearanceChanged by the light or dark choice, LogoSaved once the practice logo
        /// is stored.
        /// </summary>
        internal event Action<WorkspacePage> Navigate
        {
            add { pageRequested += value; }
            remove { pageRequested -= value; }
        }

        internal event Action<string> OpenFeedbackPatient
        {
            add { moduleRequested += value; }
            remove { moduleRequested -= value; }
        }

        internal event Action AppearanceChanged
        {
            add { appearanceChanged += value; }
            remove { appearanceChanged -= value; }
        }

        internal event Action LogoSaved
        {
            add { refreshRequested += value; }
            remove { refreshRequested -= value; }
        }

        internal void Open(ClinicApi client, DayProfile profile, WebModule module)
        {
            // The module is stored before Start so anything Start builds already sees the new
            // section.
            section = module;
            Start(client, profile);
        }

        private void Visit(WorkspacePage page)
        {
            // With no subscriber the request does nothing.
            pageRequested?.Invoke(page);
        }

        private void Heading(Action<Panel> besideTitle = null)
        {
            // The back action is offered only when Can("PRACTICE_MANAGE") holds; otherwise null is
            // passed and no route to the configuration page is given.
            Screen(WebModule.Find(section.MenuPage).Title, Can("PRACTICE_MANAGE") ? () => Visit(WorkspacePage.Configuration) : null, NativeLanguage.Text("Réglages"), besideTitle);
        }

        private static void HomeStatus(Dictionary<WorkspacePage, TextBlock> lookup, WorkspacePage key, bool complete)
        {
            // A key missing from the lookup is skipped without error.
            if (!lookup.TryGetValue(key, out var status)) return;
            status.Visibility = Visibility.Visible;
            status.Text = NativeLanguage.Text(complete ? "Configuration complète" : "Informations manquantes");
            status.SetResourceReference(TextBlock.ForegroundProperty, complete ? "PatientAccent" : "PatientDanger");
        }

        /// <summary>
        /// True only for a boxed boolean true; a string "true" or the number 1 gives false.
        /// </summary>
        private static bool Flag(DayRow row, string key) => Equals(row.Get(key), true);

        /// <summary>Numbers arrive from the service as int, long, decimal or double.</summary>
        private static bool IsNumber(object value) => value is int || value is long || value is decimal || value is double;

        /// <summary>
        /// A value that is not an object array gives an empty result, and non-string items are
        /// dropped, so ["a", 3, null] gives ["a"].
        /// </summary>
        private static string[] Strings(object value) => (value as object[] ?? new object[0]).OfType<string>().ToArray();

        /// <summary>
        /// A missing key is read as an empty array, so callers get an empty list, not null.
        /// </summary>
        private static List<DayRow> Rows(DayRow row, string key) => DayRow.List(row.Get(key) ?? new object[0]);

        /// <summary>
        /// Evaluated on each enumeration, so names are translated in the current language each
        /// time.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Languages =>
            languageNames.Select(item => Pair(item.Key, NativeLanguage.Text(item.Value)));

        private TextBox TextField(StackPanel parent, string caption, string initial = "", bool multi = false)
        {
            var box = Input(parent, caption, initial, multi);
            // Any text change sets Dirty, including one made by code after the handler is
            // attached.
            box.TextChanged += (sender, args) => Dirty = true;
            return box;
        }

        /// <summary>
        /// A field in its own cell on the given row of a grid, as the SMS editor lays out its
        /// message beside the preview.
        /// </summary>
        private TextBox TextField(Grid grid, string caption, string initial, bool multi, int row)
        {
            // The wrapping StackPanel gives the field the panel parent the other TextField
            // overload needs, and takes the grid cell.
            var cell = new StackPanel();
            GridRow(grid, cell, row);
            return TextField(cell, caption, initial, multi);
        }

        /// <summary>A switch that marks the page dirty; in a grid it takes the given row.</summary>
        private CheckBox Check(Panel parent, string caption, bool value, int row)
        {
            var box = Toggle(parent, caption, value);
            // For a parent that is not a Grid the row argument is ignored.
            if (parent is Grid grid) GridRow(grid, box, row);
            return box;
        }

        /// <summary>Rows are added as needed, each sized to its content.</summary>
        private static void GridRow(Grid grid, UIElement element, int row)
        {
            while (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The loop above grows the grid to reach the row, so row 2 on an empty grid adds three
            // Auto rows.
            Grid.SetRow(element, row);
            // The Contains check lets a caller move an element already in the grid without adding
            // it twice.
            if (!grid.Children.Contains(element)) grid.Children.Add(element);
        }

        private CheckBox Toggle(Panel parent, string caption, bool value)
        {
            // IsChecked is set before the handlers below are attached, so the initial value does
            // not mark the page dirty.
            var box = new CheckBox
            {
                Content = caption,
                IsChecked = value,
                MinHeight = 36,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 12, 3)
            };
            box.SetResourceReference(Control.ForegroundProperty, "PatientText");
            parent.Children.Add(box);
            // CheckBox raises separate events for each direction, so both are needed to catch
            // every change.
            box.Checked += (sender, args) => Dirty = true;
            box.Unchecked += (sender, args) => Dirty = true;
            return box;
        }

        private ComboBox Option(StackPanel parent, string title, IEnumerable<KeyValuePair<string, string>> options, string value)
        {
            var items = options.ToList();
            // A current value missing from the options is appended with itself as label so it
            // stays selected. For example, "xx" adds the pair ("xx", "xx"); an empty value is
            // never appended.
            if (value != "" && items.All(option => option.Key != value)) items.Add(Pair(value, value));
            var combo = Select(parent, title, items, value);
            combo.SelectionChanged += (sender, args) => Dirty = true;
            return combo;
        }

        private void Save(Panel parent, Func<Task> save)
        {
            Button(parent, NativeLanguage.Text("Enregistrer"), () => Run(save), true, false);
        }

        /// <summary>
        /// An editing screen within the current section: its description, the fields, a preview
        /// button when one is given, the extra actions and the save button. Back returns to the
        /// section's page, or to <paramref name="back"/> when given.
        /// </summary>
        private void Editor(string title, string description, Action preview, Func<Task> save, KeyValuePair<string, Action>[] extras, FrameworkElement content, Action back = null)
        {
            // Without a back action, back reloads the section through Run(Load).
            Screen(NativeLanguage.Text(title), back ?? (() => Run(Load)), section.Title);
            Body.Children.Add(Label(NativeLanguage.Text(description), 14, false, true));
            Body.Children.Add(content);
            if (preview != null) Button(Actions, NativeLanguage.Text("Prévisualiser"), preview, false, false);
            // Extra action labels are used as given, without translation.
            foreach (var extra in extras) Button(Actions, extra.Key, extra.Value, false, false);
            Save(Actions, save);
        }

        /// <summary>
        /// A sender's editing screen: the verification steps are handed to <paramref name="request"/>
        /// with their action and, for the confirmation, the code typed by the user.
        /// </summary>
        private void Editor(string title, string description, Action<string, string> request, Func<Task> save, FrameworkElement content)
        {
            // The plain editor is built first with no preview or extras, so the verification card
            // lands in Body after the content.
            Editor(title, description, null, save, new KeyValuePair<string, Action>[0], content);
            // CodeConfirmation holds the steps and the code box, so the typed code is read when
            // the button is clicked, not when the screen is built.
            var steps = new VerificationSteps { request = request };
            var card = Card(Body, NativeLanguage.Text("Vérification du numéro"));
            Button(card, NativeLanguage.Text("Envoyer le code de vérification"), steps.SendCode, false, true);
            var confirm = new CodeConfirmation { steps = steps, code = Input(card, NativeLanguage.Text("Code reçu")) };
            // Left to right keeps the digits of the code in order under a right-to-left language.
            confirm.code.FlowDirection = FlowDirection.LeftToRight;
            Button(card, NativeLanguage.Text("Confirmer le code"), confirm.ConfirmCode, false, true);
            Button(card, NativeLanguage.Text("Actualiser l’approbation"), steps.RefreshApproval, false, true);
        }

        private bool Confirm(string question)
        {
            // No is the default button, so pressing Enter declines; only an explicit Yes returns
            // true.
            return MessageBox.Show(Window.GetWindow(this), question, NativeLanguage.Text("Réglages"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        private static IEnumerable<KeyValuePair<string, string>> Countries()
        {
            // Several specific cultures can share a region, as en-CA and fr-CA both give CA.
            // Grouping keeps the first culture's display name, and the list is sorted by that
            // name.
            return CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .Select(culture => new RegionInfo(culture.Name))
                .GroupBy(region => region.TwoLetterISORegionName)
                .Select(group => Pair(group.Key, group.First().DisplayName))
                .OrderBy(pair => pair.Value);
        }

        /// <summary>
        /// The month is passed as a four-digit year and two-digit month built from today's date.
        /// </summary>
        private void ShowCurrentUsage() { Run(() => Usage(DateTime.Today.ToString("yyyy-MM"))); }
        private void ShowMessaging() { Run(Messaging); }
        private void VisitPractice() { Go(() => Visit(WorkspacePage.Practice)); }
        /// <summary>
        /// A key such as name becomes "{{name}}".
        /// </summary>
        private static string Placeholder(string k) => "{{" + k + "}}";
        private static string EmptyText() => "";
        /// <summary>
        /// The indexer throws KeyNotFoundException when the row has no "group" entry.
        /// </summary>
        private static string GroupOf(Dictionary<string, string> row) => row["group"];
        private void VisitMessaging() { Visit(WorkspacePage.Messaging); }
        private void ShowPublished() { Go(() => Run(Published)); }
        private void ShowConnections() { Go(() => Run(Connections)); }
        private void RefreshKeys() { Run(Keys); }
        private void CreateKey() { Run(RegisterKey); }
        private void Retry() { Run(Home); }
        private static string ActId(DayRow act) => act.Id;
        private static bool HasOriginal(ActLine row) => row.Original != null;
        /// <summary>
        /// Original must be non-null here, which HasOriginal checks.
        /// </summary>
        private static string OriginalId(ActLine row) => row.Original.Id;
        private static bool IsChanged(KeyValuePair<string, ActLine> item) => item.Value.Changed;
        private static string KeyOf(KeyValuePair<string, ActLine> item) => item.Key;
    }
}
