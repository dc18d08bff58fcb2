/*
 * Lists stock product categories fetched from the clinic API and, for users allowed to manage
 * stock, lets them add or edit one in an inline editor that sends only changed fields. Start must
 * run before anything loads. It first calls Stop, which cancels the token source shared by every
 * pending request and resets the panels. Load and SaveClick check that token after each await, so
 * a response that arrives after Stop or a new Start is dropped. The list panel and editor panel
 * swap visibility, and TryLeave guards leaving while a save runs or edits are unsaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native {
    public partial class StockCategoriesView : UserControl {
        /// <summary>
        /// Read-only snapshot of one server row. A saved edit replaces the instance instead of
        /// changing it, which is why editing and selection are matched by reference.
        /// </summary>
        private sealed class Category {
            public string Id { get; private set; }
            public string Name { get; private set; }
            public string Description { get; private set; }
            public bool Active { get; private set; }
            public string Status { get { return Active ? "" : "Archivée"; } }

            public Category(DayRow row) {
                Id = row.Id;
                Name = row.Text("name");
                Description = row.Text("description");
                // Convert.ToBoolean throws on a value it cannot read as a boolean, and that
                // exception reaches the generic catch of Load or SaveClick as a notice.
                Active = Convert.ToBoolean(row.Get("active"));
            }
        }

        public event Action SessionExpired;
        private readonly List<Category> categories = new List<Category>();
        /// <summary>
        /// Cancellation source for the current Start. Null means stopped, and Load, OpenEditor and
        /// SaveClick return early when it is null.
        /// </summary>
        private CancellationTokenSource session;
        private ClinicApi api;
        /// <summary>
        /// Null while the editor adds a new category, otherwise the instance being edited. It is
        /// also the item reselected after a cancel or a no-change save.
        /// </summary>
        private Category editing;
        private bool canManage, saving;

        public StockCategoriesView() {
            InitializeComponent();
        }

        internal void Start(ClinicApi client, DayProfile access) {
            Stop();
            // Without view permission, session stays null, so the view stays empty and inert.
            if (!access.Can("STOCK_VIEW")) { return; }
            api = client;
            session = new CancellationTokenSource();
            canManage = access.Can("STOCK_MANAGE");
            NewCategory.Visibility = DashboardView.Show(canManage);
            Load();
        }

        internal void Stop() {
            // Cancelling before disposing lets pending awaits in Load and SaveClick see a
            // cancelled token and skip their UI updates.
            if (session != null) { session.Cancel(); session.Dispose(); session = null; }
            saving = canManage = false;
            api = null;
            editing = null;
            categories.Clear();
            CategoryList.ItemsSource = null;
            NewCategory.Visibility = EditCategory.Visibility = Visibility.Collapsed;
            CategoryName.Clear();
            Description.Clear();
            SelectedDescription.Text = Notice.Text = "";
            Browse.Visibility = Visibility.Visible;
            Editor.Visibility = Retry.Visibility = Visibility.Collapsed;
            // Re-enabled here because SaveClick's finally leaves the editor disabled when its
            // token was cancelled.
            Editor.IsEnabled = true;
        }

        private async void Load() {
            if (session == null) { return; }
            var token = session.Token;
            Browse.IsEnabled = false;
            Retry.Visibility = Visibility.Collapsed;
            Notice.Text = NativeLanguage.Text("Chargement des catégories…");
            try {
                // The query asks for inactive categories too, so archived ones appear with their
                // status.
                var response = await api.DashboardReadAsync("stock/categories?includeInactive=1", token);
                if (token.IsCancellationRequested) { return; }
                categories.Clear();
                categories.AddRange(DayRow.List(response).Select(row => new Category(row)));
                DisplayList(null);
                Notice.Text = categories.Count == 0 ? NativeLanguage.Text("Aucune catégorie de produits.") : "";
            } catch (UnauthorizedAccessException) {
                // Expiry is reported only for the current session, not for a request that Stop
                // already cancelled.
                if (!token.IsCancellationRequested && SessionExpired != null) { SessionExpired(); }
            } catch (Exception exception) {
                if (token.IsCancellationRequested) { return; }
                Notice.Text = exception.Message;
                Retry.Visibility = Visibility.Visible;
            }
        }

        private void DisplayList(Category selected) {
            editing = null;
            Browse.Visibility = Visibility.Visible;
            Editor.Visibility = Visibility.Collapsed;
            Browse.IsEnabled = true;
            // Binds a sorted copy, so the categories list keeps insertion order while the display
            // is ordered by name, ignoring case.
            CategoryList.ItemsSource = categories.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            CategoryList.SelectedItem = selected;
            ShowSelection();
        }

        private void ShowSelection() {
            var selected = CategoryList.SelectedItem as Category;
            SelectedDescription.Text = selected == null ? "" : selected.Description;
            EditCategory.Visibility = DashboardView.Show(canManage && selected != null);
        }

        private void OpenEditor(Category item) {
            if (!canManage || session == null) { return; }
            editing = item;
            EditTitle.Text = item == null ? NativeLanguage.Text("Ajouter une catégorie") : NativeLanguage.Text("Modifier la catégorie");
            CategoryName.Text = item == null ? "" : item.Name;
            Description.Text = item == null ? "" : item.Description;
            // A new category is checked and the box is hidden, because SaveClick never sends the
            // active field on creation.
            Active.IsChecked = item == null || item.Active;
            Active.Visibility = DashboardView.Show(item != null);
            Browse.Visibility = Visibility.Collapsed;
            Editor.Visibility = Visibility.Visible;
            Notice.Text = "";
            CategoryName.Focus();
        }

        internal bool TryLeave() {
            if (saving) { Notice.Text = NativeLanguage.Text("Enregistrement en cours…"); return false; }
            if (Editor.Visibility != Visibility.Visible) { return true; }
            // For an existing item the raw text is compared, so adding a trailing space to "Gants"
            // counts as a change and triggers the prompt, even though SaveClick would trim it and
            // send nothing.
            bool changed = editing == null
                ? CategoryName.Text.Trim().Length > 0 || Description.Text.Trim().Length > 0
                : CategoryName.Text != editing.Name
                    || Description.Text != editing.Description
                    || Active.IsChecked != editing.Active;
            // The dialog defaults to No, so leaving only happens on an explicit Yes.
            return !changed || MessageBox.Show(Window.GetWindow(this),
                NativeLanguage.Text("Quitter sans enregistrer les modifications de la catégorie ?"),
                NativeLanguage.Text("Catégories"), MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        private async void SaveClick(object sender, RoutedEventArgs e) {
            if (!canManage || saving || session == null) { return; }
            string name = CategoryName.Text.Trim();
            if (name.Length == 0) {
                Notice.Text = NativeLanguage.Text("Saisissez un nom.");
                CategoryName.Focus();
                return;
            }
            // Duplicate names are checked against the loaded list only, ignoring case and
            // excluding the item being edited. Adding "gants" when "Gants" exists is rejected.
            if (categories.Any(x => x != editing && string.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase))) {
                Notice.Text = NativeLanguage.Text("Ce nom est déjà utilisé.");
                CategoryName.Focus();
                return;
            }
            var body = new Dictionary<string, object>();
            // Only differing fields are sent. A new category always gets name and description,
            // while an edit that only unchecks the box sends just "active" set to false.
            if (editing == null || name != editing.Name) { body["name"] = name; }
            if (editing == null || Description.Text.Trim() != editing.Description) { body["description"] = Description.Text.Trim(); }
            if (editing != null && Active.IsChecked != editing.Active) { body["active"] = Active.IsChecked == true; }
            // Nothing changed, so the editor closes without a request and the edited item stays
            // selected.
            if (body.Count == 0) { DisplayList(editing); Notice.Text = ""; return; }
            var token = session.Token;
            saving = true;
            Editor.IsEnabled = false;
            Notice.Text = NativeLanguage.Text("Enregistrement…");
            try {
                string path = editing == null ? "stock/categories"
                    : "stock/categories/" + Uri.EscapeDataString(editing.Id);
                object result = await api.DashboardWriteAsync(
                    editing == null ? HttpMethod.Post : HttpMethod.Put,
                    path, body, token);
                if (token.IsCancellationRequested) { return; }
                // The server's returned row replaces the old instance, so the list shows the
                // values as stored.
                var saved = new Category(new DayRow(result));
                if (editing != null) { categories.Remove(editing); }
                categories.Add(saved);
                DisplayList(saved);
                Notice.Text = NativeLanguage.Text("Catégorie enregistrée.");
            } catch (UnauthorizedAccessException) {
                if (!token.IsCancellationRequested && SessionExpired != null) { SessionExpired(); }
            } catch (Exception exception) {
                if (!token.IsCancellationRequested) { Notice.Text = exception.Message; }
            } finally {
                // When cancelled, Stop has already reset these fields, so the reset is skipped
                // here.
                if (!token.IsCancellationRequested) { saving = false; Editor.IsEnabled = true; }
            }
        }

        private void CategorySelected(object sender, SelectionChangedEventArgs e) { ShowSelection(); }
        private void NewClick(object sender, RoutedEventArgs e) { OpenEditor(null); }
        private void EditClick(object sender, RoutedEventArgs e) { var item = CategoryList.SelectedItem as Category; if (item != null) { OpenEditor(item); } }
        private void RetryClick(object sender, RoutedEventArgs e) { Load(); }
        /// <summary>
        /// Reselects the item that was being edited, or clears the selection after an abandoned
        /// add, and restores the empty-list message.
        /// </summary>
        private void CancelClick(object sender, RoutedEventArgs e) { if (TryLeave()) { DisplayList(editing); Notice.Text = categories.Count == 0 ? NativeLanguage.Text("Aucune catégorie de produits.") : ""; } }
    }
}
