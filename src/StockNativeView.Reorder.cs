/*
 * Builds the stock screens for the consumption report, reorder suggestions, a product's
 * replenishment plan and its daily stock evolution. Each screen first registers its title and a
 * callback through Home or Screen, then awaits ReadRow on a relative stock endpoint and lays out
 * cards, facts and tables in Body. Row clicks, buttons, pagers and period selectors lead back into
 * these screens or into product and order screens, mostly wrapped in Run. Buttons that create or
 * edit purchase orders appear only when a permission check (Can or CanOrder) allows them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
namespace CyteRel.Native { public sealed partial class StockNativeView : CabinetPage { async Task Consumption(int days){ Home(NativeLanguage.Text("Rapport de consommation"),()=>Consumption(days)); var row=await ReadRow("stock/reports/consumption?days="+days); SetNotice("");var card=Card(Body);var range=Select(card,NativeLanguage.Text("Période"),new[]{Pair("7",NativeLanguage.Text("7 jours")),Pair("30",NativeLanguage.Text("30 jours")),Pair("90",NativeLanguage.Text("90 jours")),Pair("365",NativeLanguage.Text("365 jours"))},days.ToString());range.SelectionChanged+=(_,__)=>Run(()=>Consumption(int.Parse(Choice(range))));Fact(card,NativeLanguage.Text("Dates"),LocalDate(row.Text("from"))+" – "+LocalDate(row.Text("to")));Table(card,Items(row,"items"),new[]{"Produit","Quantité utilisée","Unité","Mouvements"},r=>new object[]{r.Text("productName"),r.Number("quantity"),r.Text("unit"),r.Number("movementCount")},OpenConsumptionItem,NativeLanguage.Text("Aucune consommation sur cette période."),true);}
/// <summary>
/// Fetches one page of 25 suggestions; the callback given to Home reloads that same page, and Pager
/// calls Reorder again with the chosen page number. Clicking a row opens Suggestion for that
/// product.
/// </summary>
async Task Reorder(int page){Home(NativeLanguage.Text("Suggestions de réapprovisionnement"),()=>Reorder(page));var r=await ReadRow("stock/suggestions/reorder?page="+page+"&limit=25");SetNotice("");var card=Card(Body);Table(card,Items(r,"items"),new[]{"Produit","Disponible","Minimum","Déjà commandé","Quantité suggérée"},s=>new object[]{s.Text("name"),s.Number("available"),s.Number("minQuantity"),s.Number("pendingQuantity"),s.Number("suggestedQuantity")},Suggestion,NativeLanguage.Text("Aucun produit à réapprovisionner."),false);Pager(card,r,page,x=>Run(()=>Reorder(x)));}
/// <summary>
/// A single StockOperation is created each time this screen opens and is passed to WriteStockOperation, so
/// repeated clicks on "Préparer une commande" share one operation. The request is only sent after
/// the user confirms.
/// </summary>
void Suggestion(DayRow row){ var operation=new StockOperation(); Screen(NativeLanguage.Text("Suggestion de commande"),null);var card=Card(Body);Fact(card,NativeLanguage.Text("Produit"),row.Text("name"));Fact(card,NativeLanguage.Text("Disponible"),row.Text("available"));Fact(card,NativeLanguage.Text("Déjà commandé"),row.Text("pendingQuantity"));var actions=new WrapPanel{Margin=new Thickness(0,10,0,0)};Button(actions,NativeLanguage.Text("Ouvrir le produit"),()=>Product(row.Text("productId")));Button(actions,NativeLanguage.Text("Ajouter au brouillon"),()=>Run(()=>OrderEditor(null,row.Text("productId"),"",row.Number("suggestedQuantity"),false)));if(Can("PURCHASE_ORDER_MANAGE"))Button(actions,NativeLanguage.Text("Préparer une commande"),()=>Run(async()=>{if(!Confirm(NativeLanguage.Text("Préparer une commande"),NativeLanguage.Text("Créer un brouillon pour « ")+row.Text("name")+" » ?"))return;var created=await WriteStockOperation("stock/purchase-orders/replenish",new{productId=row.Text("productId")},operation);Screen(NativeLanguage.Text("Brouillon préparé"),()=>Run(Orders),NativeLanguage.Text("Commandes"),null);await OrderDetails(created.Id);}));card.Children.Add(actions);}
/// <summary>
/// The Require check rejects a plan whose product is missing or has a different id from the one
/// asked for. Pending orders are listed only with PURCHASE_ORDER_VIEW and at least one order. With
/// CanOrder, the plan's action picks the button: "resume" offers the first order whose status is
/// draft, "order" or "complete" opens a new draft prefilled with missingQuantity, and any other
/// action adds no button.
/// </summary>
async Task Replenishment(string id){ Screen(NativeLanguage.Text("Réapprovisionnement"),()=>Product(id),NativeLanguage.Text("Fiche produit"),null);var plan=await ReadRow("stock/catalogue/"+Segment(id)+"/replenishment");var product=plan.Child("product");Require(product!=null&&product.Id==id,NativeLanguage.Text("Réapprovisionnement indisponible."));var card=Card(Body,product.Text("name"));Fact(card,NativeLanguage.Text("Disponible"),product.Text("availableQuantity"));Fact(card,NativeLanguage.Text("Seuil minimal"),product.Text("minQuantity"));Fact(card,NativeLanguage.Text("Déjà commandé"),plan.Text("pendingQuantity"));Fact(card,NativeLanguage.Text("Quantité manquante"),plan.Text("missingQuantity"));var orders=Items(plan,"orders");if(Can("PURCHASE_ORDER_VIEW")&&orders.Count>0)Table(Card(Body,NativeLanguage.Text("Commandes en cours")),orders,new[]{"Référence","État","Reste à recevoir"},r=>new object[]{r.Text("reference"),r.Text("statusLabel"),r.Number("remainingQuantity")},OpenPendingOrder,"Aucun résultat.",false);var action=plan.Text("action");if(CanOrder){ if(action=="resume"){var draft=orders.FirstOrDefault(r=>r.Text("status")=="draft");if(draft!=null)Button(Actions,NativeLanguage.Text("Reprendre le brouillon"),()=>Run(async()=>{var latest=await ReadRow("stock/purchase-orders/"+Segment(draft.Id));Require(latest.Text("status")=="draft",NativeLanguage.Text("La commande a été modifiée. Actualisez son état."));await OrderEditor(latest,"","",1m,false);}));} else if(action=="order"||action=="complete")Button(Actions,NativeLanguage.Text("Préparer un brouillon"),()=>Run(()=>OrderEditor(null,id,"",plan.Number("missingQuantity"),true)));}}
/// <summary>
/// Shows the net stock change per UTC day over the last 7 or 30 days, reloading when the period
/// changes.
/// </summary>
async Task StockEvolution(string id){
// The window ends today and starts days-1 days earlier, so 7 gives seven dates, from six days ago
// through today. Only the first page of at most 500 movements is read for the window.
Screen(NativeLanguage.Text("Évolution du stock"),()=>Product(id));var card=Card(Body,NativeLanguage.Text("Évolution du stock"));var period=Select(card,NativeLanguage.Text("Période"),new[]{Pair("7",NativeLanguage.Text("7 jours")),Pair("30",NativeLanguage.Text("30 jours"))});var details=new StackPanel{Margin=new Thickness(0,10,0,0)};Body.Children.Add(details);Func<Task>load=async()=>{var days=int.Parse(Choice(period));var movements=Items(await ReadRow("stock/catalogue/"+Segment(id)+"/movements?dateFrom="+Uri.EscapeDataString(DateTimeOffset.UtcNow.AddDays(-(days-1)).Date.ToString("yyyy-MM-dd"))+"&dateTo="+Uri.EscapeDataString(DateTimeOffset.UtcNow.Date.ToString("yyyy-MM-dd"))+"&page=1&limit=500"),"items");
// A movement of type "sortie" or "consumption" lowers its day's total and "correction" raises it;
// any other type adds 0. For example, on one day a consumption of 3 and a correction of 1 give -2.
// lower and upper keep the smallest and largest daily totals seen.
var points=new List<Point>();var first=DateTimeOffset.UtcNow.AddDays(-(days-1)).Date;var last=DateTimeOffset.UtcNow.Date;var lower=double.MaxValue;var upper=double.MinValue;for(int i=0;i<days;i++){var date=first.AddDays(i);var delta=(double)movements.Where(m=>DateTimeOffset.Parse(m.Text("createdAt"),CultureInfo.InvariantCulture).UtcDateTime.Date==date).Sum(m=>{var kind=m.Text("type");var quantity=m.Number("quantity");return kind=="sortie"||kind=="consumption"?-quantity:kind=="correction"?quantity:0;});lower=Math.Min(lower,delta);upper=Math.Max(upper,delta);points.Add(new Point(i,delta));}
// The label is the same on every row and describes the whole window: any negative day makes it
// declining, otherwise any positive day makes it increasing, otherwise stable. Daily totals [0,
// -2, 5] therefore show "En baisse" on all three rows. Clearing details first makes each reload
// replace the table. The handler is attached only after the first load has finished.
var trend=lower<0?StockTrend.Declining:upper>0?StockTrend.Increasing:StockTrend.Stable;details.Children.Clear();Table(details,points.Select(p=>{var date=first.AddDays((int)p.X);return new DayRow(new Dictionary<string,object>{["date"]=date,["quantity"]=decimal.Round((decimal)p.Y,3),["trend"]=StockTrendLabel(lower<0?StockTrend.Declining:upper>0?StockTrend.Increasing:StockTrend.Stable)});}).ToList(),new[]{"Date","Variation de stock","Tendance"},r=>new object[]{LocalDate(r.Text("date")),r.Number("quantity"),r.Text("trend")},null,"Aucun résultat.",false);};await load();period.SelectionChanged+=(_,__)=>Run(load);}
/// <summary>Consumption rows and pending orders open their product card and their order.</summary>
void OpenConsumptionItem(DayRow item)=>Product(item.Text("productId"));
/// <summary>
/// Opening the order goes through Run because OrderDetails is asynchronous, while the consumption
/// row opens its product with a direct call.
/// </summary>
void OpenPendingOrder(DayRow order)=>Run(()=>OrderDetails(order.Id));
/// <summary>The trend of a window of daily changes: any fall reads as declining.</summary>
static string StockTrendLabel(int trend)=>trend==StockTrend.Declining?NativeLanguage.Text("En baisse"):trend==StockTrend.Increasing?NativeLanguage.Text("En hausse"):NativeLanguage.Text("Stable");
}}
