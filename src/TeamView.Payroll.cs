/*
 * Builds the payroll screens of the team page: a filterable payslip list for one member or the
 * whole team, a single payslip with print and status actions, and a monthly preparation screen
 * that previews and creates draft payslips. Payroll reads each listed member's employment records,
 * flattens their payslips into StaffSlip pairs, and re-renders the list locally whenever a filter
 * changes. PayrollSlip and PreparePay each rebuild the screen with a back action to Payroll in the
 * same scope, and their write actions reload Payroll afterwards so it shows the server's new
 * state. Actions that write are offered only when Can("STAFF_PAYROLL_MANAGE") holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Net.Http;
using System.Web.Script.Serialization;
namespace CyteRel.Native
{
// Payroll operations of the team page.
public sealed partial class TeamView
{
 /// <summary>
 /// A null member gives the team-wide view; otherwise the list is limited to that member and a card
 /// with their salary and RIB is added.
 /// </summary>
 async Task Payroll(DayRow member)
 {
  // Both the back action and the refresh button rerun Payroll with the same member, rebuilding the
  // whole screen from fresh reads.
  Screen(member == null ? "Paie" : NativeLanguage.Text("Paie de ") + member.Name, delegate { Run(delegate { return Payroll(member); }); }, member == null ? TitleText : member.Name, null);
  Button(Actions, NativeLanguage.Text("Actualiser"), delegate { Run(delegate { return Payroll(member); }); });
  // The owner placeholder row has no record on the server, so it is never listed for payroll.
  var staffs = members.Where(x => x.Id != "owner-account" && (member == null || x.Id == member.Id)).ToList();
  var slips = new List<StaffSlip>();
  // Records are read one member at a time, each awaited in turn, so a team of N members costs N
  // sequential requests.
  foreach (var staff in staffs)
   slips.AddRange(Rows(new DayRow(await Read(MemberPath(staff) + "/employment-records")), "payslips").Select(row => new StaffSlip { Staff = staff, Row = row }));
  if (member != null)
  {
   var data = Card(Body, NativeLanguage.Text("Données de paie"));
   // An absent salary shows "Non renseigné", while a stored zero is still formatted as money.
   Fact(data, NativeLanguage.Text("Salaire mensuel"), member.Get("monthlySalary") == null ? "Non renseigné" : DayLabels.Money(member.Number("monthlySalary"), Currency));
   Fact(data, NativeLanguage.Text("RIB"), First(new[] { member.Text("rib"), "Non renseigné" }));
  }
  // Preparation starts on the current month and is offered only in the team-wide view.
  if (member == null && Can("STAFF_PAYROLL_MANAGE")) Button(Actions, NativeLanguage.Text("Préparer la paie"), delegate { Run(delegate { return PreparePay(DateTime.Today.ToString("yyyy-MM")); }); });
  var available = staffs.Where(x => x.Status != "inactive").ToList();
  // Creating a slip needs at least one non-inactive member and a non-empty Currency; only those
  // members are passed to the form.
  if (Can("STAFF_PAYROLL_MANAGE") && available.Count > 0 && Currency != "") Button(Actions, NativeLanguage.Text("Créer une fiche de paie"), delegate { SlipForm(available.ToArray(), null, member); }, true, false);
  var list = Card(Body, NativeLanguage.Text("Fiches de paie"));
  var filter = new WrapPanel();
  list.Children.Add(filter);
  // Month options are the first seven characters of every period date, so yyyy-MM-dd becomes
  // yyyy-MM. The current month is always added so the default selection exists. Descending string
  // order matches newest first for this format.
  var months = slips.SelectMany(x => new[] { x.Row.Text("periodStart"), x.Row.Text("periodEnd") }).Where(x => x != null && x.Length >= 7).Select(x => x.Substring(0, 7)).Concat(new[] { DateTime.Today.ToString("yyyy-MM") }).Distinct().OrderByDescending(x => x);
  // The team view opens on the current month, a member's view on all periods.
  var month = Select(Field(filter), NativeLanguage.Text("Période"), new[] { Pair("", NativeLanguage.Text("Toutes les périodes")) }.Concat(months.Select(x => Pair(x, x))), member == null ? DateTime.Today.ToString("yyyy-MM") : "");
  var status = Select(Field(filter), NativeLanguage.Text("Statut"), new[]{Pair("", "Tous les statuts")}.Concat(PayStates), "");
  var search = Input(Field(filter), NativeLanguage.Text("Rechercher"), "", false);
  var holder = new StackPanel();
  list.Children.Add(holder);
  // Each filter change clears the holder and rebuilds it from the slips already loaded, with no
  // new read.
  Action showList = delegate()
  {
   holder.Children.Clear();
   foreach (var item in slips)
   {
    var title = Period(item.Row, "periodStart", "periodEnd");
    var haystack = (item.Staff.Name + " " + item.Row.Status + " " + Lookup(PayStates, item.Row.Status) + " " + title).ToLowerInvariant();
    // The month filter tests only the periodStart prefix, so a slip that starts in an earlier
    // month is hidden even if it ends in the chosen one. Search is a case-insensitive substring
    // test over name, raw status, status label and period.
    if ((month.SelectedValue.ToString() != "" && item.Row.Text("periodStart").IndexOf(month.SelectedValue.ToString()) != 0) || (status.SelectedValue.ToString() != "" && item.Row.Status != status.SelectedValue.ToString()) || (search.Text != "" && haystack.IndexOf(search.Text.Trim().ToLowerInvariant()) < 0)) continue;
    int gross;
    // If parsing fails, gross stays 0, so a non-integer amount shows the same "Montant non défini"
    // as a zero amount.
    int.TryParse(item.Row.Text("grossAmount"), out gross);
    var card = ClickCard(holder, item.Staff.Name, title.Replace("→", "au") + " · " + Lookup(PayStates, item.Row.Status) + " · " + (gross > 0 ? DayLabels.Money(gross, item.Row.Text("currency")) : NativeLanguage.Text("Montant non défini")));
    // The current member is passed as scope so the slip's back action returns to this same view.
    card.MouseLeftButtonUp += delegate { Run(delegate { return PayrollSlip(item.Staff, item.Row, member); }); };
   }
   if (holder.Children.Count == 0) holder.Children.Add(new TextBlock { Text = NativeLanguage.Text("Aucune fiche de paie."), Style = Res("BodyText") as Style });
  };
  month.SelectionChanged += delegate { showList(); };
  status.SelectionChanged += delegate { showList(); };
  search.TextChanged += delegate { showList(); };
  showList();
 }

 /// <summary>
 /// The slip is read again by id for its full detail; scope is only the Payroll member to return
 /// to.
 /// </summary>
 async Task PayrollSlip(DayRow staff, DayRow item, DayRow scope)
 {
  var slip = new DayRow(await Read(SlipsPath(staff) + "/" + item.Id));
  Screen(NativeLanguage.Text("Fiche de paie"), delegate { Run(delegate { return Payroll(scope); }); }, NativeLanguage.Text("Paie"), null);
  var view = Card(Body, staff.Name);
  var facts = new List<KeyValuePair<string, string>>();
  facts.Add(Pair("Période", Period(slip, "periodStart", "periodEnd")));
  facts.Add(Pair("Statut", Lookup(PayStates, slip.Status)));
  // Only amounts present on the slip are listed, always in this fixed order.
  foreach (var amount in new[]{Pair("grossAmount", "Salaire brut"), Pair("bonusAmount", "Primes"), Pair("deductionAmount", "Retenues"), Pair("netAmount", "Net à payer")})
   if (slip.Get(amount.Key) != null) facts.Add(Pair(amount.Value, DayLabels.Money(slip.Number(amount.Key), slip.Text("currency"))));
  foreach (var fact in facts) Fact(view, fact.Key, fact.Value);
  // The printout is built from the same facts list, so it has the same labels and values as the
  // screen.
  Button(Actions, NativeLanguage.Text("Imprimer / PDF"), delegate { Run(async delegate
  {
   // The PDF mirrors this display exactly.
   Task<Dictionary<string, object>> styleRead = DocumentStudio.PracticeStyle(Api, Access, Token);
   await styleRead;
   var style = styleRead.Result;
   PrintDialog printDialog = new PrintDialog();
   bool? answer = printDialog.ShowDialog();
   // ShowDialog returns a nullable bool; printing runs only when it is true.
   if (answer.GetValueOrDefault() && answer.HasValue)
   {
    FlowDocument printDocument = StudioPaper.PracticeDocument(style, "Fiche de paie", staff.Name, string.Join("\n", facts.Select(delegate(KeyValuePair<string, string> f) { return f.Key + "    " + f.Value; })));
    printDialog.PrintDocument(((IDocumentPaginatorSource)printDocument).DocumentPaginator, "Fiche de paie · " + staff.Name);
   }
  }); });
  // Paid slips and inactive staff get no edit or status actions.
  if (Can("STAFF_PAYROLL_MANAGE") && staff.Status != "inactive" && slip.Status != "paid")
  {
   // Editing is offered only when the slip's currency equals the page's current Currency.
   if (slip.Text("currency") == Currency) Button(Actions, NativeLanguage.Text("Modifier"), delegate{SlipForm(new[] {staff}, slip, scope);});
   // Only validated slips can be marked paid; after confirmation the POST is sent and the list for
   // the same scope reloads.
   if (slip.Status == "validated") Button(Actions, NativeLanguage.Text("Marquer comme payée"), delegate { Run(async delegate
   {
    if (!Confirm(NativeLanguage.Text("Marquer comme payée la fiche de ") + staff.Name + " du " + Period(slip, "periodStart", "periodEnd") + " ?")) return;
    await Write(HttpMethod.Post, SlipsPath(staff) + "/" + slip.Id + "/paid", new { });
    await Payroll(scope);
   }); }, true, false);
  }
 }

 /// <summary>
 /// A card opened by a click: the title, then the detail line in muted text.
 /// </summary>
 Border ClickCard(Panel parent, string title, string detail)
 {
  var panel = Card(parent, title);
  panel.Children.Add(Label(detail, 14, false, true));
  // Card returns the inner panel, and this cast relies on its parent being the Border that forms
  // the visible card.
  var card = (Border)panel.Parent;
  card.Cursor = System.Windows.Input.Cursors.Hand;
  return card;
 }

 object Res(string key) { return TryFindResource(key); }

 async Task PreparePay(string month)
 {
  // The month is escaped before going into the query string.
  DayRow preview = new DayRow(await Read("payroll/preparation?month=" + Uri.EscapeDataString(month)));
  Screen(NativeLanguage.Text("Préparer la paie"), delegate { Run(delegate { return Payroll(null); }); }, NativeLanguage.Text("Paie"), null);
  var form = Card(Body, null);
  var period = Input(form, NativeLanguage.Text("Mois (AAAA-MM)"), month, false);
  // Afficher reloads this screen for the typed month as entered, trimmed but not otherwise
  // checked.
  Button(form, NativeLanguage.Text("Afficher"), delegate { Run(delegate { return PreparePay(period.Text.Trim()); }); });
  Fact(form, NativeLanguage.Text("Total net à préparer"), DayLabels.Money(preview.Number("totalNet"), preview.Text("currency")));
  List<DayRow> items = Rows(preview, "items");
  int ready = 0;
  foreach (var item in items)
  {
   if (item.Status == "ready") ready++;
   // ready shows the net salary and missing_salary asks for one. Any other status is shown as a
   // slip that already exists.
   Fact(form, item.Text("name"), item.Status == "ready" ? DayLabels.Money(item.Number("netSalary"), preview.Text("currency")) : item.Status == "missing_salary" ? NativeLanguage.Text("Salaire à renseigner") : NativeLanguage.Text("Fiche déjà présente"));
  }
  if (ready > 0) Button(Actions, NativeLanguage.Text("Créer les brouillons"), delegate { Run(async delegate
  {
   if (!Confirm("Créer " + ready + NativeLanguage.Text(" brouillon(s) de paie pour ") + month + " ?")) return;
   // Sends the month that was previewed, not any unsubmitted text in the field, with the preview's
   // version value.
   DayRow result = new DayRow(await Write(HttpMethod.Post, "payroll/preparation", new {month = month, previewVersion = preview.Text("version")}));
   await Payroll(null);
   // The notice is set after Payroll has rebuilt the screen.
   SetNotice(result.Number("createdCount") + NativeLanguage.Text(" brouillon(s) créé(s)."));
  }); }, true, false);
 }
}
}
