/*
 * Builds the stock dashboard: header links, a responsive grid of metric tiles read from the
 * "stock/summary" row, action buttons gated by permissions, and finally the stock history. A
 * helper serializes a payload, sends it as a stock write keyed by the operation, and wraps the
 * answer in a DayRow.
 */
using System;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
namespace CyteRel.Native
{
 public sealed partial class StockNativeView:CabinetPage
 {
  public async Task StockSummary()
  {
   Home(NativeLanguage.Text("Tableau de bord du stock"),StockSummary);
   Link(Actions,NativeLanguage.Text("Produits"),WorkspacePage.Products,true);
   Link(Actions,NativeLanguage.Text("Nouveau produit"),WorkspacePage.NewProduct,false);
   DayRow summary=await ReadRow("stock/summary");
   UniformGrid metrics;
   Body.Children.Add(metrics=new UniformGrid{Columns=4});
   // Narrower than 680 pixels the grid shows two columns, otherwise four.
   metrics.SizeChanged+=(a,b)=>metrics.Columns=metrics.ActualWidth<680?2:4;
   // Each row holds the summary key, the tile label and the catalogue filter handed to
   // OpenCatalogue.
   var values=new[,]{{"productsCount","Produits","all"},{"suppliersCount","Fournisseurs",""},{"outOfStock","En rupture","out"},{"critical","Stock faible","low"},{"expired","Périmés","expired"},{"expiringSoon","Péremption proche","expiring"},{"pendingOrders","Commandes en cours",""}};
   Action<WorkspacePage> open=OpenPage;
   for(int i=0;i<values.GetLength(0);i++)
   {
    string key=values[i,0],filter=values[i,2];
    // Keys absent from the summary produce no tile.
    object v=summary.Get(key); if(v==null)continue;
    // filter is declared inside the loop body, so each tile's delegate captures its own filter.
    Action click=delegate{if(OpenCatalogue!=null)OpenCatalogue(filter);};
    if(key=="suppliersCount")click=()=>open(WorkspacePage.Providers);
    // Without PURCHASE_ORDER_VIEW the tile gets a null click.
    if(key=="pendingOrders")click=Can("PURCHASE_ORDER_VIEW")?()=>open(WorkspacePage.Orders):null;
    Metric(metrics,values[i,1],Convert.ToString(v,DayLabels.French),click);
   }
   // Needs both a value and a non-empty currency, e.g. "1 234,50 EUR".
   if(summary.Get("value")!=null&&summary.Text("currency")!="")Metric(metrics,"Valeur du stock",summary.Number("value").ToString("N2",DayLabels.French)+" "+summary.Text("currency"),null);
   SetNotice("");
   WrapPanel bc=new WrapPanel();Body.Children.Add(bc);
   if(Can("STOCK_USE")) Button(bc,NativeLanguage.Text("Enregistrer une utilisation"),OpenConsume,true);
   Link(bc,NativeLanguage.Text("Inventaire"),WorkspacePage.Inventories,false);
   Link(bc,NativeLanguage.Text("Utilisation"),WorkspacePage.Usage,false);
   Link(bc,NativeLanguage.Text("Commandes"),WorkspacePage.Orders,false);
   Link(bc,NativeLanguage.Text("Réapprovisionnement"),WorkspacePage.Reorder,false);
   Button(bc,NativeLanguage.Text("Évolution des stocks"),()=>Run(()=>StockChart()),false);
   // History is appended after the whole dashboard has been built.
   await StockHistory();
  }
  /// <summary>Tiles open their stock page; the usage button opens the usage form.</summary>
  void OpenPage(WorkspacePage page){Navigate?.Invoke(page);}
  void OpenConsume(){Run(UsageEditor);}
  async Task<DayRow> WriteStockOperation(string path,object payload,StockOperation operation)
  {
   // Token is read once, so the same token is passed to the call and checked afterwards.
   var token=Token;
   // The serialized payload is both the request body and the input to operation.Key.
   string key=new JavaScriptSerializer().Serialize(payload);
   object data=await Api.WriteStockOperation(path,key,operation.Key(key),token);
   token.ThrowIfCancellationRequested();
   return new DayRow(data);
  }
 }
}
