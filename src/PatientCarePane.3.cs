using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Web;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WinForms = System.Windows.Forms;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColors = System.Windows.Media.Colors;

namespace CyteRel.Native
{
sealed partial class PatientCarePane : StackPanel
{
 private Task PlanStepForm(IDictionary<string,object> record,IDictionary<string,object> pending,IDictionary<string,object> step,bool planning)
 {
  var panel=Drawer(planning?NativeLanguage.Text("Prévoir une séance"):step==null?NativeLanguage.Text("Enregistrer une séance"):NativeLanguage.Text("Modifier la séance"));
  // The key covers record, pending item, step and mode, so planned and actual forms for the same
  // step keep separate drafts.
  var key=Str(record,"id")+Str(pending,"id")+Str(step,"id")+(planning?"-planned":"-actual");
  var title=Input(panel,NativeLanguage.Text("Intitulé"),First(Str(step,"title"),Str(pending,"title")),key+"-title",false);
  var note=Input(panel,NativeLanguage.Text("Description"),Str(step,"description"),key+"-note",true);
  var duration=planning?null:Input(panel,NativeLanguage.Text("Durée réalisée (minutes)"),Str(step,"durationMinutes"),key+"-duration",false);
  var linkChart=new CheckBox{Content=NativeLanguage.Text("Associer la version actuelle de l’odontogramme"),IsChecked=false,Margin=new Thickness(0,4,0,8)};
  if(!planning)panel.Children.Add(linkChart);
  var date=new DatePicker();
  if(planning)
  {
   Text(panel,NativeLanguage.Text("Date souhaitée"),false);
   panel.Children.Add(date);
  }
  ActionButton(panel,NativeLanguage.Text("Enregistrer"),async()=>
  {
   var values=new{title=title.Text,note=note.Text,status=planning?"pending":"completed",linkChart=linkChart.IsChecked==true};
   // Steps without a record id are written under "adhoc". When no step exists, this path creates
   // one; otherwise it targets the existing step.
   var path="records/"+(Str(record,"id")==""?"adhoc":Enc(Str(record,"id")))+"/steps"+(step==null?"":"/"+Enc(Str(step,"id")));
   try
   {
    if(planning)
    {
     // An unparseable or empty date is sent as an empty plannedDate rather than rejected.
     var plan=Map(await Read(path+"/plan"));var planned=DateTimeOffset.TryParse(date.Text,NativeLanguage.Culture,DateTimeStyles.AssumeLocal,out var exact)?exact.ToString("O",System.Globalization.CultureInfo.InvariantCulture):"";
     await Write(path+"/plan",new{clientUpdatedAt=plan==null?"":First(Str(plan,"updatedAt")),plannedDate=planned,reminderAt="",title=values.title,note=values.note});
    }
    else
    {
     var current=Map(await Read(patientPath.Replace("/patients/","/treatment-plans/").Replace("/records/","/records/")+"/../records/"+Enc(Str(record,"id"))+"/document"));
     var numbering=First(Str(current,"odontogramNumbering"));var chart=Get(current,"chartSnapshot");var from=Map(Get(current,"odontogramVersion"));
     // Chart identifiers and numbering are sent only when linking is ticked. Otherwise they are
     // blank or null.
     await Write(path,new{clientUpdatedAt=Str(step,"updatedAt"),values.title,values.note,values.status,durationMinutes=duration==null?"":duration.Text,operations=new object[0],linkChart=values.linkChart,odontogramId=values.linkChart?Str(from,"odontogramId"):"",odontogramNumbering=values.linkChart?numbering:"",odontogramVersion=values.linkChart?from:null,changedTeeth=new object[0],changedToothNotes=new System.Dynamic.ExpandoObject(),idempotencyKey=Idempotency(key+"-actual"),createdAt=DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)});
    }
    // If the pane was closed during the write, nothing is redrawn. The catch below also swallows
    // errors in that case. Access errors are always rethrown.
    lifetime.ThrowIfCancellationRequested();await ShowVisit(false);Render();
   }catch(UnauthorizedAccessException){throw;}catch(Exception x){if(lifetime.IsCancellationRequested)return;Warning(x);}
  });
  return Done();
 }
 private void AddChartActions(Panel actions,IDictionary<string,object> record,IDictionary<string,object> step)
 {
 // A step that is no longer in the record's step list gets no chart buttons.
 var steps=Rows(Get(record,"steps"));var index=step==null?-1:steps.FindIndex(item=>Str(item,"id")==Str(step,"id"));if(step!=null&&index<0)return;
 var first=step==null||index==0;var last=step==null||index==steps.Count-1;
 // Before a step, the chart is the record's starting chart for the first step. For later steps, it
 // is the chart linked by the previous step.
 var beforeId=first?Str(record,"odontogramBeforeId"):Str(steps[index-1],"odontogramId");
 var afterId=step==null?First(Str(record,"odontogramAfterId"),Str(record,"odontogramId")):Str(step,"odontogramId");
 var before=first?Get(record,"chartSnapshotBefore"):null;
 object after=step==null?Get(record,"chartSnapshotAfter")??Get(record,"chartSnapshot"):null;
 // The last step of a completed record that has no chart of its own falls back to the record's
 // final chart. This keeps the "after" button available.
 if(last&&step!=null&&Str(record,"statut")=="réalisée"&&afterId==""){afterId=First(Str(record,"odontogramAfterId"),Str(record,"odontogramId"));after=Get(record,"chartSnapshotAfter")??Get(record,"chartSnapshot");}
 if(beforeId!=""||before!=null)AddChartVersion(actions,NativeLanguage.Text("Odontogramme avant"),beforeId,before,record,"Before");
 if(afterId!=""||after!=null)AddChartVersion(actions,NativeLanguage.Text("Odontogramme après"),afterId,after,record,"After");
 }
 private void AddChartVersion(Panel actions,string label,string versionId,object snapshot,IDictionary<string,object> record,string phase)
 {
  // Numbering and version use the phase-specific field ("Before"/"After") first, then the
  // record-wide one.
  ActionButton(actions,label,()=>{var owner=PatientWorkspace.Owner(this)??PatientWorkspace.Owner(actions);owner?.ShowOdontogramVersion(label,versionId,snapshot,First(Str(record,"odontogram"+phase+"Numbering"),Str(record,"odontogramNumbering")),Str(record,"odontogramDentition"),Get(record,"odontogram"+phase+"Version")??Get(record,"odontogramVersion"));return Done();});
 }
 /// <summary>
 /// Builds a tab whose content is filled on first selection only. Tabs without a loader return
 /// their panel so the caller can fill it now.
 /// </summary>
 private StackPanel AddSessionTab(TabControl tabs,string title,Func<StackPanel,Task> load=null)
 {
  // The started flag is set before the await, so a reselect during a slow load cannot start a
  // second load. A failed load is not retried, because started stays true.
  var content=new StackPanel();var item=new TabItem{Header=title,Content=content};if(load!=null){bool started=false;tabs.SelectionChanged+=async(s,e)=>{if(!started&&ReferenceEquals(tabs.SelectedItem,item)){started=true;await LoadSessionTab(content,load);}};}
  tabs.Items.Add(item);return content;
 }
 private async Task LoadSessionTab(StackPanel content,Func<StackPanel,Task> load)
 {
  content.Children.Clear();
  try{await load(content);Flush();}
  catch(Exception x){NativePortable.FailMicrosoftSignIn(x);Text(content,First(Str(Map(x.Data["error"]),"message"),NativeLanguage.Text("Impossible de charger cette rubrique.")),false);}
 }
 private Task OpenSession(IDictionary<string,object> ctx,IDictionary<string,object> source,IDictionary<string,object> record,bool closed)
 {
  var panel=Drawer(First(Str(ctx,"title"),"Séance"));
  var state=closed?NativeLanguage.Text("Finalisée · Consultation seule"):NativeLanguage.Text("Séance en cours");
  var workspace=PatientWorkspace.Owner(this);
  var header=new DockPanel();
  panel.Children.Add(header);
  if(!closed&&Flag(progress,"canFinalize"))
  {
   var finalize=ActionButton(header,NativeLanguage.Text("Terminer la séance"),async()=>
   {
    // The finalize target falls back from appointmentId to activeVisit. Without either one,
    // nothing is written.
    var appointmentId=Str(progress,"appointmentId");
    if(appointmentId=="")appointmentId=Str(progress,"activeVisit");
    if(appointmentId=="")throw new InvalidOperationException(NativeLanguage.Text("Aucune séance en cours."));
    // An empty active value tells the workspace that the finalized appointment is not the
    // currently running one.
    var active=Flag(progress,"currentAppointmentActive")?appointmentId:"";
    var personalPath="patients/"+Enc(patientId)+"/appointments/"+Enc(appointmentId)+"/visit/finalize";
    if(workspace==null)
    {
     await Write(personalPath,new{confirmation="FINALIZE",idempotencyKey=Idempotency(Guid.NewGuid().ToString("D")),createdAt=DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)});
    }
    else
    {
     await workspace.FinalizeVisitWithFollowUp(personalPath,appointmentId,active,appointmentId==active);
    }
    await LoadVisitProgress(lifetime.Token);
    await ShowVisit(false);
    Render();
   });
   finalize.SetResourceReference(FrameworkElement.StyleProperty,"DashButton");
   finalize.SetResourceReference(Control.BackgroundProperty,"PatientAccentSurface");
   finalize.SetResourceReference(Control.BorderBrushProperty,"PatientAccent");
   finalize.FontWeight=FontWeights.SemiBold;
   DockPanel.SetDock(finalize,Dock.Right);
  }
  var titleText=Text(header,String.Join("   ·   ",new[]{state,LocalDate(Str(ctx,"date"))}.Where(s=>s.Length>0)),false);titleText.VerticalAlignment=VerticalAlignment.Center;
  AddSessionAppointment(panel,Str(ctx,"appointmentId"));
  var tabs=new TabControl{Margin=new Thickness(0,6,0,4)};
  tabs.SetResourceReference(FrameworkElement.StyleProperty,"SessionTabs");
  AutomationProperties.SetName(tabs,NativeLanguage.Text("Détails de la séance"));
  panel.Children.Add(tabs);
  if(source!=null&&access.Can("CLINICAL_MANAGE"))
  {
   var care=AddSessionTab(tabs,NativeLanguage.Text("Soins"));
   // With no record, the clinical details sit under the source's payload. Otherwise the source
   // itself holds them.
   var details=record==null?Map(Get(source,"payload")):source;
   var note=First(Str(details,"clinicalNote"),Str(details,"description"));
   if(note!=""){Text(care,NativeLanguage.Text("Note clinique"),true);Text(care,note,false);}
   if(Str(details,"durationMinutes")!="")Text(care,NativeLanguage.Text("Durée réalisée · ")+Str(details,"durationMinutes")+NativeLanguage.Text(" min"),false);
   foreach(var operation in Rows(Get(details,"operations")))
   {
    var duration=Str(operation,"durationMinutes");
    Text(care,String.Join(" · ",new[]{Str(operation,"title"),Str(operation,"description"),duration==""?"":duration+NativeLanguage.Text(" min")}.Where(v=>v.Length>0)),false);
   }
   var practitioner=First(Str(source,"practitioner"),Str(source,"author"),Str(source,"changedBy"));
   if(practitioner!="")Text(care,NativeLanguage.Text("Praticien · ")+practitioner,false);
   var teethNotes=Map(Get(source,"changedToothNotes"));
   // Only a plain object array is listed. Any other shape shows no teeth.
   foreach(var item in Get(source,"changedTeeth") as object[] ?? new object[0])
   {
    var tooth=Convert.ToString(item,System.Globalization.CultureInfo.InvariantCulture);
    Text(care,NativeLanguage.Text("Dent ")+tooth+(Str(teethNotes,tooth)==""?"":" · "+Str(teethNotes,tooth)),false);
   }
   if(care.Children.Count==0)Text(care,NativeLanguage.Text("Aucun soin renseigné pour cette séance."),false);
   if(!closed)ActionButton(care,NativeLanguage.Text("Modifier la note de séance"),async()=>await EditEncounter(details));
  }
  if(access.Can("PATIENT_VIEW"))
   AddSessionTab(tabs,NativeLanguage.Text("Documents"),async p=>
   {
    var documents=Rows(Get(Map(await Read(patientPath+"/visits/"+Enc(Str(ctx,"encounterId"))+"/documents")),"documents"));
    if(documents.Count==0)Text(p,NativeLanguage.Text("Aucun document joint à cette séance."),false);
    else foreach(var document in documents)ActionButton(p,First(Str(document,"kind"),Str(document,"adId")),async()=>
    {
     // Entries carrying a radiograph payload open in the viewer. Other entries open as PDF only
     // when a workspace is present.
     if(document.TryGetValue("rmPayload",out var payload)&&payload is IDictionary<string,object> rm)await ShowRadiograph(rm,Str(document,"adId"));
     else if(workspace!=null)
      await workspace.OpenAdPdf(Str(document,"adId"));
    });
   });
  if(record!=null&&access.Can("CLINICAL_MANAGE"))
  {
   var chartActions=new WrapPanel();
   AddChartActions(chartActions,record,source);
   if(chartActions.Children.Count>0)AddSessionTab(tabs,NativeLanguage.Text("Odontogramme"),null).Children.Add(chartActions);
  }
  if(access.Can("STOCK_USE")&&access.Can("CLINICAL_MANAGE"))AddSessionTab(tabs,NativeLanguage.Text("Produits"),p=>Stock(p,ctx,closed));
  var follow=AddSessionTab(tabs,NativeLanguage.Text("Suivi"),null);ShowFollowUps(follow,ctx,closed);if(follow.Children.Count==0)Text(follow,NativeLanguage.Text("Aucun suivi ni rendez-vous renseigné."),false);
  if(access.Can("BILLING_MANAGE"))
   AddSessionTab(tabs,NativeLanguage.Text("Facturation"),async p=>
   {
    // A nested treatmentPayload, when present, replaces the outer payload for title and amounts.
    var payload=Map(source);if(payload.TryGetValue("treatmentPayload",out var nested))payload=Map(nested);
    var results=Rows(Get(progress,"results"));
    IDictionary<string,object> billing=null;
    foreach(var item in results)if(Str(Map(Get(item,"document")),"id")==Str(source,"id")){billing=Map(Get(item,"billing"));break;}
    var texts=Rows(Get(billing,"text"));
    var statement=First(Str(payload,"billingStatement"),texts.Count==0?"":Str(Map(texts[0]),"value")).Replace('\n',' ').Trim();
    // The larger of the billing and fee amounts is taken as the default. A zero result leaves the
    // amount field empty.
    var amount=Math.Max(Decimal(Get(payload,"billingAmount")),Decimal(Get(payload,"feeAmount")));
    string numeric="0.00";if(amount>0)numeric=amount.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture);
    var frame=Group(Str(payload,"title").Length==0?NativeLanguage.Text("Poste de facturation"):Str(payload,"title")+" · "+(numeric=="0.00"?NativeLanguage.Text("montant à définir"):numeric+" €"));
    if(!String.IsNullOrWhiteSpace(statement))Text(frame,statement,false);
    // The actor label defaults to the holder. A CO_USER gets the secretariat label. A practitioner
    // gets their own name when one is known.
    var actor=NativeLanguage.Text("Acte ou convention du titulaire");if(access.Role=="CO_USER")actor=NativeLanguage.Text("Acte ou convention du secrétariat");else if(auth.AdMetadata?.ActorRole=="PRATICIEN"){var who=First(auth.FirstName,auth.UserName);actor=who.Length==0?actor:For(who,"Acte ou convention de {0}");}
    var reasonText=TextInput(frame,NativeLanguage.Text("Cause précise"),"",null);
    var amountText=TextInput(frame,NativeLanguage.Text("Montant TTC en euros"),numeric=="0.00"?"":numeric,null);
    Func<Task> send=async()=>
    {
     if(!decimal.TryParse(amountText.Text.Trim().Replace(" ",""),NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var ttc)||ttc<0||ttc>=1000000)throw new InvalidOperationException(NativeLanguage.Text("Saisissez un montant TTC valide."));
     // Rounds half away from zero to whole cents. For example, 12.345 becomes 1234.5 + 0.5 = 1235
     // cents, shown as "12.35". The 1,000,000 cap in the check above keeps cents inside int range.
     var cents=(int)Math.Floor(ttc*100m+.5m);var normalized=(cents/100m).ToString("0.00",System.Globalization.CultureInfo.InvariantCulture);
     var visible=Str(ctx,"securityVisitId");if(visible=="")throw new InvalidOperationException(NativeLanguage.Text("Cette séance n’a pas de rendez-vous sécurisé pour le paiement."));
     // The idempotency key combines only the secured visit id and the amount. Two items on the
     // same visit with the same amount produce the same key.
     var body=new{itemId=Str(source,"id"),itemType=Str(progress,"inStayActions")=="true"?"INTERVENTION":"ACT",label=First(Str(payload,"title"),Str(source,"title")),actualActor=actor,feeCents=cents,reason=reasonText.Text,idempotencyKey=Idempotency($"{visible}|{cents}")};
     // An InvalidOperationException from the appointment-level billing route makes this retry once
     // on the encounter-level route with the same body and key. Other exceptions propagate.
     try{await Write("patients/"+Enc(patientId)+"/appointments/"+Enc(visible)+"/billing/items",body);}
     catch(InvalidOperationException){await Write("patients/"+Enc(patientId)+"/appointments/"+Enc(visible)+"/encounter/main/billing/items",body);}
     await LoadVisitProgress(lifetime.Token);frame.Header=Group(Str(payload,"title")+" · "+normalized+" €");NativeAudit.Business("encounter.payment_declared",("appointmentId",visible),("encounterId","encounter-main"),("treatmentId",Str(source,"id")),("actualActor",actor),("ttcCents",cents.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    };
    ActionButton(frame,NativeLanguage.Text("Facturer à la séance"),send);
   });
  tabs.SelectedIndex=0;
  if(closed&&workspace!=null&&access.Can("CLINICAL_MANAGE"))
  {
   ActionButton(panel,NativeLanguage.Text("Envoyer le rapport de soins"),async()=>{await workspace.SendTreatmentSummaryForClose(Str(ctx,"encounterId"));NativeAudit.Business("encounter.report_sent_after_close",("encounterId",Str(ctx,"encounterId")));});
   ActionButton(panel,NativeLanguage.Text("Envoyer les documents"),async()=>{await workspace.SendAdsForClose();NativeAudit.Business("encounter.documents_sent_after_close",("encounterId",Str(ctx,"encounterId")));});
  }
  return Done();}
 private Task EditEncounter(IDictionary<string,object> entry)
 {
  var panel=Drawer(NativeLanguage.Text("Modifier la séance"));var current=Map(Get(entry,"payload"));
  var title=Input(panel,NativeLanguage.Text("Motif"),Str(current,"diagnosis"),Str(entry,"id")+"-title",false);
  var note=Input(panel,NativeLanguage.Text("Note clinique"),Str(current,"clinicalNote"),Str(entry,"id")+"-note",true);
  ActionButton(panel,NativeLanguage.Text("Enregistrer"),async()=>
  {
   current["diagnosis"]=title.Text;current["clinicalNote"]=note.Text;current["idempotencyKey"]=Idempotency(Str(entry,"id")+"|"+title.Text+"|"+note.Text);try{await Write("encounters/"+Enc(Str(entry,"id")),current);await LoadTimeline(lifetime.Token);await ShowVisit(false);Render();}
   catch(UnauthorizedAccessException){throw;}catch(Exception x){if(lifetime.IsCancellationRequested)return;Warning(x);}
  });
  return Done();
 }
 private async Task Stock(StackPanel p,IDictionary<string,object> ctx,bool closed)
 {
  var list=new ListBox{Height=150};list.SetResourceReference(Control.ForegroundProperty,"PatientText");list.SetResourceReference(Control.BackgroundProperty,"PatientSurface");ListingEvidence.Mark(list);p.Children.Add(list);var status=Text(p,NativeLanguage.Text("Catalogue local à jour."),false);status.SetResourceReference(TextBlock.ForegroundProperty,"PatientSuccess");
  IDictionary<string,object> latest=new Dictionary<string,object>();
  void Show(IDictionary<string,object> result)
  {
   // Keeps the last result so the declare buttons below can map the selected list row back to its
   // source object by index.
   latest=result;list.Items.Clear();var i=result["content"] as System.Collections.IEnumerable;
   if(i!=null&&!(i is string))foreach(var v in i)
   {
    // The remaining stock is taken from the first non-empty field. Failing that, it comes from the
    // balance remembered for the item.
    var o=Map(v);var remaining=First(Str(o,"stockAfter"),Str(o,"newStock"),Str(o,"remainingStock"),Str(o,"availableStock"),Str(o,"remaining"),Str(o,"stock"),Str(o,"quantityRemaining"),Str(o,"quantity"));if(remaining==""&&access.LastStockBalances.TryGetValue(Str(o,"inventoryItemId"),out var known))remaining=known;
    var name="";
    foreach(var g in Rows(o["items"]))
    {
     // Only the last entry in items supplies the name, because each pass overwrites it.
     var product=Str(g,"productName");name=product==""?First(Str(g,"inventoryItemTrackingMode"),Str(g,"batch")):product;var date=First(Str(g,"receiptDate2"),Str(g,"receiptDate"),Str(g,"expirationDate"));if(date!="")name+=" · "+date;var quantity=First(Str(g,"stock"),Str(g,"quantity"),Str(g,"quantityRemaining"),Str(g,"availableStock"));if(quantity!="")name+=" · "+quantity+NativeLanguage.Text(" unités");
    }
    if(name=="")name=First(Str(o,"articleName"),Str(o,"itemName"),Str(o,"inventoryItemId"),Str(o,"itemId"),Str(o,"name"),Str(o,"hrRef"));
    if(remaining!="")name=name==""?NativeLanguage.Text("Stock · ")+remaining+NativeLanguage.Text(" unités"):name+" · "+remaining+NativeLanguage.Text(" unités");
    list.Items.Add(name==""?v:name);
   }
  }
  async Task Load()
  {
   // Cancellation is checked both before and after the read, so a closed pane is never refilled.
   lifetime.ThrowIfCancellationRequested();var visitPath=Encounter(ctx);var result=Map(await Read(visitPath+"/stock/context"));lifetime.ThrowIfCancellationRequested();Show(result);access.RememberStockRows(Rows(result.ContainsKey("content")?Get(result,"content"):result));
  }
  await Load();
  if(closed)return;
  var names=NativeLanguage.Text("Rechercher un produit");TextBox any=Input(p,names,"","session-product-search",false);
  ActionButton(p,NativeLanguage.Text("Afficher le stock"),async()=>
  {
   try{var body=new{query=any.Text,fetchAll=false};await Write("patients/"+Enc(patientId)+"/stock/find",body);await Load();NativeAudit.Business("stock.find",("patientId",patientId),("query_"+body.query,""));}
   catch(UnauthorizedAccessException){throw;}catch(InvalidOperationException x){Warning(x);}
  });
  ActionButton(p,NativeLanguage.Text("Catalogue ou recherche élargie"),async()=>
  {
   status.Text=NativeLanguage.Text("Recherche en cours…");IDictionary<string,object> local;
   try{var body=new{query=any.Text,fetchAll=false};local=Map(await Write("patients/"+Enc(patientId)+"/stock/find",body));NativeAudit.Business("stock.find",("patientId",patientId),("query_"+body.query,""));}
   catch(UnauthorizedAccessException){throw;}catch(InvalidOperationException){await Load();status.Text=NativeLanguage.Text("Catalogue local consulté.");return;}
   lifetime.ThrowIfCancellationRequested();Show(local);await Load();
   // Zero matches in the local catalogue add a confirm button for the wider search. Each click
   // with no results adds another one.
   if(First(Str(local,"totalCount"),"0")is var count&&count!="0")status.Text=NativeLanguage.Text("Catalogue local consulté.");
   else{status.Text=NativeLanguage.Text("Recherche élargie en cours…");ActionButton(p,NativeLanguage.Text("Confirmer la recherche élargie"),async()=>
    {
     // Declining the confirmation raises an access exception, and the handlers here rethrow those
     // instead of warning.
     if(!access.Confirmed("STOCK_MASTER_SEARCH",NativeLanguage.Text("Recherche élargie hors périmètre"),NativeLanguage.Text("Une recherche élargie peut afficher des produits hors des stocks autorisés.")))throw new UnauthorizedAccessException(NativeLanguage.Text("Recherche élargie annulée."));
     try{await Write("patients/"+Enc(patientId)+"/stock/find",new{query=any.Text,fetchAll=true});await Load();status.Text=NativeLanguage.Text("Recherche élargie consultée.");NativeAudit.Business("stock.fetchAll",("patientId",patientId),("query_"+any.Text,""));}
     catch(UnauthorizedAccessException){throw;}catch(InvalidOperationException x){Warning(x);}
    });}
  });
  // The selected row index is mapped to the same position in the latest content. Without a
  // selection, null is passed.
  var inventory=new WrapPanel();ActionButton(inventory,NativeLanguage.Text("Déclarer un emploi"),async()=>{await StockGesture(ctx,false,list.SelectedIndex>=0?Map(latest["content"] is System.Collections.IEnumerable e&&!(e is string)?e.Cast<object>().ElementAtOrDefault(list.SelectedIndex):null):null);await Load();});ActionButton(inventory,NativeLanguage.Text("Déclarer une perte de produit"),async()=>{await StockGesture(ctx,true,list.SelectedIndex>=0?Map(latest["content"] is System.Collections.IEnumerable f&&!(f is string)?f.Cast<object>().ElementAtOrDefault(list.SelectedIndex):null):null);await Load();});
  p.Children.Add(inventory);
 }
 private void ShowFollowUps(StackPanel p,IDictionary<string,object> ctx,bool closed)
 {
 var next=Map(Get(progress,"nextAppointment"));
  if(Str(next,"startAt")!="")Text(p,NativeLanguage.Text("Prochain rendez-vous du patient · ")+LocalDate(Str(next,"startAt")),false);
  // Only these statuses are shown. An empty status counts as open.
  foreach(var row in Rows(Get(progress,"followUps")).Where(row=>{var st=Str(row,"status");return st=="due"||st=="overdue"||st=="proposed"||st=="active"||st=="completed"||st=="";}))
  {
   var complete=Str(row,"status")=="completed";var title=First(Str(row,"title"),"Suivi");
   Text(p,title+" · "+LocalDate(Str(row,"dueAt"))+(complete?NativeLanguage.Text(" · Terminé"):""),false);
   var appointment=Map(Get(row,"appointment"));
   if(Str(appointment,"startAt")!="")Text(p,NativeLanguage.Text("Rendez-vous · ")+LocalDate(Str(appointment,"startAt")),false);
   // Completed follow-ups offer reopen, others offer complete. Without a workspace, the call is
   // written directly and progress is reloaded.
   if(!closed&&access.Can("CLINICAL_MANAGE"))ActionButton(p,complete?NativeLanguage.Text("Rouvrir le suivi"):NativeLanguage.Text("Terminer le suivi"),async()=>{var personal="patients/"+Enc(patientId)+"/followups/"+Enc(Str(row,"id"))+"/"+(complete?"reopen":"complete");var workspace=PatientWorkspace.Owner(this);if(workspace==null){await Write(personal,complete?new{title="Réouverture du suivi",reason="Modifié par l’équipe",idempotencyKey=Idempotency(Guid.NewGuid().ToString("D")),createdAt=DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)}:(object)new{completionNote=First(Str(row,"detail"),Str(row,"title")),idempotencyKey=Idempotency(Guid.NewGuid().ToString("D")),createdAt=DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)});await LoadVisitProgress(lifetime.Token);}else await workspace.SetFollowUpStatus(Str(row,"id"),!complete);});
   // Booking is offered only for open, bookable follow-ups that have no appointment yet.
   if(!closed&&!complete&&Flag(row,"bookable")&&access.Can("APPOINTMENT_MANAGE")&&Str(appointment,"id")=="")ActionButton(p,NativeLanguage.Text("Réserver pour ce suivi"),async()=>await ScheduleFollowUp(Str(row,"id"),Str(row,"sourceEncounterId"),Str(row,"title"),"","",Str(next,"startAt")));
  }
  if(closed)return;
  if(access.Can("APPOINTMENT_MANAGE"))
   ActionButton(p,NativeLanguage.Text("Programmer le prochain rendez-vous"),async()=>
   {
    // Booking requires the secured visit id. The clinical encounter id travels separately as
    // careEncounterId.
    var visible=Str(ctx,"securityVisitId");if(visible=="")throw new InvalidOperationException(NativeLanguage.Text("Aucun rendez-vous sécurisé n’est associé à cette séance."));
    await AppointmentForm("",new{patientId=patientId,startAt="",status="scheduled",encounterId=visible,careEncounterId=Str(ctx,"encounterId")});
   });
  if(access.Can("CLINICAL_MANAGE"))
  {
   var objective=Input(p,NativeLanguage.Text("Objectif du suivi"),"",null,false);
   Text(p,NativeLanguage.Text("Échéance"),false);var due=new DatePicker();p.Children.Add(due);
   ActionButton(p,NativeLanguage.Text("Ajouter le suivi"),async()=>
   {
    var workspace=PatientWorkspace.Owner(this);var body=new{title="Suivi",detail=objective.Text,dueAt=due.Text,scheduleLabel="",sourceEncounterId=Str(ctx,"encounterId"),bookable=true,idempotencyKey=Idempotency(Guid.NewGuid().ToString("D")),createdAt=DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)};
    if(workspace==null)await Write("patients/"+Enc(patientId)+"/followups",body);else await workspace.CreateFollowUp(body);await LoadVisitProgress(lifetime.Token);Render();
    Text(p,NativeLanguage.Text("Demande de suivi enregistrée."),false);
   });
  }
 }
 internal Task ScheduleAppointment(){return AppointmentForm("",null);}
 private async Task AppointmentForm(string title,object source)
 {
  var panel=Drawer(title.Length>0?title:NativeLanguage.Text("Modifier le rendez-vous"));var current=Map(source);
  var date=new DatePicker();DateTimeOffset era=default(DateTimeOffset);if(Str(current,"startAt")!="")DateTimeOffset.TryParse(Str(current,"startAt"),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out era);var year=era>DateTimeOffset.MinValue?era.Year:currentDay.Year;date.DisplayDateStart=new DateTime(year,1,1);date.DisplayDateEnd=new DateTime(year+1,1,1).AddDays(-1);
  var hour=new TextBox{Width=48,MaxLength=2};hour.Style=(Style)NativePortable.ControlResource("PatientInput");hour.BorderBrush=(Brush)NativePortable.ControlResource("PatientMuted");var minute=new TextBox{Width=48,MaxLength=2};minute.Style=(Style)NativePortable.ControlResource("PatientInput");minute.BorderBrush=(Brush)NativePortable.ControlResource("PatientMuted");
  DateTimeOffset when=default(DateTimeOffset);if(Str(current,"startAt")!="")DateTimeOffset.TryParse(Str(current,"startAt"),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out when);var timeAlreadySelected=Str(current,"startAt")!=""&&when>DateTimeOffset.MinValue;var fallback=timeAlreadySelected?when.LocalDateTime:DateTime.Now.AddHours(1);
  // For an existing start time, minutes are kept as-is when they round to a quarter hour that
  // lands on :00. Otherwise they snap to the nearest 5. For example, 10:22 rounds to 22/15 → 1 →
  // 15, which is not 0, so it becomes round(22/5)=4 → "20". 10:58 gives round(58/15)=4 → 60%60=0,
  // so "58" is kept.
  if(Str(current,"startAt")!=""){date.Text=fallback.Date.ToString("yyyy-MM-dd",NativeLanguage.Culture);hour.Text=fallback.ToString("HH",System.Globalization.CultureInfo.InvariantCulture);minute.Text=Math.Round((fallback.Minute+fallback.Second/60d)/15d,0,MidpointRounding.AwayFromZero)*15%60==0?fallback.ToString("mm",System.Globalization.CultureInfo.InvariantCulture):((int)Math.Round(fallback.Minute/5d,0,MidpointRounding.AwayFromZero)*5%60).ToString("00",System.Globalization.CultureInfo.InvariantCulture);}
  var time=new WrapPanel{Children={hour,new TextBlock{Text=":",Margin=new Thickness(8,0,8,0)},minute}};
  panel.Children.Add(date);panel.Children.Add(time);
  var durationBox=new TextBox{Width=70};durationBox.Style=(Style)NativePortable.ControlResource("PatientInput");durationBox.BorderBrush=(Brush)NativePortable.ControlResource("PatientMuted");durationBox.Text=First(Str(current,"durationMinutes"),"30");
  panel.Children.Add(durationBox);
  var durationPresets=new WrapPanel();Text(panel,NativeLanguage.Text("Ou choisir une durée habituelle"),false);foreach(var option in new[]{15,30,45,60})ActionButton(durationPresets,For("{0} minutes",option.ToString(System.Globalization.CultureInfo.InvariantCulture)),()=>{durationBox.Text=option.ToString(System.Globalization.CultureInfo.InvariantCulture);return Done();});
  panel.Children.Add(durationPresets);
  // The validation order matters: parse, then two-digit ranges, then current year, then future.
  // The date picker's display range follows the edited appointment's year, but this check rejects
  // any year other than today's.
  Func<string> start=()=>{if(!DateTime.TryParse(date.Text,NativeLanguage.Culture,DateTimeStyles.None,out var day)||!Int32.TryParse(hour.Text,out var h)||!Int32.TryParse(minute.Text,out var m))throw new InvalidOperationException(NativeLanguage.Text("Choisissez une date puis une heure valides."));if(hour.Text.Length!=2||minute.Text.Length!=2||h<0||h>23)throw new InvalidOperationException(NativeLanguage.Text("Saisissez une heure sur deux chiffres, de 00 à 23."));if(m<0||m>59)throw new InvalidOperationException(NativeLanguage.Text("Les minutes doivent être comprises entre 00 et 59."));if(day.Year!=DateTime.Now.Year)throw new InvalidOperationException(NativeLanguage.Text("Choisissez une date de l’année en cours."));var value=new DateTime(day.Year,day.Month,day.Day,h,m,0);if(value<DateTime.Now)throw new InvalidOperationException(NativeLanguage.Text("Le rendez-vous doit être dans le futur."));return value.ToString("O",System.Globalization.CultureInfo.InvariantCulture);};
  // The duration in the data source wins over the text box. The box is used only when the source
  // has none. The value must be 1–1440 minutes.
  Func<IDictionary<string,object>,int> duration=d=>{if(!Int32.TryParse(First(Str(d,"durationMinutes"),durationBox.Text,"30"),out var n)||n<=0||n>1440)throw new InvalidOperationException(NativeLanguage.Text("La durée doit être un nombre positif en minutes."));return n;};
  Func<IDictionary<string,object>,string> statusSource=d=>First(Str(d,"cabinetStatus"),Str(d,"status"));
  string enteredTitle=First(Str(current,"title"),Str(current,"motif"));
  Func<object,Task<IDictionary<string,object>>> saveLocal=async v=>
  {
   var d=Map(v);return Map(await Write("appointments/"+Enc(Str(d,"id")),new{clientUpdatedAt=Str(d,"updatedAt"),patientId=First(Str(d,"patientId"),Str(d,"targetPatientId")),time=First(Str(d,"localStart"),Str(d,"time"),start()),durationMinutes=duration(d),status=First(Str(d,"status"),"scheduled"),title=enteredTitle,motif=Str(d,"motif"),linkedContext=First(Str(d,"linkedContext"),patientId,realPatientId),appointmentType=First(Str(d,"appointmentType"),Str(d,"type"),"appointment")}));
  };
  Func<IDictionary<string,object>,Task> save=async d=>
  {
   var workspace=PatientWorkspace.Owner(this);
   d["title"]=enteredTitle;
   Uri endpoint;
   var patientDirectory="/api/dentists/patients/"+Uri.EscapeDataString(First(realPatientId,patientId));
   // These three existence probes decide which store owns the appointment. Each one is a request,
   // and all three run before any write.
   bool hasSecurityAppointment=await Exists("/api/appointments/"+Uri.EscapeDataString(Str(d,"id"))+"?patientId="+Uri.EscapeDataString(realPatientId));
   bool hasLocalAppointment=await Exists("appointments/"+Enc(Str(d,"id")));
   var directoryId=First(Str(d,"patientId"),Str(d,"targetPatientId"),realPatientId);
   bool directoryAppointment=await Exists(patientDirectory+"/appointments/"+Uri.EscapeDataString(Str(d,"id")));
   bool backendAppointment=hasSecurityAppointment||hasLocalAppointment||directoryAppointment;
   var durationMinutes=duration(d);
   var status=First(Str(d,"status"),"scheduled");
   // backendAppointment includes directoryAppointment, so this branch is entered only when
   // backendAppointment is false, and that never holds together with directoryAppointment.
   if(directoryAppointment&&!backendAppointment)
   {
    status=NativeLanguage.DirectoryStatus(status);
    endpoint=new Uri(patientDirectory+"/appointments/"+Uri.EscapeDataString(Str(d,"id")),UriKind.Relative);
   }
   else if(!backendAppointment)
   {
    await saveLocal(d);
    await Reload();
    Render();
    if(workspace!=null)await workspace.WriteExternalCalendarIfConfigured(Str(d,"id"));
    return;
   }
   else
   {
    var encodedId=Uri.EscapeDataString(Str(d,"id"));
    // The patientId query string is kept only when the appointment was found with it. Otherwise
    // the bare appointment route is patched.
    endpoint=new Uri((hasSecurityAppointment?"/api/appointments/"+encodedId+"?patientId="+Uri.EscapeDataString(realPatientId):"/api/appointments/"+encodedId),UriKind.Relative);
    status=NativeLanguage.OperationalStatus(status);
   }
   // The PATCH body sends the duration in milliseconds. For example, 30 minutes becomes 1,800,000.
   var body=new{patientId=directoryId,startAt=start(),durationMs=durationMinutes*60000,cabinetStatus="pre_appointment",status=status,motif=Str(d,"motif"),title=enteredTitle,linkedContext=First(Str(d,"linkedContext"),patientId,realPatientId),appointmentType=First(Str(d,"appointmentType"),Str(d,"type"),"appointment"),note=First(Str(d,"note"),Str(d,"notes")),caregiverId=Str(d,"caregiverId"),locationId=Str(d,"locationId"),locationName=Str(d,"locationName")};
   var update=new HttpRequestMessage(new HttpMethod("PATCH"),endpoint)
    {Content=new StringContent(Js(body),Encoding.UTF8,"application/json")};
   // The key is derived only from the appointment id, so every save of the same appointment reuses
   // it.
   update.Headers.Add("X-Native-Idempotency-Key",Idempotency(Str(d,"id")));
   using(var response=await http.SendAsync(update,lifetime.Token)){await Json(response);}
   // The patient for this appointment id is recorded only after the PATCH response has been read
   // by Json.
   access.AppointmentPatients[Str(d,"id")]=First(Str(d,"patientId"),Str(d,"targetPatientId"),realPatientId);
   await Reload();Render();if(workspace!=null)await workspace.WriteExternalCalendarIfConfigured(Str(d,"id"));
  };
  ActionButton(panel,NativeLanguage.Text("Enregistrer"),async()=>
  {
   var d=Map(source);try{await save(d);}
   catch(UnauthorizedAccessException){throw;}catch(Exception x){if(lifetime.IsCancellationRequested)return;Warning(Expected(x,NativeLanguage.Text("Impossible d’enregistrer le rendez-vous."),403,404,409));}
  });
 }
 private sealed class Node
 {
  public string Title;
  public string Detail;
  public string Status;
  public string Date;
  public bool IsPlan;
  public bool IsOpen;
  public bool IsUncertain;
  public bool IsScheduled;
  public Tuple<string,string,string> BillingSource;
  public Func<Task> Open;
 }
}
}
