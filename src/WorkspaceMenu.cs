/*
 * Builds the workspace navigation menu: a rail of five section links plus a pane of page links,
 * some fixed and the rest added at construction from the module list. Configure takes a permission
 * predicate, hides links and sections the user cannot open, and resets selection and expansion.
 * Every page request goes through Request, which asks the host through Navigate and, on refusal,
 * calls MarkCurrent with the previous page to restore highlights and group toggles. Expansion is
 * tracked separately for wide and compact modes, and each change raises LayoutChanged.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyteRel.Native {
  public partial class WorkspaceMenu : UserControl {
    /// <summary>
    /// The five rail sections in order; Configure and BrandClick browse the first visible one.
    /// </summary>
    private readonly WorkspaceLink[] sections;
    private readonly WorkspaceLink[] links;
    /// <summary>
    /// Section whose pane is shown, which can differ from the section holding the current page.
    /// </summary>
    private WorkspaceLink browsing;
    private WorkspacePage current;
    /// <summary>
    /// Null means no count is appended to the teleconsultation label; Configure clears it.
    /// </summary>
    private int? remoteCount;
    /// <summary>
    /// Wide mode starts expanded and compact mode collapsed, and Configure restores both.
    /// </summary>
    private bool wideExpanded = true;
    private bool compactExpanded;
    internal WorkspacePage Current { get { return current; } }
    internal bool Compact { get; private set; }
    internal bool Expanded { get { return Compact ? compactExpanded : wideExpanded; } }
    internal event Action LayoutChanged;
    internal event Action ShowTeamPresence;
    /// <summary>
    /// Returns whether the host accepted the page; with several subscribers only the last handler's
    /// result counts.
    /// </summary>
    internal event Func<WorkspacePage, bool> Navigate;
    internal event RoutedEventHandler SignOut;
    internal event RoutedEventHandler Quit;
    internal event RoutedEventHandler ToggleTheme;
    internal event RoutedEventHandler EditDelivery;
    internal event RoutedEventHandler OpenAssistant;
    private void AssistantClick(object sender, RoutedEventArgs e) {
      if (OpenAssistant != null) OpenAssistant(sender, e);
    }
    private void DeliveryClick(object sender, RoutedEventArgs e) {
      if (EditDelivery != null) EditDelivery(sender, e);
    }
    internal void SetThemeLabel(string label) {
      NativeLanguage.Bind(ThemeNav, ContentControl.ContentProperty, label);
      // The icon shows the opposite theme, so a dark theme gets the sun icon.
      ThemeNav.Tag = FindResource(NativeTheme.IsDark ? "SunIcon" : "MoonIcon");
    }
    private void ThemeClick(object sender, RoutedEventArgs e) {
      if (ToggleTheme != null) ToggleTheme(sender, e);
    }
    public WorkspaceMenu() {
      InitializeComponent();
      sections = new[] { OverviewSection, PatientsSection, TeamSection, ClinicSection, MoreSection };
      var controls = new System.Collections.Generic.List<WorkspaceLink> {
        DayNav, WaitingNav, TeleconsultationNav, OverviewTeamNav, PatientsNav, TeamNav, ProfileNav, PasskeyNav
      };
      // Skips sub-pages whose menu entry points elsewhere, and the Security and MyProfile pages.
      foreach (WebModule item in WebModule.All.Where(item => item.Group == "stock" || item.Group == "advanced" || item.Group == "settings")) {
        if (item.MenuPage != item.Page || item.Page == WorkspacePage.Security || item.Page == WorkspacePage.MyProfile) continue;
        var link = new WorkspaceLink { Name = item.Page + "NavLink", CommandParameter = item.Page, Style = (Style)FindResource("MenuRow") };
        NativeLanguage.Bind(link, ContentControl.ContentProperty, item.SourceTitle);
        NativeLanguage.Bind(link, ToolTipProperty, item.SourceTitle);
        // Configuration gets the id "SettingsHomeNav", while every other page gets its page name
        // plus "Nav".
        AutomationProperties.SetAutomationId(link, item.Page == WorkspacePage.Configuration ? "SettingsHomeNav" : item.Page + "Nav");
        if (item.Group == "advanced") link.Margin = new Thickness(12, 0, 0, 0);
        link.Click += PageClick;
        // Placement is checked in order: three cabinet pages first, then communication modules,
        // then settings versus stock.
        if (item.Page == WorkspacePage.DocumentCenter || item.Page == WorkspacePage.Satisfaction || item.Page == WorkspacePage.LocalNetwork) CabinetShortcuts.Children.Add(link);
        else if (item.IsCommunication) CommunicationLinks.Children.Add(link);
        else (item.Group == "settings" ? PracticeLinks : StockLinks).Children.Add(link);
        controls.Add(link);
      }
      links = controls.ToArray();
      // Relabels on language change only while the control is loaded, and unhooks on unload.
      Loaded += delegate { NativeLanguage.Changed += UpdateRemoteLabel; UpdateRemoteLabel(); };
      Unloaded += delegate { NativeLanguage.Changed -= UpdateRemoteLabel; };
    }
    internal void SetBrand(ImageSource logo, string label) { RailLogo.Source = logo; BrandHome.ToolTip = label; AutomationProperties.SetName(BrandHome, label); }
    internal void ShowRemoteCount(int count) { remoteCount = count; UpdateRemoteLabel(); }
    private void UpdateRemoteLabel() {
      string label = NativeLanguage.Text("Visioconsultations");
      // For a count of 3 this shows "Visioconsultations (3)", and the automation name reads
      // "Visioconsultations, 3 rendez-vous à distance" after translation.
      TeleconsultationNav.Content = remoteCount.HasValue ? label + " (" + remoteCount.Value + ")" : label;
      AutomationProperties.SetName(TeleconsultationNav, remoteCount.HasValue ? label + ", " + remoteCount.Value + " " + NativeLanguage.Text("rendez-vous à distance") : label);
    }
    /// <summary>
    /// Resets the menu for a new permission set: it shows the permitted links, derives section and
    /// group visibility from them, and clears the current page.
    /// </summary>
    internal void Configure(Func<WorkspacePage, bool> canOpen) {
      remoteCount = null;
      UpdateRemoteLabel();
      DeliveryNav.Visibility = DashboardView.Show(canOpen(WorkspacePage.Messaging));
      bool hasStock = false;
      bool hasSettings = false;
      foreach (WorkspaceLink link in links) {
        WorkspacePage page = (WorkspacePage)link.CommandParameter;
        link.Visibility = DashboardView.Show(canOpen(page));
        WebModule module = WebModule.Find(page);
        // Security and MyProfile links never count toward the clinic groups, so they cannot make
        // the clinic section appear.
        if (module != null && link.Visibility == Visibility.Visible && page != WorkspacePage.Security && page != WorkspacePage.MyProfile) {
          if (module.Group == "settings") hasSettings = true;
          if (module.Group == "stock" || module.Group == "advanced") hasStock = true;
        }
      }
      // The overview appears when any one of its three pages is permitted.
      OverviewSection.Visibility = DashboardView.Show(DayNav.Visibility == Visibility.Visible || WaitingNav.Visibility == Visibility.Visible || TeleconsultationNav.Visibility == Visibility.Visible);
      PatientsSection.Visibility = DashboardView.Show(canOpen(WorkspacePage.Patients));
      TeamSection.Visibility = DashboardView.Show(canOpen(WorkspacePage.Team));
      ClinicSection.Visibility = DashboardView.Show(hasStock || hasSettings);
      StockGroup.Visibility = DashboardView.Show(hasStock);
      PracticeGroup.Visibility = DashboardView.Show(hasSettings);
      CommunicationGroup.Visibility = DashboardView.Show(CommunicationLinks.Children.Cast<WorkspaceLink>().Any(link => link.Visibility == Visibility.Visible));
      current = WorkspacePage.None;
      foreach (WorkspaceLink link in links) link.IsCurrent = false;
      StockToggle.IsChecked = ConfigurationNav.IsChecked = CommunicationToggle.IsChecked = false;
      wideExpanded = true;
      compactExpanded = false;
      // First throws InvalidOperationException if no section is visible.
      Browse(sections.First(section => section.Visibility == Visibility.Visible));
      UpdateLayoutMode();
    }
    internal void SetCompact(bool compact) {
      // Repeating the same mode returns early and keeps the compact pane's state.
      if (Compact == compact) return;
      Compact = compact;
      // Switching modes in either direction leaves the compact pane collapsed.
      compactExpanded = false;
      UpdateLayoutMode();
    }
    private void SetExpanded(bool expanded) {
      if (Compact) compactExpanded = expanded;
      else wideExpanded = expanded;
      UpdateLayoutMode();
    }
    private void UpdateLayoutMode() {
      SectionPane.Visibility = DashboardView.Show(Expanded);
      if (LayoutChanged != null) LayoutChanged();
    }
    internal void ShowSection(WorkspacePage page) { Browse(SectionOf(page)); SetExpanded(true); }
    /// <summary>
    /// Moves keyboard focus to the browsed section link after the pane hides.
    /// </summary>
    internal void Collapse() { SetExpanded(false); if (browsing != null) browsing.Focus(); }
    private void Browse(WorkspaceLink section) {
      // Moving to a different section closes all three group toggles; re-browsing the same section
      // keeps them.
      if (browsing != section) StockToggle.IsChecked = ConfigurationNav.IsChecked = CommunicationToggle.IsChecked = false;
      browsing = section;
      foreach (WorkspaceLink item in sections) item.IsCurrent = item == section;
      // The title binds to the section's Content instead of copying it, so a relabelled section
      // updates the heading in upper case.
      SectionTitle.SetBinding(TextBlock.TextProperty, new Binding("Content") {
        Source = section, Converter = new SectionHeadingConverter()
      });
    }
    /// <summary>
    /// Every page not listed, including all stock, settings and document modules, belongs to the
    /// clinic section.
    /// </summary>
    private WorkspaceLink SectionOf(WorkspacePage page) {
      switch (page) {
        case WorkspacePage.Day:
        case WorkspacePage.WaitingRoom:
        case WorkspacePage.Teleconsultation:
          return OverviewSection;
        case WorkspacePage.Patients:
          return PatientsSection;
        case WorkspacePage.Team:
          return TeamSection;
        case WorkspacePage.None:
        case WorkspacePage.Security:
        case WorkspacePage.MyProfile:
          return MoreSection;
        default:
          return ClinicSection;
      }
    }
    /// <summary>
    /// Highlights the link for the page and browses its section; inside the clinic section it also
    /// opens the matching group.
    /// </summary>
    internal void MarkCurrent(WorkspacePage page) {
      current = page;
      Browse(SectionOf(page));
      foreach (WorkspaceLink link in links) link.IsCurrent = (WorkspacePage)link.CommandParameter == page;
      if (browsing != ClinicSection) return;
      WebModule module = WebModule.Find(page);
      // Modules grouped as settings or document open the configuration group, and any other page
      // opens stock, including one with no module.
      bool settings = module != null && (module.Group == "settings" || module.Group == "document");
      StockToggle.IsChecked = !settings;
      ConfigurationNav.IsChecked = settings;
      CommunicationToggle.IsChecked = module != null && module.IsCommunication;
      if (CommunicationToggle.IsChecked == true) {
        WorkspaceLink selected = CommunicationLinks.Children.Cast<WorkspaceLink>().FirstOrDefault(link => link.IsCurrent);
        // Scrolling waits until Loaded priority so the expanded group has laid out, and it
        // rechecks visibility and selection because they may change before it runs.
        if (selected != null) Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => { if (selected.IsVisible && selected.IsCurrent) selected.BringIntoView(); }));
      }
    }
    /// <summary>
    /// Navigation counts as accepted only if a handler exists and returns true; otherwise the
    /// previous page's highlights and toggles are restored.
    /// </summary>
    private bool Request(WorkspacePage page) {
      if (Navigate != null && Navigate(page)) return true;
      MarkCurrent(current);
      return false;
    }
    /// <summary>
    /// If the day page is hidden, the overview falls back to the waiting room, then to
    /// teleconsultation. This assumes the
    /// overview is only visible when one of its pages is.
    /// </summary>
    private WorkspacePage OverviewHome { get { return DayNav.Visibility == Visibility.Visible ? WorkspacePage.Day : WaitingNav.Visibility == Visibility.Visible ? WorkspacePage.WaitingRoom : WorkspacePage.Teleconsultation; } }
    private void BrandClick(object sender, RoutedEventArgs e) {
      // With the overview visible, the brand navigates home and collapses in compact mode;
      // otherwise it opens the first visible section's pane.
      if (OverviewSection.Visibility == Visibility.Visible) { if (Request(OverviewHome) && Compact) Collapse(); }
      else { Browse(sections.First(section => section.Visibility == Visibility.Visible)); SetExpanded(true); }
    }
    private void SectionClick(object sender, RoutedEventArgs e) {
      var section = (WorkspaceLink)sender;
      // Clicking the overview navigates to its home page, and a refusal leaves the menu unchanged.
      if (section == OverviewSection && !Request(OverviewHome)) return;
      // Clicking Team navigates to the Team page unless it is already current.
      bool teamHome = section == TeamSection && current != WorkspacePage.Team;
      if (teamHome && !Request(WorkspacePage.Team)) return;
      // Reopening the current page's section reapplies its group toggles through MarkCurrent.
      if (section == SectionOf(current)) MarkCurrent(current);
      else Browse(section);
      // A Team navigation in compact mode collapses the pane; every other path expands it.
      if (teamHome && Compact) Collapse(); else SetExpanded(true);
    }
    private void PresenceClick(object sender, RoutedEventArgs e) { if (ShowTeamPresence != null) ShowTeamPresence(); }
    private void PageClick(object sender, RoutedEventArgs e) {
      if (Request((WorkspacePage)((WorkspaceLink)sender).CommandParameter) && Compact) Collapse();
    }
    /// <summary>
    /// Stock and configuration groups are mutually exclusive, while the communication toggle stays
    /// independent.
    /// </summary>
    private void GroupChecked(object sender, RoutedEventArgs e) {
      if (sender == StockToggle && StockToggle.IsChecked == true) ConfigurationNav.IsChecked = false;
      if (sender == ConfigurationNav && ConfigurationNav.IsChecked == true) StockToggle.IsChecked = false;
    }
    private void CollapseClick(object sender, RoutedEventArgs e) { Collapse(); }
    private void AccountClick(object sender, RoutedEventArgs e) {
      // LogoutNav raises SignOut, and any other sender raises Quit.
      RoutedEventHandler action = sender == LogoutNav ? SignOut : Quit;
      if (action != null) action(sender, e);
    }
    /// <summary>
    /// A one-way converter that upper-cases with the app language's culture; a null value becomes
    /// an empty string.
    /// </summary>
    private sealed class SectionHeadingConverter : IValueConverter {
      public object Convert(object value, Type type, object parameter, System.Globalization.CultureInfo culture) {
        return System.Convert.ToString(value).ToUpper(NativeLanguage.Culture);
      }
      public object ConvertBack(object value, Type type, object parameter, System.Globalization.CultureInfo culture) {
        throw new NotSupportedException();
      }
    }
  }
}
