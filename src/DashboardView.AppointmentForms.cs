/*
 * Builds the drawer forms for booking or editing an appointment, registering a patient's arrival,
 * and working through a callback request. Each form opens a drawer with OpenDrawer, which returns
 * the token that cancels its async work. Fields are pre-filled from the draft store under a key
 * prefix, and the remember delegate writes them back. The callback handed to Commit or
 * ConfirmWrite clears that prefix with Forget. PickPatient supplies the shared patient search, and
 * an unauthorized response calls Expire unless the drawer was already cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native{
public partial class DashboardView:UserControl{
/// <summary>
/// Adds a query box and a match list to the pane, restores the query and selected patient id from
/// drafts under prefix, and starts a search straight away so the restored query shows results.
/// </summary>
PatientPicker PickPatient(CancellationToken token,string prefix){
var pick=new PatientPicker();
pick.Query=new TextBox{MinWidth=280,VerticalAlignment=System.Windows.VerticalAlignment.Center};
pick.Matches=new ComboBox{MinWidth=320,Margin=new Thickness(0,6,0,0),DisplayMemberPath="DisplayName"};
pick.Query.Text=Draft(prefix+"query","");Field(NativeLanguage.Text("Rechercher un patient"),pick.Query);Field(NativeLanguage.Text("Patient"),pick.Matches);
var hint=Note(PaneBody,"");
// Each search increments version and applies its results only if no newer search has started. A
// response for an earlier keystroke is therefore dropped rather than overwriting newer matches.
var version=0;string previousId=Draft(prefix+"id","");
Func<Task> search=async()=>{
var current=++version;
pick.Matches.ItemsSource=null;
var q=pick.Query.Text.Trim();hint.Text=NativeLanguage.Text("Recherche…");
// Waits 220 ms as a debounce. If another keystroke arrives within that time, version has moved on
// and this call returns before querying the API.
try{await Task.Delay(220,token);if(current!=version)return;
var page=await api.SearchPatientsAsync(q,1,token);
if(token.IsCancellationRequested||current!=version)return;
pick.Matches.ItemsSource=page.Items;
// Reselects the drafted patient if it appears on this page. Otherwise FirstOrDefault yields null
// and nothing is selected.
pick.Matches.SelectedItem=page.Items.FirstOrDefault(p=>p.Id==previousId);
// A single match is selected automatically when no drafted patient was found.
if(pick.Selected==null&&page.Items.Count==1)pick.Matches.SelectedIndex=0;
// Only page 1 is requested, so when more pages exist the hint asks the user to narrow the name
// instead of showing further results.
hint.Text=page.Items.Count==0?NativeLanguage.Text("Aucun patient trouvé."):page.HasNext?NativeLanguage.Text("Précisez le nom pour affiner la recherche."):"";
}catch(OperationCanceledException){}
catch(System.UnauthorizedAccessException){if(!token.IsCancellationRequested)Expire();}
catch(Exception ex){if(!token.IsCancellationRequested&&current==version)hint.Text=Message(ex);}};
pick.Query.TextChanged+=async(sender,ignored)=>{
// Once the user edits the query, the restored patient id no longer applies and must not be
// reselected.
previousId="";
await search();};
Start(search);
return pick;}

/// <summary>
/// Runs the search without awaiting it, so PickPatient can return the picker synchronously.
/// </summary>
static async void Start(Func<Task> search){await search();}

void EditAppointment(AgendaVisit existing,DateTime start,List<KeyValuePair<string,string>> doctors,List<KeyValuePair<string,string>> modes){
var creating=existing==null;
// Edits key their drafts by appointment id, so unsaved changes to different appointments do not
// overwrite each other.
var prefix=creating?"appointment.":"appointment."+existing.Data.Id+".";
var token=OpenDrawer(creating?NativeLanguage.Text("Nouveau rendez-vous"):existing.Patient,false);
var pick=creating?PickPatient(token,prefix):null;
// The existing practitioner is preselected only when it is still among the offered doctors;
// otherwise the choice starts empty.
var doctor=Choices(doctors,Draft(prefix+"doctor",creating||!doctors.Any(p=>p.Key==existing.Data.Text("staffMemberId"))?"":existing.Data.Text("staffMemberId")));
Field(NativeLanguage.Text("Praticien"),doctor);
// The stored instant is shown as wall-clock time in zone.
var initial=creating?start:TimeZoneInfo.ConvertTime(existing.Data.Instant("startAt"),zone).DateTime;
var date=new DatePicker{SelectedDate=initial.Date};Field(NativeLanguage.Text("Date"),date);
var time=new TextBox{Width=90,Text=Draft(prefix+"time",initial.ToString("HH:mm",CultureInfo.InvariantCulture))};Field(NativeLanguage.Text("Heure"),time);
var length=new TextBox{Width=90,Text=Draft(prefix+"duration",creating?"":existing.Data.Text("durationMinutes"))};Field(NativeLanguage.Text("Durée (minutes)"),length);
var type=new TextBox{MinWidth=280,Text=Draft(prefix+"care",creating?"":existing.Data.Text("operationType"))};Field(NativeLanguage.Text("Motif"),type);
var mode=Choices(modes,Draft(prefix+"mode",creating?"":existing.Data.Text("consultationType")));Field(NativeLanguage.Text("Type de consultation"),mode);
remember=()=>{
if(pick!=null){draft[prefix+"query"]=pick.Query.Text;draft[prefix+"id"]=pick.Selected==null?"":pick.Selected.Id;}
draft[prefix+"doctor"]=Choice(doctor);
draft[prefix+"date"]=(date.SelectedDate??initial.Date).ToString("yyyy-MM-dd");
draft[prefix+"time"]=time.Text;draft[prefix+"duration"]=length.Text;draft[prefix+"care"]=type.Text;draft[prefix+"mode"]=Choice(mode);};
ActionButton(PaneBody,NativeLanguage.Text("Enregistrer le rendez-vous"),()=>{
if(creating&&pick.Selected==null){PaneError.Text=NativeLanguage.Text("Sélectionnez un patient.");return;}
// The duration must be an integer from 5 to 480 inclusive, and the time must parse as hh:mm.
if(Choice(doctor)==""||date.SelectedDate==null||!TimeSpan.TryParseExact(time.Text.Trim(),@"hh\:mm",CultureInfo.InvariantCulture,out var at)||!int.TryParse(length.Text,out var minutes)||minutes<5||minutes>480||type.Text.Trim().Length==0){
PaneError.Text=NativeLanguage.Text("Vérifiez le praticien, le motif, l’heure et la durée (5 à 480 minutes).");return;}
// Unspecified kind makes the date plus time a wall-clock value in zone rather than local or UTC
// time.
var local=DateTime.SpecifyKind(date.SelectedDate.Value.Date+at,DateTimeKind.Unspecified);
// Times in a daylight-saving gap or overlap have no single UTC offset, so they are rejected.
if(zone.IsInvalidTime(local)||zone.IsAmbiguousTime(local)){
PaneError.Text=NativeLanguage.Text("Cet horaire correspond à un changement d’heure. Choisissez un autre créneau.");return;}
// startAt uses the round-trip format with zone's offset. For example, 09:30 in a zone at UTC+01:00
// ends in T09:30:00.0000000+01:00.
var body=new Dictionary<string,object>{{"staffMemberId",Choice(doctor)},{"startAt",new DateTimeOffset(local,zone.GetUtcOffset(local)).ToString("o")},
{"durationMinutes",minutes},{"operationType",type.Text.Trim()},{"consultationType",Choice(mode)}};
Action saved=()=>{Forget(prefix);AgendaDate.SelectedDate=local.Date;};
// New appointments are posted directly; edits go through ConfirmWrite with a readable summary
// first.
if(creating){body["patientId"]=pick.Selected.Id;Commit(HttpMethod.Post,"appointments",body,saved);return;}
var summary=existing.Patient+Environment.NewLine+local.ToString(NativeLanguage.Text("dddd d MMMM yyyy 'à' HH:mm"),NativeLanguage.Culture)+" · "+minutes+" min"+Environment.NewLine+
Combine(type.Text.Trim(),Convert.ToString(((ComboBoxItem)doctor.SelectedItem).Content),Convert.ToString(((ComboBoxItem)mode.SelectedItem).Content));
ConfirmWrite(NativeLanguage.Text("Enregistrer les modifications du rendez-vous"),summary,HttpMethod.Put,"appointments/"+Uri.EscapeDataString(existing.Data.Id),body,saved);},true);}

async void RegisterArrival(){
var token=OpenDrawer(NativeLanguage.Text("Enregistrer une arrivée"),false);
var pick=PickPatient(token,"walk.");
var loading=Note(PaneBody,NativeLanguage.Text("Chargement des salles…"));
try{
var roomsRead=api.DashboardReadAsync("queue/rooms",token);
var appointmentsRead=api.DashboardReadAsync("queue/appointments",token);
// Rooms and queue appointments are loaded concurrently. Both must succeed before any field
// appears.
await Task.WhenAll(roomsRead,appointmentsRead);
if(token.IsCancellationRequested)return;
var rooms=new DayRow(roomsRead.Result);
// Only in-person appointments with one of these three statuses can be linked to an arrival.
var appointments=DayRow.List(new DayRow(appointmentsRead.Result).Get("appointments"))
.Where(a=>a.Text("consultationType")!="remote"&&new[]{"scheduled","confirmed","pending_confirmation"}.Contains(a.Status)).ToList();
// A room is offered only when enabled, or active if enabled is absent, is the boolean true.
var roomChoices=DayRow.List(rooms.Get("rooms")).Where(r=>Equals(r.Get("enabled")??r.Get("active"),true)).Select(r=>Pair(r.Id,r.Text("name"))).ToList();
loading.Visibility=Visibility.Collapsed;
var booking=new ComboBox();Field(NativeLanguage.Text("Rendez-vous"),booking);
var room=Choices(roomChoices,Draft("walk.room",""));Field(NativeLanguage.Text("Salle"),room);
Action pickBooking=()=>{
booking.Items.Clear();
var matching=appointments.Where(a=>pick.Selected!=null&&a.Text("patientId")==pick.Selected.Id).ToList();
foreach(var appointment in matching){
var at=TimeZoneInfo.ConvertTime(appointment.Instant("startAt"),zone).ToString("HH:mm",NativeLanguage.Culture);
booking.Items.Add(new ComboBoxItem{Tag=appointment.Id,Content=Combine(at,Combine(appointment.Treatment,appointment.Practitioner))});}
booking.Items.Add(new ComboBoxItem{Tag="",Content=NativeLanguage.Text("Sans rendez-vous")});
// With several matching appointments, none is preselected, which forces an explicit choice.
// Otherwise the first item, either the only appointment or the no-appointment entry, is selected.
booking.SelectedIndex=matching.Count>1?-1:0;};
// A room is needed only for an arrival without an appointment.
booking.SelectionChanged+=(sender,ignored)=>room.IsEnabled=booking.SelectedIndex>=0&&Choice(booking)=="";
pick.Matches.SelectionChanged+=(sender,ignored)=>pickBooking();
pickBooking();
remember=()=>{draft["walk.query"]=pick.Query.Text;draft["walk.id"]=pick.Selected==null?"":pick.Selected.Id;draft["walk.room"]=Choice(room);};
ActionButton(PaneBody,NativeLanguage.Text("Enregistrer l’arrivée"),()=>{
if(pick.Selected==null){PaneError.Text=NativeLanguage.Text("Sélectionnez un patient.");return;}
if(booking.SelectedIndex<0){PaneError.Text=NativeLanguage.Text("Sélectionnez le rendez-vous de cette arrivée.");return;}
var appointmentId=Choice(booking);
if(appointmentId==""&&Choice(room)==""){PaneError.Text=NativeLanguage.Text("Aucune salle disponible pour cette arrivée.");return;}
object body;
// The body carries either appointmentId or roomId, never both.
if(appointmentId!="")body=new{patientId=pick.Selected.Id,appointmentId};
else body=new{patientId=pick.Selected.Id,roomId=Choice(room)};
Commit(HttpMethod.Post,"queue",body,()=>Forget("walk."));},true);
}catch(OperationCanceledException){}
catch(System.UnauthorizedAccessException){if(!token.IsCancellationRequested)Expire();}
catch(Exception ex){if(!token.IsCancellationRequested)loading.Text=Message(ex);}}

async void OpenCallback(DayRow row,bool resume){
var token=OpenDrawer(row.Text("name"),false);
var path="booking-callbacks/"+Uri.EscapeDataString(row.Id);
// The close button stays disabled while the start or resume request runs. The finally block
// re-enables it and reloads, unless the drawer was cancelled.
saving=true;ClosePane.IsEnabled=false;PaneError.Text=NativeLanguage.Text("Ouverture du rappel…");
try{
var opened=new DayRow(await api.DashboardWriteAsync(HttpMethod.Post,path,CallbackAction(row,resume?"resume":"start"),token));
token.ThrowIfCancellationRequested();
// Outcome buttons send the row merged with the server's response rather than the row as it was
// before opening.
var current=row.WithUpdate(opened);
var phone=opened.Text("phone");
PaneError.Text="";
Note(PaneBody,phone);
if(!resume){
// Keeps only digits and restores a leading plus, so "+12 34-56" becomes "+123456".
var dial=new string(phone.Where(char.IsDigit).ToArray());
if(phone.TrimStart().StartsWith("+"))dial="+"+dial;
// Hands the tel: URI to the shell. If no handler is registered, a Win32Exception leads to a note
// asking the user to dial manually.
try{Process.Start(new ProcessStartInfo("tel:"+dial){UseShellExecute=true});}
catch(Win32Exception){Note(PaneBody,NativeLanguage.Text("Composez ce numéro sur le téléphone du cabinet."));}}
Note(PaneBody,NativeLanguage.Text("Quel a été le résultat de l’appel ?"));
ActionButton(PaneBody,NativeLanguage.Text("Personne jointe"),()=>Commit(HttpMethod.Post,path,CallbackAction(current,"reached"),null),false);
ActionButton(PaneBody,NativeLanguage.Text("Sans réponse"),()=>Commit(HttpMethod.Post,path,CallbackAction(current,"unanswered"),null),false);
// Withdrawing the request is the only outcome that asks for confirmation first.
ActionButton(PaneBody,NativeLanguage.Text("Ne plus rappeler"),()=>ConfirmWrite(NativeLanguage.Text("Retirer cette demande de rappel ?"),row.Text("name"),
HttpMethod.Post,path,CallbackAction(current,"withdraw"),null),false);
}catch(System.UnauthorizedAccessException){if(!token.IsCancellationRequested)Expire();}
catch(Exception ex){if(!token.IsCancellationRequested)PaneError.Text=Message(ex);}
finally{if(!token.IsCancellationRequested){saving=false;ClosePane.IsEnabled=true;Reload(false);}}}
}}
