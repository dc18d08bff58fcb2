/*
 * Shows a stock catalogue as a WPF control with four screens: a searchable, filtered and paged
 * product list, a product sheet with paged movement history, a product create/edit form and a
 * stock movement form. Switch sets which panels are visible and drops per-screen state. Reads
 * share one `read` token source that every new read cancels, so a late response from an earlier
 * request is ignored. Saves use a separate `write` source that allows one write at a time, then
 * reload the product sheet with a confirmation. Start must supply the client and access profile
 * before anything loads, and Stop clears all of it.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Net.Http;
using System.Threading;
using System.Globalization;
namespace CyteRel.Native
{
public partial class ProductsView : UserControl
{
    /// <summary>
    /// Page size used for both the server catalogue query and the local paging of archived
    /// products.
    /// </summary>
    const int PageSize = 25;
    /// <summary>
    /// Number of movements requested per history page.
    /// </summary>
    const int HistorySize = 8;
    /// <summary>
    /// French culture used for number and date display and for the accent-insensitive archived
    /// search.
    /// </summary>
    static readonly CultureInfo French = DayLabels.French;
    /// <summary>
    /// ProductForm and MovementForm share the Form panel and its action buttons; Switch picks the
    /// inner editor.
    /// </summary>
    enum Screen { List, Details, ProductForm, MovementForm }
    /// <summary>
    /// Grid row adapter over a DayRow; every property is computed each time it is read.
    /// </summary>
    sealed class ProductListRow
    {
        public DayRow Data { get; private set; }
        public string Name { get { return Data.Text("name"); } }
        public string Sku { get { return Data.Text("sku"); } }
        public string Category { get { return Data.Text("category"); } }
        public string Stock { get { return ProductsView.Stock(Data); } }
        public string Status { get { return ProductsView.State(Data); } }
        /// <summary>
        /// Decodes the stored data URI at 48 pixels wide on every read; it returns null when there
        /// is no usable image.
        /// </summary>
        public ImageSource Picture { get { return ProductsView.DecodeProductImage(Data.Text("image"), 48); } }
        public ProductListRow(DayRow row) { Data = row; }
    }
    /// <summary>
    /// Combo box entry for category and provider; an empty Id stands for "none".
    /// </summary>
    sealed class Choice { public string Id { get; set; } public string Name { get; set; } }
    /// <summary>
    /// Debounce for the search box: each keystroke restarts the 280 ms wait, and the tick stops the
    /// timer and reloads page 1.
    /// </summary>
    readonly DispatcherTimer searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
    ClinicApi api;
    DayProfile profile;
    /// <summary>
    /// Token source of the read in flight; BeginRead replaces it and Switch and Stop cancel it.
    /// </summary>
    CancellationTokenSource read;
    /// <summary>
    /// Non-null while a save is pending; TryLeave, SaveClick, ArchiveClick and Save all refuse to
    /// proceed while it is set.
    /// </summary>
    CancellationTokenSource write;
    Screen screen = Screen.List;
    DayRow product;
    /// <summary>
    /// Cache of inactive products for the archived filter. It is cleared by Switch, a filter change
    /// and Refresh, so it is fetched again after any of them.
    /// </summary>
    List<DayRow> archivedRows;
    string productId, currency;
    int page = 1, historyPage = 1;
    /// <summary>
    /// Snapshot of Input() taken once a form is ready; TryLeave compares it with the current input,
    /// and null means no form needs a prompt.
    /// </summary>
    string[] originalInput;
    /// <summary>
    /// Snapshot of ProductFields() taken when editing, so SaveClick can send only the keys whose
    /// values differ.
    /// </summary>
    Dictionary<string, object> originalFields;
    /// <summary>
    /// Action run by the notice's retry button; Note replaces it every time.
    /// </summary>
    Action retry;
    /// <summary>
    /// Product image as a data URI, or null when there is none.
    /// </summary>
    string imageData;
    public event Action SessionExpired;
    internal event Action<string> Replenish;
    /// <summary>
    /// Each search tick fires once, because the timer stops itself before loading.
    /// </summary>
    public ProductsView() { InitializeComponent(); searchTimer.Tick += delegate { searchTimer.Stop(); LoadCatalogue(1); }; }
    /// <summary>
    /// Calls Stop first so any previous session's requests and screen state are gone before the new
    /// client and profile are used.
    /// </summary>
    internal void Start(ClinicApi client, DayProfile access)
    {
        Stop(); api = client; profile = access;
        AddButton.Visibility = VisibilityFor(CanManage);
        // Without STOCK_VIEW only a notice is shown and no request is made.
        if (profile == null || !profile.Can("STOCK_VIEW")) { Note(NativeLanguage.Text("Votre compte ne dispose pas de l’accès au stock."), null); return; }
        LoadCatalogue(1);
    }
    /// <summary>
    /// Cancels both the read and the write, forgets the client and profile and resets every field,
    /// so Start can begin again from an empty list screen.
    /// </summary>
    internal void Stop()
    {
        searchTimer.Stop(); Cancel(ref read); Cancel(ref write); api = null; profile = null; product = null;
        productId = currency = null; originalFields = null; originalInput = null; imageData = null;
        DetailPicture.Source = ProductPicture.Source = null;
        SearchBox.Clear(); StockFilter.SelectedIndex = 0; ProductList.ItemsSource = History.ItemsSource = null;
        DetailName.Text = DetailMeta.Text = DetailDescription.Text = DetailExtras.Text = ""; DetailStock.Text = DetailMinimum.Text = DetailPrice.Text = "";
        ProductName.Clear(); Sku.Clear(); Description.Clear(); Unit.Clear(); Expiry.Clear(); Amount.Clear(); Reason.Clear();
        Price.Clear(); Minimum.Clear(); Opening.Clear(); Provider.ItemsSource = Category.ItemsSource = null; Switch(Screen.List); Note("", null);
    }
    /// <summary>
    /// Returns false while a save is pending. It returns true when no form snapshot exists or
    /// nothing changed, and otherwise asks, with No as the default answer.
    /// </summary>
    internal bool TryLeave() {
        if (write != null) { Note(NativeLanguage.Text("Enregistrement en cours…"), null); return false; }
        if (originalInput == null || originalInput.SequenceEqual(Input())) return true;
        return MessageBox.Show(Window.GetWindow(this), NativeLanguage.Text("Quitter sans enregistrer les modifications ?"), NativeLanguage.Text("Modifications en cours"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }
    internal void FocusSearch() { if (api != null && screen == Screen.List) { SearchBox.Focus(); SearchBox.SelectAll(); } }
    /// <summary>
    /// Clearing product and productId is what puts EditProduct into create mode.
    /// </summary>
    internal void BeginNew() { if (!CanManage || !TryLeave()) return; product = null; productId = null; EditProduct(); }
    /// <summary>
    /// Managing needs both the view and the manage permission.
    /// </summary>
    bool CanManage { get { return profile != null && profile.Can("STOCK_VIEW") && profile.Can("STOCK_MANAGE"); } }
    static Visibility VisibilityFor(bool value) { return value ? Visibility.Visible : Visibility.Collapsed; }
    /// <summary>
    /// Takes the field by ref so the caller's reference is nulled after cancel and dispose.
    /// </summary>
    static void Cancel(ref CancellationTokenSource source) { if (source != null) { source.Cancel(); source.Dispose(); source = null; } }
    /// <summary>
    /// Starting a read cancels the previous one, whose continuation then stops at
    /// ThrowIfCancellationRequested or is silenced in Failed.
    /// </summary>
    CancellationToken BeginRead() { Cancel(ref read); read = new CancellationTokenSource(); return read.Token; }
    void Switch(Screen next)
    {
        // Drops the form snapshots and the archived cache, so callers must run TryLeave before
        // switching if unsaved input matters. The pending write is left running.
        searchTimer.Stop(); Cancel(ref read); originalInput = null; originalFields = null; archivedRows = null; screen = next;
        Catalogue.Visibility = VisibilityFor(next == Screen.List);
        Details.Visibility = VisibilityFor(next == Screen.Details);
        Form.Visibility = VisibilityFor(next == Screen.ProductForm || next == Screen.MovementForm);
        Editor.Visibility = VisibilityFor(next == Screen.ProductForm);
        Movement.Visibility = VisibilityFor(next == Screen.MovementForm);
        // Restores states that EditProduct collapses while loading and that Save disables while
        // writing.
        FormActions.Visibility = Visibility.Visible;
        Catalogue.IsEnabled = Form.IsEnabled = Details.IsEnabled = true;
        Details.ScrollToTop(); Form.ScrollToTop(); Note("", null);
    }
    /// <summary>
    /// Empty text hides the notice bar, and a null action hides the retry button.
    /// </summary>
    void Note(string text, Action retryAction = null, string actionLabel = "Réessayer")
    {
        Notice.Text = text; NoticeBar.Visibility = VisibilityFor(!string.IsNullOrEmpty(text));
        retry = retryAction; RetryButton.Visibility = VisibilityFor(retry != null);
        RetryButton.Content = actionLabel;
    }
    /// <summary>
    /// Reports a failed request. A cancelled token means the result is stale, so nothing is shown.
    /// </summary>
    void Failed(Exception ex, CancellationToken token, Action retryAction = null)
    {
        if (token.IsCancellationRequested) return;
        // An expired session is passed to SessionExpired subscribers instead of showing a notice.
        if (ex is UnauthorizedAccessException) { Action expired = SessionExpired; if (expired != null) expired(); return; }
        // InvalidOperationException messages are shown as they are; any other exception gets a
        // generic read error.
        Note(ex is InvalidOperationException ? ex.Message : NativeLanguage.Text("Impossible de lire les données du stock."), retryAction);
    }
    /// <summary>
    /// Tag of the selected ComboBoxItem as text, or "" when nothing is selected.
    /// </summary>
    static string ItemTag(ComboBox box) { var selected = box.SelectedItem as ComboBoxItem; return selected == null ? "" : Convert.ToString(selected.Tag); }
    /// <summary>
    /// Formats a quantity with no decimal places and its unit. The unit "piece" is localised and
    /// made plural above one, so 2 gives "2 pièces" and 1 gives "1 pièce".
    /// </summary>
    static string WithUnit(decimal quantity, string unit)
    {
        if (unit == "piece") unit = Math.Abs(quantity) > 1 ? NativeLanguage.Text("pièces") : NativeLanguage.Text("pièce");
        // Trim removes the trailing space when the unit is empty.
        return (quantity.ToString("0", French) + " " + unit).Trim();
    }
    /// <summary>
    /// Only a boolean true counts as active; a missing or other value reads as archived.
    /// </summary>
    static bool Active(DayRow row) { return Equals(row.Get("active"), true); }
    static string Stock(DayRow row) { return WithUnit(row.Number("quantity"), row.Text("unit")); }
    /// <summary>
    /// The order of checks matters: archived wins over any quantity. For example, quantity 3 with
    /// minimum 5 is low stock, and quantity 0 is out of stock even with minimum 0.
    /// </summary>
    static string State(DayRow row)
    {
        if (!Active(row)) return NativeLanguage.Text("Archivé");
        if (row.Number("quantity") <= 0) return NativeLanguage.Text("En rupture");
        if (row.Number("quantity") <= row.Number("minQuantity")) return NativeLanguage.Text("Stock faible");
        return NativeLanguage.Text("En stock");
    }
    /// <summary>
    /// Loads one catalogue page. It does nothing unless a client and profile are set, the list
    /// screen is showing and viewing is allowed.
    /// </summary>
    async void LoadCatalogue(int requested)
    {
        if (api == null || profile == null || screen != Screen.List || !profile.Can("STOCK_VIEW")) return;
        var token = BeginRead();
        var filter = ItemTag(StockFilter);
        string query = SearchBox.Text.Trim();
        // Clears the grid and disables paging while loading, so stale rows cannot be opened.
        ProductList.ItemsSource = null; EmptyList.Text = "Chargement des produits…"; EmptyList.Visibility = Visibility.Visible;
        Previous.IsEnabled = Next.IsEnabled = false; ListCount.Text = ""; Note("", null);
        try {
            List<DayRow> rows; int pageCount, total;
            // The archived filter is handled here: all products, inactive ones included, are
            // fetched once and cached, then the inactive ones are searched and paged locally.
            if (filter == "archived") {
                if (archivedRows == null) archivedRows = DayRow.List(await api.DashboardReadAsync("stock/products?includeInactive=1", token)).Where(r => !Active(r)).ToList();
                token.ThrowIfCancellationRequested();
                // Matches the query in name, SKU, category or provider, ignoring case and accents.
                // An empty query matches every row.
                var archived = archivedRows.Where(r => new[] { "name", "sku", "category", "provider" }.Any(key => French.CompareInfo.IndexOf(r.Text(key), query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)).ToList();
                // Ceiling division with at least one page: 51 rows give (51 + 24) / 25 = 3 pages,
                // and 0 rows give 1.
                total = archived.Count; pageCount = Math.Max(1, (total + PageSize - 1) / PageSize);
                // Clamps a page past the end, for example after Next, to the last page.
                requested = Math.Min(requested, pageCount);
                rows = archived.Skip((requested - 1) * PageSize).Take(PageSize).ToList();
            } else {
                // Other filters are paged by the server, which also receives the escaped search
                // text.
                string path = "stock/catalogue?page=" + requested + "&limit=" + PageSize + "&filter=" + filter + "&q=" + Uri.EscapeDataString(query);
                var response = await api.DashboardReadAsync(path, token); var list = new DayRow(response);
                token.ThrowIfCancellationRequested(); rows = DayRow.List(list.Get("items"));
                var pagination = list.Child("pagination"); pageCount = (int)pagination.Number("pages"); total = (int)pagination.Number("total");
                // The server's reported page replaces the requested one, and the list also
                // refreshes the currency used by the forms.
                requested = (int)pagination.Number("page"); currency = list.Text("currency");
            }
            // Checked again before touching the grid, so a superseded load never overwrites newer
            // results.
            token.ThrowIfCancellationRequested(); page = requested; var items = rows.Select(r => new ProductListRow(r)).ToList(); ProductList.ItemsSource = items;
            // Reselects the product last opened, so returning from its sheet keeps the row
            // highlighted.
            var selected = items.FirstOrDefault(r => r.Data.Id == productId); if (selected != null) ProductList.SelectedItem = selected;
            EmptyList.Text = query.Length > 0 ? "Aucun produit ne correspond à votre recherche." : filter == "archived" ? NativeLanguage.Text("Aucun produit archivé.") : filter == "all" ? NativeLanguage.Text("Aucun produit dans le catalogue.") : NativeLanguage.Text("Aucun produit pour ce filtre.");
            EmptyList.Visibility = VisibilityFor(total == 0);
            // For example, 26 results on page 2 show "26 produits  ·  Page 2 / 2"; the page part
            // is omitted when there is one page.
            ListCount.Text = total + (total == 1 ? " produit" : " produits") + (pageCount > 1 ? NativeLanguage.Text("  ·  Page ") + page + " / " + pageCount : "");
            Previous.IsEnabled = page > 1; Next.IsEnabled = page < pageCount;
        } catch (Exception ex) { if (!token.IsCancellationRequested) EmptyList.Text = NativeLanguage.Text("Catalogue indisponible."); Failed(ex, token, delegate { LoadCatalogue(requested); }); }
    }
    /// <summary>
    /// Opens the sheet of the highlighted grid row, if any.
    /// </summary>
    void OpenSelected() { var row = ProductList.SelectedItem as ProductListRow; if (row == null) return; productId = row.Data.Id; ShowDetails(); }
    /// <summary>
    /// Entry point for opening a product by id from outside. It goes straight to the sheet, so
    /// callers that need the unsaved-changes prompt must call TryLeave first.
    /// </summary>
    internal void OpenProduct(string id)
    {
        if (api == null || string.IsNullOrEmpty(id)) return;
        productId = id; ShowDetails();
    }
    /// <summary>
    /// Selects the filter item whose tag equals the given text; an unknown tag leaves the filter as
    /// it is.
    /// </summary>
    internal void FilterCatalogue(string filter)
    {
        if (api == null || screen != Screen.List) return;
        var match = StockFilter.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, filter));
        if (match != null) StockFilter.SelectedItem = match;
    }
    /// <summary>
    /// Loads the product sheet for productId, which must be set. The confirmation is shown only
    /// after the load because Switch clears the notice.
    /// </summary>
    async void ShowDetails(string confirmation = "")
    {
        Switch(Screen.Details); var token = BeginRead(); product = null; DetailName.Text = "Fiche produit"; DetailActions.IsEnabled = true;
        DetailMeta.Text = DetailStock.Text = DetailMinimum.Text = ""; DetailExtras.Visibility = PriceSummary.Visibility = DetailDescription.Visibility = DetailActions.Visibility = Visibility.Collapsed;
        Replenishment.Visibility = DetailPicture.Visibility = Visibility.Collapsed;
        ResetHistory(); Note(NativeLanguage.Text("Chargement de la fiche…"), null);
        try {
            // The id is escaped before it becomes part of the request path.
            object content = await api.DashboardReadAsync("stock/catalogue/" + Uri.EscapeDataString(productId), token);
            var row = new DayRow(content); token.ThrowIfCancellationRequested(); product = row;
            // The sheet's currency replaces the list's value and is used by the price line and the
            // edit form.
            currency = row.Text("currency"); DetailName.Text = row.Text("name"); DetailPicture.Source = DecodeProductImage(row.Text("image"), 132); DetailPicture.Visibility = VisibilityFor(DetailPicture.Source != null);
            DetailMeta.Text = string.Join("  ·  ", new[] { State(row), row.Text("sku"), row.Text("category") }.Where(v => v.Length > 0));
            DetailStock.Text = Stock(row); DetailMinimum.Text = row.Text("minQuantity");
            // The price line appears only when unitPrice is present, shown with two decimals in
            // French format followed by the currency.
            if (row.Get("unitPrice") != null) { DetailPrice.Text = (row.Number("unitPrice").ToString("N2", French) + " " + currency).Trim(); PriceSummary.Visibility = Visibility.Visible; }
            string provider = row.Text("provider"), expiry = FormatExpiry(row.Text("expiryDate"));
            DetailExtras.Text = string.Join("  ·  ", new[] { provider.Length > 0 ? "Fournisseur : " + provider : "", expiry.Length > 0 ? "Péremption : " + expiry : "" }.Where(v => v.Length > 0));
            DetailExtras.Visibility = VisibilityFor(DetailExtras.Text.Length > 0);
            DetailDescription.Text = row.Text("description"); DetailDescription.Visibility = VisibilityFor(DetailDescription.Text.Length > 0);
            // Actions are shown only to managers; moving and editing are offered only for active
            // products.
            DetailActions.Visibility = VisibilityFor(CanManage); MoveButton.Visibility = EditButton.Visibility = VisibilityFor(Active(row));
            ArchiveButton.Content = Active(row) ? NativeLanguage.Text("Archiver") : NativeLanguage.Text("Réactiver"); Replenishment.Visibility = VisibilityFor(Active(row)); Note(confirmation, null);
            // Starts a new read for the history; the product read has already finished, so its
            // cancellation has no effect.
            LoadHistory(1);
        } catch (Exception ex) { Failed(ex, token, delegate { ShowDetails(confirmation); }); }
    }
    /// <summary>
    /// Converts an ISO yyyy-MM-dd date to dd/MM/yyyy; any other text, including empty, is returned
    /// unchanged.
    /// </summary>
    static string FormatExpiry(string iso)
    {
        DateTime value;
        return DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ? value.ToString("dd/MM/yyyy", French) : iso;
    }
    /// <summary>
    /// Shows the loading message for the history and hides the grid and pager.
    /// </summary>
    void ResetHistory() { History.ItemsSource = null; History.Visibility = HistoryPager.Visibility = Visibility.Collapsed; HistoryMessage.Text = NativeLanguage.Text("Chargement des mouvements…"); HistoryMessage.Visibility = Visibility.Visible; }
    /// <summary>
    /// Unknown movement types are shown as their raw value.
    /// </summary>
    static string MovementLabel(string type)
    {
        switch (type) { case "in": return NativeLanguage.Text("Entrée"); case "out": return NativeLanguage.Text("Sortie"); case "adjustment": return NativeLanguage.Text("Ajustement"); case "return": return NativeLanguage.Text("Retour"); case "inventory": return NativeLanguage.Text("Inventaire"); default: return type; }
    }
    /// <summary>
    /// Loads one history page. It only runs on the sheet screen once the product has loaded.
    /// </summary>
    async void LoadHistory(int requested)
    {
        if (api == null || screen != Screen.Details || product == null) return;
        // Clears the notice only when it carries a retry, so a save confirmation from ShowDetails
        // stays visible.
        var token = BeginRead(); ResetHistory(); if (retry != null) Note("", null);
        try {
            string path = "stock/movements?productId=" + Uri.EscapeDataString(product.Id) + "&page=" + requested + "&limit=" + HistorySize;
            var response = await api.DashboardReadAsync(path, token); var list = new DayRow(response); token.ThrowIfCancellationRequested();
            // Each row shows the local time, the label, the stock before → after and the reason,
            // with the server's "Initial stock" reason translated.
            var rows = DayRow.List(list.Get("items")).Select(row => new { Date = row.Instant("createdAt").ToLocalTime().ToString("dd/MM/yy HH:mm", French), Type = MovementLabel(row.Text("type")), Amount = row.Text("quantityBefore") + " → " + row.Text("quantityAfter"), Reason = row.Text("reason") == "Initial stock" ? NativeLanguage.Text("Stock initial") : row.Text("reason") }).ToList();
            historyPage = requested; var pagination = list.Child("pagination"); int pages = (int)pagination.Number("pages");
            History.ItemsSource = rows; History.Visibility = VisibilityFor(rows.Count > 0); HistoryMessage.Text = NativeLanguage.Text("Aucun mouvement pour ce produit."); HistoryMessage.Visibility = VisibilityFor(rows.Count == 0);
            // The pager is hidden when there is a single page.
            HistoryPage.Text = historyPage + " / " + pages; HistoryPager.Visibility = VisibilityFor(pages > 1); OlderBack.IsEnabled = historyPage > 1; OlderNext.IsEnabled = historyPage < pages;
        } catch (Exception ex) { if (!token.IsCancellationRequested) HistoryMessage.Text = "Historique indisponible."; Failed(ex, token, delegate { LoadHistory(requested); }); }
    }
    /// <summary>
    /// Fills a combo with a "none" entry first, then the fetched rows. If the current id is not
    /// among them, a synthetic entry with the saved label is appended, so the current value is
    /// still shown and sent back unchanged.
    /// </summary>
    static void SetChoices(ComboBox box, object response, string id, string label, string empty)
    {
        var items = DayRow.List(response).Select(row => new Choice { Id = row.Id, Name = row.Text("name") }).ToList();
        items.Insert(0, new Choice { Id = "", Name = empty });
        var selected = items.FirstOrDefault(item => item.Id == id);
        if (selected == null) { selected = new Choice { Id = id, Name = label }; items.Add(selected); }
        box.ItemsSource = items; box.SelectedItem = selected;
    }
    /// <summary>
    /// Id of the selected Choice, or "" when none is selected.
    /// </summary>
    static string ChoiceId(ComboBox box) { var choice = box.SelectedItem as Choice; return choice == null ? "" : choice.Id; }
    /// <summary>
    /// Saved value of the loaded product, or "" when creating.
    /// </summary>
    string Saved(string key) { return product == null ? "" : product.Text(key); }
    /// <summary>
    /// Opens the product form in create mode when product is null and in edit mode otherwise. The
    /// editor stays hidden until categories, providers and settings all load.
    /// </summary>
    async void EditProduct()
    {
        if (!CanManage) return;
        Switch(Screen.ProductForm); var token = BeginRead(); bool creating = product == null;
        FormTitle.Text = creating ? NativeLanguage.Text("Ajouter un produit") : NativeLanguage.Text("Modifier la fiche"); FormSubtitle.Text = creating ? "" : product.Text("name");
        FormBack.Content = creating ? NativeLanguage.Text("‹  Produits") : NativeLanguage.Text("‹  Fiche produit"); OpeningBox.Visibility = VisibilityFor(creating);
        Editor.Visibility = FormActions.Visibility = Visibility.Collapsed; SaveButton.Content = creating ? NativeLanguage.Text("Créer le produit") : NativeLanguage.Text("Enregistrer"); SaveButton.IsEnabled = true; Note(NativeLanguage.Text("Chargement du formulaire…"), null);
        try {
            // The three reads run in parallel under the same token, so one cancellation stops all
            // of them.
            Task<object> categories = api.DashboardReadAsync("stock/categories", token), providers = api.DashboardReadAsync("stock/providers", token), settings = api.DashboardReadAsync("stock/settings", token);
            await Task.WhenAll(categories, providers, settings);
            token.ThrowIfCancellationRequested(); var config = new DayRow(settings.Result);
            imageData = Saved("image"); SetProductPicture();
            ProductName.Text = Saved("name"); Sku.Text = Saved("sku"); Description.Text = Saved("description");
            Unit.Text = creating ? config.Text("defaultUnit") : Saved("unit");
            PriceLabel.Text = string.IsNullOrEmpty(currency) ? NativeLanguage.Text("Prix unitaire") : "Prix unitaire (" + currency + ")";
            // Shows the stored dot decimal with a comma for French input; ProductFields converts
            // it back.
            Price.Text = Saved("unitPrice").Replace('.', ','); Minimum.Text = creating ? "0" : Saved("minQuantity"); Opening.Text = "0";
            Expiry.Text = FormatExpiry(Saved("expiryDate")); ExpiryBox.Visibility = VisibilityFor(Equals(config.Get("trackExpiryDates"), true));
            // A product with a category name but no category id gets the id "legacy". SetChoices
            // then adds it under its saved name, and ProductFields sends the name back instead of
            // an id.
            string categoryId = Saved("categoryId"); if (categoryId.Length == 0 && Saved("category").Length > 0) categoryId = "legacy";
            SetChoices(Category, categories.Result, categoryId, Saved("category"), "Aucune catégorie");
            SetChoices(Provider, providers.Result, Saved("providerId"), Saved("provider"), "Aucun fournisseur");
            // Snapshots are taken after filling, so an untouched form counts as unchanged. If
            // saved data fails validation here, Failed shows the message and the form stays
            // hidden.
            originalInput = Input(); if (!creating) originalFields = ProductFields();
            Editor.Visibility = FormActions.Visibility = Visibility.Visible; Note("", null); ProductName.Focus();
        } catch (Exception ex) { Failed(ex, token, EditProduct); }
    }
    /// <summary>
    /// Opens the movement form for an active product. No request is needed, so the snapshot is
    /// taken right away.
    /// </summary>
    void OpenMovement()
    {
        if (!CanManage || product == null || !Active(product)) return;
        Switch(Screen.MovementForm); FormTitle.Text = "Mouvement de stock"; FormSubtitle.Text = product.Text("name") + NativeLanguage.Text("  ·  En stock : ") + Stock(product);
        FormBack.Content = NativeLanguage.Text("‹  Fiche produit"); MoveType.SelectedIndex = 0; Amount.Clear(); Reason.Clear(); SaveButton.Content = "Enregistrer le mouvement"; SaveButton.IsEnabled = true;
        originalInput = Input(); Amount.Focus();
    }
    /// <summary>
    /// Fields compared for unsaved changes; imageData is included, so picking or removing a picture
    /// counts as a change.
    /// </summary>
    string[] Input()
    {
        if (screen == Screen.MovementForm) return new[] { ItemTag(MoveType), Amount.Text, Reason.Text };
        return new[] { ProductName.Text, Sku.Text, Unit.Text, ChoiceId(Category), ChoiceId(Provider), Price.Text, Minimum.Text, Opening.Text, Expiry.Text, Description.Text, imageData ?? "" };
    }
    /// <summary>
    /// Focuses the offending field and throws; SaveClick catches the exception and shows the
    /// message.
    /// </summary>
    static void Require(bool condition, Control field, string message) { if (!condition) { field.Focus(); throw new InvalidOperationException(message); } }
    /// <summary>
    /// Parses a whole number with NumberStyles.None after trimming. Signs, separators and decimals
    /// fail, so "-1" and "1,5" are rejected and " 12 " gives 12.
    /// </summary>
    static int Integer(TextBox field, int minimum, string message) { int value; Require(int.TryParse(field.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= minimum, field, message); return value; }
    /// <summary>
    /// Blank text becomes null, so empty optional fields are sent as null.
    /// </summary>
    static string Optional(string value) { return string.IsNullOrWhiteSpace(value) ? null : value.Trim(); }
    /// <summary>
    /// Validates the form and builds the product payload, throwing on the first invalid field.
    /// </summary>
    Dictionary<string, object> ProductFields()
    {
        string name = ProductName.Text.Trim(), unit = Unit.Text.Trim();
        // The name "0" is rejected like an empty name.
        Require(name.Length > 0 && name != "0", ProductName, NativeLanguage.Text("Saisissez le nom du produit."));
        // An empty unit is allowed only when editing a product whose saved unit is already empty.
        Require(unit.Length > 0 || (product != null && Saved("unit").Length == 0), Unit, NativeLanguage.Text("Saisissez une unité, par exemple « boîte »."));
        string catalogueCategory = ChoiceId(Category);
        // With the "legacy" category, categoryId is null and the saved category name is sent
        // instead; otherwise the id is sent and the name is null.
        var fields = new Dictionary<string, object> { { "name", name }, { "sku", Optional(Sku.Text) }, { "unit", unit }, { "description", Optional(Description.Text) }, { "minQuantity", Integer(Minimum, 0, NativeLanguage.Text("Le seuil d’alerte doit être un entier positif ou nul.")) }, { "categoryId", catalogueCategory == "legacy" ? null : Optional(catalogueCategory) }, { "category", catalogueCategory == "legacy" ? Saved("category") : null }, { "providerId", Optional(ChoiceId(Provider)) }, { "image", Optional(imageData) } };
        string priceText = Optional(Price.Text); decimal price = 0;
        // Accepts a comma or a dot but no sign or thousands separator, up to 99999999.99 with at
        // most two decimals. "12,5" passes, while "1,234" fails the rounding check.
        if (priceText != null) Require(decimal.TryParse(priceText.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out price) && price >= 0 && price <= 99999999.99m && decimal.Round(price, 2) == price, Price, NativeLanguage.Text("Saisissez un prix positif ou nul avec deux décimales au maximum."));
        // The price is sent as invariant text with two decimals, so 12.5 becomes "12.50".
        fields["unitPrice"] = priceText == null ? null : price.ToString("0.00", CultureInfo.InvariantCulture);
        // Expiry is included only when expiry tracking is shown. Input in d/M/yyyy is sent as
        // yyyy-MM-dd, and empty input sends null.
        if (ExpiryBox.Visibility == Visibility.Visible) { string expiry = Optional(Expiry.Text); DateTime value; if (expiry != null) { Require(DateTime.TryParseExact(expiry, new[] { "d/M/yyyy", "dd/MM/yyyy" }, French, DateTimeStyles.None, out value), Expiry, NativeLanguage.Text("Saisissez une date de péremption au format jj/mm/aaaa.")); expiry = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); } fields["expiryDate"] = expiry; }
        // Opening stock is part of the payload only when creating.
        if (product == null) fields["quantity"] = Integer(Opening, 0, NativeLanguage.Text("Le stock initial doit être un entier positif ou nul."));
        return fields;
    }
    /// <summary>
    /// Ignored while a write is pending or while the form has no snapshot, which is the case while
    /// it loads or after a load failure.
    /// </summary>
    void SaveClick(object sender, RoutedEventArgs e)
    {
        if (!CanManage || write != null || originalInput == null || !SaveButton.IsEnabled) return;
        try {
            if (screen == Screen.MovementForm) {
                // An adjustment is the total stock counted, so 0 is allowed; other movement types
                // need at least 1.
                string type = ItemTag(MoveType); int amount = Integer(Amount, type == "adjustment" ? 0 : 1, type == "adjustment" ? NativeLanguage.Text("Saisissez le stock total compté, positif ou nul.") : NativeLanguage.Text("Saisissez une quantité entière supérieure à zéro."));
                // Setting an absolute stock needs confirmation, and No is the default answer.
                if (type == "adjustment" && MessageBox.Show(Window.GetWindow(this), NativeLanguage.Text("Fixer le stock de « ") + product.Text("name") + NativeLanguage.Text(" » à ") + WithUnit(amount, product.Text("unit")) + " ?", NativeLanguage.Text("Confirmer l’ajustement"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                Save(HttpMethod.Post, "stock/movements", new { productId = product.Id, type = type, quantity = amount, reason = Optional(Reason.Text) }, NativeLanguage.Text("Mouvement enregistré."));
                return;
            }
            var fields = ProductFields();
            if (product != null) {
                // Keeps only the values that differ from the snapshot taken when editing began.
                var changed = fields.Where(pair => !Equals(originalFields[pair.Key], pair.Value)).ToDictionary(pair => pair.Key, pair => pair.Value);
                // A category change always sends both category keys, so the id and the name are
                // replaced together.
                if (changed.ContainsKey("categoryId") || changed.ContainsKey("category")) { changed["categoryId"] = fields["categoryId"]; changed["category"] = fields["category"]; }
                // With nothing changed, the form returns to the sheet without a write.
                if (changed.Count == 0) { ShowDetails(); return; }
                Save(HttpMethod.Put, "stock/products/" + Uri.EscapeDataString(product.Id), changed, "Fiche enregistrée.");
            } else Save(HttpMethod.Post, "stock/products", fields, NativeLanguage.Text("Produit créé."));
        } catch (InvalidOperationException ex) { Note(ex.Message, null); }
    }
    void ArchiveClick(object sender, RoutedEventArgs e)
    {
        if (!CanManage || product == null || write != null) return;
        bool active = Active(product); string action = active ? NativeLanguage.Text("Archiver") : NativeLanguage.Text("Réactiver");
        if (MessageBox.Show(Window.GetWindow(this), action + " « " + product.Text("name") + " » ?", action + NativeLanguage.Text(" le produit"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        Save(HttpMethod.Put, "stock/products/" + Uri.EscapeDataString(product.Id), new { active = !active }, active ? NativeLanguage.Text("Produit archivé.") : NativeLanguage.Text("Produit réactivé."));
    }
    /// <summary>
    /// Runs one write at a time with both panels disabled. On success it reopens the sheet of the
    /// returned product; a movement response carries the product under "product".
    /// </summary>
    async void Save(HttpMethod method, string path, object fields, string confirmation)
    {
        if (write != null || !CanManage) return;
        write = new CancellationTokenSource(); var token = write.Token; bool persisted = false;
        Form.IsEnabled = Details.IsEnabled = false; Note(NativeLanguage.Text("Enregistrement en cours…"), null);
        try {
            // From here on the server has accepted the write, so later failures are reported as
            // unconfirmed rather than offered for retry.
            object response = await api.DashboardWriteAsync(method, path, fields, token); persisted = true;
            object resultValue = response; token.ThrowIfCancellationRequested(); var result = new DayRow(resultValue);
            // A response without a usable product id is treated as a failure after a write that
            // may have been saved.
            DayRow detail = path == "stock/movements" ? result.Child("product") : result; if (detail == null || string.IsNullOrEmpty(detail.Id)) throw new System.IO.InvalidDataException();
            productId = detail.Id; ShowDetails(confirmation);
        } catch (Exception ex) {
            if (token.IsCancellationRequested) return;
            // When the outcome is unknown, saving and sheet actions stay disabled and there is no
            // retry. The action clears the snapshot so leaving does not prompt, then opens the
            // catalogue after a create or the sheet otherwise.
            if (persisted || ClinicApi.StockWriteNeedsVerification(ex)) { SaveButton.IsEnabled = false; DetailActions.IsEnabled = false; bool creating = productId == null; Note(NativeLanguage.Text("L’enregistrement n’a pas pu être confirmé. Vérifiez ") + (creating ? NativeLanguage.Text("le catalogue") : NativeLanguage.Text("la fiche et les mouvements")) + NativeLanguage.Text(" avant de recommencer."), delegate { originalInput = null; if (creating) GoBack(); else ShowDetails(); }, creating ? NativeLanguage.Text("Voir le catalogue") : NativeLanguage.Text("Vérifier la fiche")); }
            else Failed(ex, token);
        }
        finally { if (!token.IsCancellationRequested) { write.Dispose(); write = null; Form.IsEnabled = Details.IsEnabled = true; } }
    }
    /// <summary>
    /// Leaves a form for its product sheet when a product is known; otherwise it returns to the
    /// list at the current page.
    /// </summary>
    void GoBack()
    {
        if (!TryLeave()) return;
        if ((screen == Screen.ProductForm || screen == Screen.MovementForm) && productId != null) { ShowDetails(); return; }
        Switch(Screen.List); LoadCatalogue(Math.Max(1, page));
    }
    /// <summary>
    /// Restarts the debounce so only the last keystroke within 280 ms triggers a load.
    /// </summary>
    void QueryChanged(object sender, TextChangedEventArgs e) { if (api != null && screen == Screen.List) { searchTimer.Stop(); searchTimer.Start(); } }
    /// <summary>
    /// A filter change drops the archived cache and loads page 1 at once, cancelling any pending
    /// debounce.
    /// </summary>
    void FilterChanged(object sender, SelectionChangedEventArgs e) { if (api != null && screen == Screen.List) { archivedRows = null; searchTimer.Stop(); LoadCatalogue(1); } }
    void RetryClick(object sender, RoutedEventArgs e) { if (retry != null) retry(); }
    /// <summary>
    /// Refresh also drops the archived cache so archived products are fetched again.
    /// </summary>
    void RefreshClick(object sender, RoutedEventArgs e) { archivedRows = null; LoadCatalogue(Math.Max(page, 1)); }
    void PreviousClick(object sender, RoutedEventArgs e) { LoadCatalogue(Math.Max(1, page - 1)); }
    /// <summary>
    /// The page may overshoot; the archived path clamps it, and the server path uses the page the
    /// server reports.
    /// </summary>
    void NextClick(object sender, RoutedEventArgs e) { LoadCatalogue(page + 1); }
    void HistoryPreviousClick(object sender, RoutedEventArgs e) { LoadHistory(Math.Max(1, historyPage - 1)); }
    void HistoryNextClick(object sender, RoutedEventArgs e) { LoadHistory(historyPage + 1); }
    void BackClick(object sender, RoutedEventArgs e) { GoBack(); }
    void AddClick(object sender, RoutedEventArgs e) { BeginNew(); }
    void EditClick(object sender, RoutedEventArgs e) { if (product != null && Active(product)) EditProduct(); }
    void MovementClick(object sender, RoutedEventArgs e) { OpenMovement(); }
    /// <summary>
    /// Passes the product id to Replenish subscribers.
    /// </summary>
    void ReplenishClick(object sender, RoutedEventArgs e) { if (product != null && Replenish != null) Replenish(product.Id); }
    /// <summary>
    /// Decodes a base64 image data URI to a frozen bitmap of the given pixel width. Empty,
    /// non-image or longer than 16,000,000 characters input gives null, as does malformed data.
    /// </summary>
    static ImageSource DecodeProductImage(string data, int width)
    {
        if (string.IsNullOrEmpty(data) || !data.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || data.Length > 16000000) return null;
        int marker = data.IndexOf(";base64,", StringComparison.OrdinalIgnoreCase); if (marker < 0) return null;
        try {
            using (var stream = new System.IO.MemoryStream(Convert.FromBase64String(data.Substring(marker + 8)))) {
                // OnLoad reads all pixels before the stream is disposed, and Freeze allows the
                // image to be shared across threads.
                var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = width; image.StreamSource = stream; image.EndInit(); image.Freeze(); return image;
            }
        } catch (FormatException) { return null; } catch (NotSupportedException) { return null; } catch (System.IO.IOException) { return null; }
    }
    void SetProductPicture() { var image = DecodeProductImage(imageData, 120); ProductPicture.Source = image; ProductPicture.Visibility = VisibilityFor(image != null); RemoveImage.Visibility = VisibilityFor(!string.IsNullOrWhiteSpace(imageData)); }
    /// <summary>
    /// Loads a picked file of at most 15,000,000 bytes, scales it down so its longest side is at
    /// most 420 pixels and stores it as a quality-80 JPEG data URI.
    /// </summary>
    void PickImageClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp", CheckFileExists = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try {
            using (var file = System.IO.File.OpenRead(dialog.FileName)) {
                if (file.Length > 15000000) throw new InvalidOperationException(NativeLanguage.Text("Choisissez une image de 15 Mo au maximum."));
                var frame = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                // Never enlarges: a 1680×1260 image gives a scale of 0.25 and 420×315 pixels,
                // while a 300-pixel image keeps a scale of 1.
                double scale = Math.Min(1, 420.0 / Math.Max(frame.PixelWidth, frame.PixelHeight));
                var resized = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
                var encoder = new JpegBitmapEncoder { QualityLevel = 80 }; encoder.Frames.Add(BitmapFrame.Create(resized));
                using (var stream = new System.IO.MemoryStream()) { encoder.Save(stream); imageData = "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray()); }
            } SetProductPicture(); Note("", null);
        }
        catch (Exception ex) { Note(ex is InvalidOperationException ? ex.Message : NativeLanguage.Text("Impossible de lire cette image."), null); }
    }
    void RemoveImageClick(object sender, RoutedEventArgs e) { imageData = null; SetProductPicture(); }
    void ProductSelected(object sender, SelectionChangedEventArgs e)
    {
        // The null check covers the case where the handler runs before OpenButton is set.
        if (OpenButton != null) OpenButton.IsEnabled = ProductList.SelectedItem != null;
    }
    void OpenClick(object sender, RoutedEventArgs e) { OpenSelected(); }
    void OpenDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click inside a row opens the product; clicks on headers or empty space are
        // ignored.
        if (ProductList.ContainerFromElement(e.OriginalSource as DependencyObject) is DataGridRow) OpenSelected();
    }
    /// <summary>
    /// Enter opens the highlighted product and is marked handled.
    /// </summary>
    void ListKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) { e.Handled = true; OpenSelected(); } }
    /// <summary>
    /// The amount label changes to the counted total for adjustments; the null check covers runs
    /// before AmountLabel is set.
    /// </summary>
    void MovementTypeChanged(object sender, SelectionChangedEventArgs e) { if (AmountLabel != null) AmountLabel.Text = ItemTag(MoveType) == "adjustment" ? NativeLanguage.Text("Stock total compté") : NativeLanguage.Text("Quantité"); }
}
}
