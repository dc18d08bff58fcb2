/*
 * Builds the session drawers of the patient care pane: a form that plans or records a treatment
 * step, a tabbed view of one session, an encounter editor and the follow-up controls. Each save
 * button writes a payload, either with Write or through the owning PatientWorkspace when one is
 * found. It then reloads visit progress or the timeline and calls ShowVisit and Render so the pane
 * shows the stored state. Tabs that have a loader fetch their content only when first selected.
 * access.Can decides which tabs and buttons exist, and a closed session gets no edit, finalize or
 * follow-up change buttons.
 */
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
 /// <summary>
 /// With planning set, the form writes a planned date under the step's "/plan" path. Otherwise it
 /// writes the step itself as completed, with a new step when step is null and an edit when it is
 /// not.
 /// </summary>
 private Task PlanStepForm(IDictionary<string,object> record,IDictionary<string,object> pending,IDictionary<string,object> step=null,bool planning=false)
 {
  var panel=Drawer(planning?NativeLanguage.Text("Prévoir une séance"):step==null?NativeLanguage.Text("Enregistrer une séance"):NativeLanguage.Text("Modifier la séance"));
  // The combined ids prefix every Input key and the idempotency key. For example, record "r1",
  // pending "p2", step "s3" in recording mode give "r1p2s3-actual".
  var key=Str(record,"id")+Str(pending,"id")+Str(step,"id")+(planning?"-planned":"-actual");
  // Each opening of the form writes under its own key, so a repeated click resends the same write
  // while a later session or edit of the same step is stored.
  var attempt=Guid.NewGuid().ToString("D");
  var title=Input(panel,NativeLanguage.Text("Intitulé"),First(Str(step,"title"),Str(pending,"title")),key+"-title",false);
  var note=Input(panel,NativeLanguage.Text("Description"),Str(step,"description"),key+"-note",true);
  // The duration field exists only when recording a session, because a planned step has no
  // realised duration.
  var duration=planning?null:Input(panel,NativeLanguage.Text("Durée réalisée (minutes)"),Str(step,"durationMinutes"),key+"-duration",false);
  // The checkbox is always created so that the saved values can read it, but it is shown only when
  // recording, so a planned step is never linked to a chart.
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
   // The field values are read when the button is clicked, not when the form is built, so later
   // edits in the drawer are saved.
   var values=new{title=title.Text,note=note.Text,status=planning?"pending":"completed",linkChart=linkChart.IsChecked==true};
   // A record with an empty id is stored under "adhoc". A new step posts to ".../steps", and an
   // edit appends the encoded step id, as in "records/r1/steps/s3".
   var path="records/"+(Str(record,"id")==""?"adhoc":Enc(Str(record,"id")))+"/steps"+(step==null?"":"/"+Enc(Str(step,"id")));
   // UnauthorizedAccessException is rethrown, and any other failure becomes a warning unless the
   // pane's lifetime is already cancelled.
   try
   {
    if(planning)
    {
     // The existing plan is read first so that its updatedAt goes back as clientUpdatedAt. The
     // date text is parsed in NativeLanguage.Culture as local time and sent in round-trip "O"
     // form, and text that does not parse is sent as an empty string.
     var plan=Map(await Read(path+"/plan"));var planned=DateTimeOffset.TryParse(date.Text,NativeLanguage.Culture,DateTimeStyles.AssumeLocal,out var exact)?exact.ToString("O",System.Globalization.CultureInfo.InvariantCulture):"";
     await Write(path+"/plan",new{clientUpdatedAt=plan==null?"":First(Str(plan,"updatedAt")),plannedDate=planned,reminderAt="",title=values.title,note=values.note});
    }
    else
    {
     // Reads the record document only to pick up its current odontogram numbering and version for
     // the chart link.
     var current=Map(await Read(patientPath.Replace("/patients/","/treatment-plans/").Replace("/records/","/records/")+"/../records/"+Enc(Str(record,"id"))+"/document"));
     var numbering=First(Str(current,"odontogramNumbering"));var chart=Get(current,"chartSnapshot");var from=Map(Get(current,"odontogramVersion"));
     // Chart fields are filled only when the box is checked; otherwise they are empty strings and
     // a null version. The idempotency key joins the form key with this opening's attempt id, so
     // repeated clicks in one form reuse the same key.
     await Write(path,new{clientUpdatedAt=Str(step,"updatedAt"),values.title,values.note,values.status,durationMinutes=duration==null?"":duration.Text,operations=new object[0],linkChart=values.linkChart,odontogramId=values.linkChart?Str(from,"odontogramId"):"",odontogramNumbering=values.linkChart?numbering:"",odontogramVersion=values.linkChart?from:null,changedTeeth=new object[0],changedToothNotes=new System.Dynamic.ExpandoObject(),idempotencyKey=Idempotency(key+"-actual"+attempt),createdAt=DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)});
    }
    // The cancellation check stops a closed pane from redrawing. ShowVisit runs before Render so
    // the refreshed visit is what gets drawn.
    lifetime.ThrowIfCancellationRequested();await ShowVisit(false);Render();
   }catch(UnauthorizedAccessException){throw;}catch(Exception x){if(lifetime.IsCancellationRequested)return;Warning(x);}
  });
  return Done();
 }
 /// <summary>
 /// Adds "before" and "after" chart buttons for the whole record when step is null, or for one of
 /// its steps.
 /// </summary>
 private void AddChartActions(Panel actions,IDictionary<string,object> record,IDictionary<string,object> step)
 {
 // A step that is not among the record's steps gets no buttons.
 var steps=Rows(Get(record,"steps"));var index=step==null?-1:steps.FindIndex(item=>Str(item,"id")==Str(step,"id"));if(step!=null&&index<0)return;
 // With three steps and the step at index 1, first and last are both false. The before chart is
 // steps[0]'s odontogramId and the after chart is the step's own.
 var first=step==null||index==0;var last=step==null||index==steps.Count-1;
 var beforeId=first?Str(record,"odontogramBeforeId"):Str(steps[index-1],"odontogramId");
 var afterId=step==null?First(Str(record,"odontogramAfterId"),Str(record,"odontogramId")):Str(step,"odontogramId");
 // Snapshots are passed only at the record level or for the first step's before chart; other steps
 // rely on version ids.
 var before=first?Get(record,"chartSnapshotBefore"):null;
 object after=step==null?Get(record,"chartSnapshotAfter")??Get(record,"chartSnapshot"):null;
 // The last step of a record whose statut is "réalisée" and which has no chart of its own shows
 // the record's final chart as its after chart.
 if(last&&step!=null&&Str(record,"statut")=="réalisée"&&afterId==""){afterId=First(Str(record,"odontogramAfterId"),Str(record,"odontogramId"));after=Get(record,"chartSnapshotAfter")??Get(record,"chartSnapshot");}
 if(beforeId!=""||before!=null)AddChartVersion(actions,NativeLanguage.Text("Odontogramme avant"),beforeId,before,record,"Before");
 if(afterId!=""||after!=null)AddChartVersion(actions,NativeLanguage.Text("Odontogramme après"),afterId,after,record,"After");
 }
 private void AddChartVersion(Panel actions,string label,string versionId,object snapshot,IDictionary<string,object> record,string phase)
 {
  // The owner is looked up at click time, first from this pane and then from the panel, and the
  // click does nothing when none is found. Phase-specific keys such as "odontogramBeforeNumbering"
  // fall back to the record-wide ones.
  ActionButton(actions,label,()=>{var owner=PatientWorkspace.Owner(this)??PatientWorkspace.Owner(actions);owner?.ShowOdontogramVersion(label,versionId,snapshot,First(Str(record,"odontogram"+phase+"Numbering"),Str(record,"odontogramNumbering")),Str(record,"odontogramDentition"),Get(record,"odontogram"+phase+"Version")??Get(record,"odontogramVersion"));return Done();});
 }
 private StackPanel AddSessionTab(TabControl tabs,string title,Func<StackPanel,Task> load=null)
 {
  // The started flag makes the loader run once, on the first time this tab becomes the selected
  // item. Later selections keep the loaded content.
  var content=new StackPanel();var item=new TabItem{Header=title,Content=content};if(load!=null){bool started=false;tabs.SelectionChanged+=async(s,e)=>{if(!started&&ReferenceEquals(tabs.SelectedItem,item)){started=true;await LoadSessionTab(content,load);}};}
  tabs.Items.Add(item);return content;
 }
 /// <summary>
 /// Builds the drawer for one session: a header with its state and date, an optional finalize
 /// button, and tabs chosen by permission.
 /// </summary>
 private Task OpenSession(IDictionary<string,object> ctx,IDictionary<string,object> source,IDictionary<string,object> record,bool closed)
 {
  var panel=Drawer(First(Str(ctx,"title"),"Séance"));
  var state=closed?NativeLanguage.Text("Finalisée · Consultation seule"):NativeLanguage.Text("Séance en cours");
  var workspace=PatientWorkspace.Owner(this);
  // The detail object carries the session context used by the edit, loader and send callbacks.
  var detail=new SessionDetail{workspace=workspace,pane=this,ctx=ctx,source=source,record=record,closed=closed};
  var header=new DockPanel();
  panel.Children.Add(header);
  // Finalizing is offered only for an open session when visit progress reports canFinalize.
  if(!closed&&Flag(progress,"canFinalize"))
  {
   var finalize=ActionButton(header,NativeLanguage.Text("Terminer la séance"),async()=>
   {
    // The appointment id falls back to activeVisit and stops with an error when neither value is
    // present.
    var appointmentId=Str(progress,"appointmentId");
    if(appointmentId=="")appointmentId=Str(progress,"activeVisit");
    if(appointmentId=="")throw new InvalidOperationException(NativeLanguage.Text("Aucune séance en cours."));
    // The id is passed as active only when progress marks the current appointment as active.
    var active=Flag(progress,"currentAppointmentActive")?appointmentId:"";
    var personalPath="patients/"+Enc(patientId)+"/appointments/"+Enc(appointmentId)+"/visit/finalize";
    if(workspace==null)
    {
     // Without a workspace, each click writes with a new random idempotency key.
     await Write(personalPath,new{confirmation="FINALIZE",idempotencyKey=Idempotency(Guid.NewGuid().ToString("D")),createdAt=DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)});
    }
    else
    {
     await workspace.FinalizeVisitWithFollowUp(personalPath,appointmentId,active,appointmentId==active);
    }
    // Progress is reloaded before ShowVisit so the redrawn visit shows the finalized state.
    await LoadVisitProgress(lifetime);
    await ShowVisit(false);
    Render();
   });
   finalize.SetResourceReference(FrameworkElement.StyleProperty,"DashButton");
   finalize.SetResourceReference(Control.BackgroundProperty,"PatientAccentSurface");
   finalize.SetResourceReference(Control.BorderBrushProperty,"PatientAccent");
   finalize.FontWeight=FontWeights.SemiBold;
   // Docking the button to the right lets the title added next fill the rest of the header.
   DockPanel.SetDock(finalize,Dock.Right);
  }
  // Empty parts are dropped so that a missing date leaves no trailing separator.
  var titleText=Text(header,String.Join("   ·   ",new[]{state,LocalDate(Str(ctx,"date"))}.Where(s=>s.Length>0)),false);titleText.VerticalAlignment=VerticalAlignment.Center;
  AddSessionAppointment(panel,Str(ctx,"appointmentId"));
  var tabs=new TabControl{Margin=new Thickness(0,6,0,4)};
  tabs.SetResourceReference(FrameworkElement.StyleProperty,"SessionTabs");
  AutomationProperties.SetName(tabs,NativeLanguage.Text("Détails de la séance"));
  panel.Children.Add(tabs);
  if(source!=null&&access.Can("CLINICAL_MANAGE"))
  {
   var care=AddSessionTab(tabs,NativeLanguage.Text("Soins"));
   // Without a record the session's data sits in the source's payload; with a record the source is
   // the step itself.
   var details=record==null?Map(Get(source,"payload")):source;
   var note=First(Str(details,"clinicalNote"),Str(details,"description"));
   if(note!=""){Text(care,NativeLanguage.Text("Note clinique"),true);Text(care,note,false);}
   if(Str(details,"durationMinutes")!="")Text(care,NativeLanguage.Text("Durée réalisée · ")+Str(details,"durationMinutes")+NativeLanguage.Text(" min"),false);
   foreach(var operation in Rows(Get(details,"operations")))
   {
    var duration=Str(operation,"durationMinutes");
    Text(care,String.Join(" · ",new[]{Str(operation,"title"),Str(operation,"description"),duration==""?"":duration+NativeLanguage.Text(" min")}.Where(v=>v.Length>0)),false);
   }
   // The first non-empty of practitioner, author and changedBy is shown.
   var practitioner=First(Str(source,"practitioner"),Str(source,"author"),Str(source,"changedBy"));
   if(practitioner!="")Text(care,NativeLanguage.Text("Praticien · ")+practitioner,false);
   var teethNotes=Map(Get(source,"changedToothNotes"));
   // Teeth are listed only when changedTeeth is an object array, and each one shows its note when
   // it has one.
   foreach(var item in Get(source,"changedTeeth") as object[] ?? new object[0])
   {
    var tooth=Convert.ToString(item,System.Globalization.CultureInfo.InvariantCulture);
    Text(care,NativeLanguage.Text("Dent ")+tooth+(Str(teethNotes,tooth)==""?"":" · "+Str(teethNotes,tooth)),false);
   }
   // A placeholder line is added when nothing above wrote into the tab.
   if(care.Children.Count==0)Text(care,NativeLanguage.Text("Aucun soin renseigné pour cette séance."),false);
   if(!closed)ActionButton(care,NativeLanguage.Text("Modifier la note de séance"),detail.EditSession);
  }
  if(access.Can("PATIENT_VIEW"))
   AddSessionTab(tabs,NativeLanguage.Text("Documents"),detail.LoadFiles);
  if(record!=null&&access.Can("CLINICAL_MANAGE"))
  {
   var chartActions=new WrapPanel();
   // The chart tab is added only when at least one version button was created.
   AddChartActions(chartActions,record,source);
   if(chartActions.Children.Count>0)AddSessionTab(tabs,NativeLanguage.Text("Odontogramme"),null).Children.Add(chartActions);
  }
  if(access.Can("STOCK_USE")&&access.Can("CLINICAL_MANAGE"))AddSessionTab(tabs,NativeLanguage.Text("Produits"),p=>Stock(p,ctx,closed));
  // The follow-up tab is filled at once instead of lazily, so the placeholder test can see its
  // contents.
  var follow=AddSessionTab(tabs,NativeLanguage.Text("Suivi"),null);ShowFollowUps(follow,ctx,closed);if(follow.Children.Count==0)Text(follow,NativeLanguage.Text("Aucun suivi ni rendez-vous renseigné."),false);
  if(access.Can("BILLING_MANAGE"))
   AddSessionTab(tabs,NativeLanguage.Text("Facturation"),detail.LoadBilling);
  // Selecting index 0 raises SelectionChanged, so a lazy first tab starts loading here.
  tabs.SelectedIndex=0;
  // Report and document sending are offered only after the session is finalized and a workspace is
  // present.
  if(closed&&workspace!=null&&access.Can("CLINICAL_MANAGE"))
  {
   ActionButton(panel,NativeLanguage.Text("Envoyer le rapport de soins"),detail.SendReport);
   ActionButton(panel,NativeLanguage.Text("Envoyer les documents"),detail.SendDocuments);
  }
  return Done();}
 private Task EditEncounter(IDictionary<string,object> entry)
 {
  // The payload map is changed in place and then written back whole, so fields not shown in this
  // form are sent unchanged.
  var panel=Drawer(NativeLanguage.Text("Modifier la séance"));var current=Map(Get(entry,"payload"));
  var title=Input(panel,NativeLanguage.Text("Motif"),Str(current,"diagnosis"),Str(entry,"id")+"-title",false);
  var note=Input(panel,NativeLanguage.Text("Note clinique"),Str(current,"clinicalNote"),Str(entry,"id")+"-note",true);
  ActionButton(panel,NativeLanguage.Text("Enregistrer"),async()=>
  {
   // The idempotency key comes from the id, title and note, so saving the same text twice reuses
   // the key and changed text gets a new one.
   current["diagnosis"]=title.Text;current["clinicalNote"]=note.Text;current["idempotencyKey"]=Idempotency(Str(entry,"id")+"|"+title.Text+"|"+note.Text);try{await Write("encounters/"+Enc(Str(entry,"id")),current);await LoadTimeline(lifetime);await ShowVisit(false);Render();}
   catch(UnauthorizedAccessException){throw;}catch(Exception x){if(lifetime.IsCancellationRequested)return;Warning(x);}
  });
  return Done();
 }
 private void ShowFollowUps(StackPanel p,IDictionary<string,object> ctx,bool closed)
 {
 // The patient's next appointment is shown above the follow-ups and also passed as a reference
 // date when booking.
 var next=Map(Get(progress,"nextAppointment"));
  if(Str(next,"startAt")!="")Text(p,NativeLanguage.Text("Prochain rendez-vous du patient · ")+LocalDate(Str(next,"startAt")),false);
  // Only follow-ups that are due, overdue, proposed, active, completed or have no status are
  // shown.
  foreach(var row in Rows(Get(progress,"followUps")).Where(row=>{var st=Str(row,"status");return st=="due"||st=="overdue"||st=="proposed"||st=="active"||st=="completed"||st=="";}))
  {
   var complete=Str(row,"status")=="completed";var title=First(Str(row,"title"),"Suivi");
   Text(p,title+" · "+LocalDate(Str(row,"dueAt"))+(complete?NativeLanguage.Text(" · Terminé"):""),false);
   var appointment=Map(Get(row,"appointment"));
   if(Str(appointment,"startAt")!="")Text(p,NativeLanguage.Text("Rendez-vous · ")+LocalDate(Str(appointment,"startAt")),false);
   // A completed follow-up is reopened with a fixed title and reason, and any other is completed
   // with its detail or title as the note. Without a workspace the write is direct and progress is
   // reloaded afterwards.
   if(!closed&&access.Can("CLINICAL_MANAGE"))ActionButton(p,complete?NativeLanguage.Text("Rouvrir le suivi"):NativeLanguage.Text("Terminer le suivi"),async()=>{var personal="patients/"+Enc(patientId)+"/followups/"+Enc(Str(row,"id"))+"/"+(complete?"reopen":"complete");var workspace=PatientWorkspace.Owner(this);if(workspace==null){await Write(personal,complete?new{title="Réouverture du suivi",reason="Modifié par l’équipe",idempotencyKey=Idempotency(Guid.NewGuid().ToString("D")),createdAt=DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)}:new{completionNote=First(Str(row,"detail"),Str(row,"title")),idempotencyKey=Idempotency(Guid.NewGuid().ToString("D")),createdAt=DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)});await LoadVisitProgress(lifetime);}else await workspace.SetFollowUpStatus(Str(row,"id"),!complete,First(Str(row,"detail"),Str(row,"title")));});
   // Booking is offered only for an open, incomplete, bookable follow-up that has no appointment
   // id yet.
   if(!closed&&!complete&&Flag(row,"bookable")&&access.Can("APPOINTMENT_MANAGE")&&Str(appointment,"id")=="")ActionButton(p,NativeLanguage.Text("Réserver pour ce suivi"),async()=>await ScheduleFollowUp(Str(row,"id"),Str(row,"sourceEncounterId"),Str(row,"title"),"","",Str(next,"startAt")));
  }
  // A closed session shows follow-ups but offers no booking or new follow-up.
  if(closed)return;
  if(access.Can("APPOINTMENT_MANAGE"))
   ActionButton(p,NativeLanguage.Text("Programmer le prochain rendez-vous"),async()=>
   {
    // Booking requires the session's appointment id. The clinical encounter id travels
    // separately as careEncounterId.
    var visible=Str(ctx,"appointmentId");if(visible=="")throw new InvalidOperationException(NativeLanguage.Text("Aucun rendez-vous sécurisé n’est associé à cette séance."));
    await AppointmentForm("",new{patientId=patientId,startAt="",status="scheduled",encounterId=visible,careEncounterId=Str(ctx,"clinicalEntryId")});
   });
  if(access.Can("CLINICAL_MANAGE"))
  {
   // The objective field is passed a null key.
   var objective=Input(p,NativeLanguage.Text("Objectif du suivi"),"",null,false);
   Text(p,NativeLanguage.Text("Échéance"),false);var due=new DatePicker();p.Children.Add(due);
   ActionButton(p,NativeLanguage.Text("Ajouter le suivi"),async()=>
   {
    // dueAt is the DatePicker's text as displayed, with no parsing. Every click sends a new
    // idempotency key.
    var workspace=PatientWorkspace.Owner(this);var body=new{title="Suivi",detail=objective.Text,dueAt=due.Text,scheduleLabel="",sourceEncounterId=Str(ctx,"clinicalEntryId"),bookable=true,idempotencyKey=Idempotency(Guid.NewGuid().ToString("D")),createdAt=DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)};
    if(workspace==null)await Write("patients/"+Enc(patientId)+"/followups",body);else await workspace.CreateFollowUp(body);await LoadVisitProgress(lifetime);Render();
    // The confirmation line is added after Render has run.
    Text(p,NativeLanguage.Text("Demande de suivi enregistrée."),false);
   });
  }
 }
 /// <summary>
 /// Opens the appointment form with no preset values.
 /// </summary>
 internal Task ScheduleAppointment(){return AppointmentForm("",null);}
 /// <summary>
 /// Holds one display entry: text fields, state flags, an optional billing triple and the action
 /// run when it is opened.
 /// </summary>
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
