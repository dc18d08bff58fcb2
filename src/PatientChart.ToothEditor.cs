/*
 * Loads, shows and saves a patient's odontogram as loosely typed dictionaries, and holds small
 * helpers for the per-tooth editor. LoadAsync and ShowAsync fill the shared source dictionary and
 * the shared token before calling Display; ShowAsync also sets historical, which turns editor
 * choices into read-only text. SaveAsync checks that source still matches the server's latest
 * version before and after archiving any radiograph, posts the draft, and then rebuilds source
 * from the confirmed id and version. Later saves compare against that rebuilt source, so a save
 * made elsewhere in between is refused.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteRel.Native {
    internal sealed partial class PatientChart:StackPanel{
        sealed partial class ToothSnapshot{
            /// <summary>
            /// Reads one tooth out of a stored version. With no stored toothSelection, the preset
            /// comes from fdi%10, the position within the quadrant, so tooth 36 uses position 6. A
            /// radiograph link is kept only when it names this patient and this tooth, its document
            /// is a radiograph and it has a non-empty eventId.
            /// </summary>
            internal ToothSnapshot(IDictionary<string,object>version,string key,int fdi,string patientId=null){
                var data=Map(Get(version,"chartData"));
                Data=Map(Get(Map(Get(data,"teeth")),key));
                var globals=Map(Get(data,"globals"));
                // The ternary binds looser than ||, so either the globals flag or the version's
                // globalStatus makes the tooth count as edentulous; otherwise the version's
                // dentition is used, defaulting to PERMANENT.
                var globalStatus=Flag(globals,"edentulous",false)||Str(version,"globalStatus","")=="EDENTULOUS"?"EDENTULOUS":Str(version,"dentition","PERMANENT");
                Selection=Str(Data,"toothSelection",PresetSelection(globalStatus,fdi%10));
                Id=Str(version,"id","");
                var extensions=Get(data,"extensions") as IDictionary<string,object>;
                var links=extensions==null?null:Get(extensions,radiographKey) as IDictionary<string,object>;
                if(patientId!=null&&links!=null&&Str(links,"patientId","")==patientId&&Str(links,"tooth","")==key){
                    var document=Get(links,"document") as IDictionary<string,object>;
                    var rawDocument=document==null?null:new DayRow(document);var eventId=Str(links,"eventId","");
                    if(rawDocument!=null&&IsRadiograph(rawDocument)&&eventId.Length>0){Radiograph=rawDocument;RadiographEvent=eventId;}
                }
                var archive=extensions==null?null:Get(extensions,captureKey) as IDictionary<string,object>;
                var archived=archive==null?null:Get(archive,"teeth") as IDictionary<string,object>;
                // The archived after image is kept only when its recorded afterState equals the
                // current Fingerprint(), so an image from an older tooth state is dropped; the
                // before image is always taken.
                if(archived!=null&&Get(archived,key) is IDictionary<string,object> archivedTooth){CaptureParent=Str(archive,"previousId","");ParentVersion=Str(archive,"previousVersion","");BeforeState=Str(archivedTooth,"beforeState","");BeforeImage=Get(archivedTooth,"before") as string;if(Str(archivedTooth,"afterState","")==Fingerprint())AfterImage=Get(archivedTooth,"after") as string;}
                Version=Str(version,"version","");
                Date=Str(version,"updatedAt","");
            }
        }
        /// <summary>
        /// Stores the token for later reloads and version checks. A null response skips the
        /// validity check and goes straight to Display.
        /// </summary>
        internal async Task LoadAsync(CancellationToken cancellation){
            token=cancellation;
            var loaded=await api.DashboardReadAsync(Path+"latest",token);
            token.ThrowIfCancellationRequested();
            source=Map(loaded);
            if(loaded!=null&&(Str(source,"id","")==""||Get(source,"chartData")==null))throw new InvalidOperationException(NativeLanguage.Text("L’odontogramme actuel est indisponible."));
            Display(true);
        }
        async Task ShowAsync(string versionId,object snapshot,string system,string savedDentition,object version,CancellationToken cancellation){
            historical=true;token=cancellation;
            if(!String.IsNullOrEmpty(versionId)){
                source=Map(await api.DashboardReadAsync(Path+Uri.EscapeDataString(versionId),token));
                // The returned id must equal the requested one, so a server fallback to another
                // version is rejected rather than displayed.
                if(Str(source,"id","")!=versionId)throw new InvalidOperationException(NativeLanguage.Text("La version demandée est indisponible."));
            }else{source=new Dictionary<string,object>{{ "chartData",snapshot },{ "numbering",system },{ "dentition",savedDentition },{ "version",version }};}
            token.ThrowIfCancellationRequested();
            if(Get(source,"chartData")==null)throw new InvalidOperationException(NativeLanguage.Text("La version demandée est indisponible."));
            Display(true);
        }
        /// <summary>
        /// Disabling the panel both shows that a reload is running and blocks a second one, because
        /// the method returns early while IsEnabled is false. Errors are reported only when the
        /// shared token was not cancelled.
        /// </summary>
        async void Change(){
            var owner=PatientWorkspace.Owner(this);if(owner==null||!IsEnabled)return;
            IsEnabled=false;status(NativeLanguage.Text("Actualisation de l’odontogramme…"));
            try{await LoadAsync(token);status("");}catch(Exception ex){if(!token.IsCancellationRequested)owner.Fail(ex);}
            finally{IsEnabled=true;}
        }
        /// <summary>
        /// Both id and version must match; differing in either means someone saved after this chart
        /// was loaded.
        /// </summary>
        async Task RequireCurrentVersion(){
            var latest=Map(await api.DashboardReadAsync(Path+"latest",token));token.ThrowIfCancellationRequested();
            if(Str(latest,"id","")!=Str(source,"id","")||Str(latest,"version","")!=Str(source,"version",""))throw new InvalidOperationException(NativeLanguage.Text("L’odontogramme a changé. Actualisez-le avant d’enregistrer."));
        }
        async Task SaveAsync(Func<IDictionary<string,object>>changes,string preset,RadiographDraft radiograph){
            await RequireCurrentVersion();
            // A draft without its own version is tagged 1.3.
            var draft=changes();if(!draft.ContainsKey("version"))draft["version"]="1.3";
            // Preset null keeps the current dentition, EDENTULOUS is stored as PERMANENT, and any
            // other preset is used as is.
            var dentition=preset==null?this.dentition:preset=="EDENTULOUS"?"PERMANENT":preset;
            // The edentulous flag in the draft's globals decides, falling back to whether source
            // was already EDENTULOUS.
            var globalStatus=Flag(Map(Get(draft,"globals")),"edentulous",Str(source,"globalStatus","")=="EDENTULOUS")?"EDENTULOUS":"NORMAL";
            var generalNote=Str(draft,"generalNote",Str(source,"clinicalNote",""));
            AddToothCaptures(draft,dentition,globalStatus);
            // The archive step can take long and involve other writes, so a successful archive
            // triggers a second version check before the links are saved.
            var commitRadiograph=radiograph!=null&&await radiograph.ArchiveIfNeeded();
            IDictionary<string,object>confirmed;
            try{
                if(commitRadiograph)await RequireCurrentVersion();
                SaveRadioLinks(draft,radiograph);
                var result=await api.DashboardWriteAsync(HttpMethod.Post,"odontogram/save",new{patientId=id,chartData=draft,numberingSystem=numbering,dentition=dentition,globalStatus=globalStatus,clinicalNote=generalNote},token);
                confirmed=Map(result);token.ThrowIfCancellationRequested();
                if(Str(confirmed,"id","")==""||Str(confirmed,"version","")=="")throw new InvalidOperationException(NativeLanguage.Text("La confirmation de l’enregistrement est indisponible. Actualisez l’odontogramme."));
            }catch(Exception ex){if(radiograph!=null&&radiograph.Imported&&!(ex is OperationCanceledException)&&!(ex is UnauthorizedAccessException))throw new InvalidOperationException(ex.Message+" "+NativeLanguage.Text("La radio est conservée dans les documents du patient."),ex);throw;}
            // The confirmed id and version replace source, so the next RequireCurrentVersion
            // compares against what this save produced.
            source=new Dictionary<string,object>{{"id",Get(confirmed,"id")},{"version",Get(confirmed,"version")},{"chartData",draft},{"updatedAt",Get(confirmed,"updatedAt")},{"numbering",numbering},{"dentition",dentition},{"globalStatus",globalStatus},{"clinicalNote",generalNote}};
        }
        sealed class ToothLayers{
            internal string Template;
            internal Grid View;
            internal IDictionary<string,object>Tooth;
            /// <summary>
            /// Layers stack in the Grid in call order, so later layers draw on top; a template
            /// without the layer adds nothing.
            /// </summary>
            internal void AddLayer(string layer){
                var image=LayerImage(Template,layer);
                if(image!=null)View.Children.Add(new Image{Source=image,Stretch=Stretch.Uniform});
            }
            /// <summary>
            /// Index 0, 1 and 2 read brokenMesial, brokenDistal and brokenIncisal; any other index
            /// throws.
            /// </summary>
            internal bool Broken(string part,int i){return Flag(Tooth,new[]{"brokenMesial","brokenDistal","brokenIncisal"}[i],false);}
        }
        sealed class ToothEditor{
            internal IDictionary<string,object>data;
            internal StackPanel form;
            /// <summary>
            /// Each action writes one field into a copy of the tooth; Tooth() applies them in
            /// order.
            /// </summary>
            internal List<Action<IDictionary<string,object>>>Changes;
            internal RadiographDraft Radiograph;
            internal Func<IDictionary<string,object>> Draft;
            internal TabControl Tabs;
            internal TabItem History;
            internal PatientChartViewer Viewer;
            internal RoutedEventHandler Attach;
            internal PatientChart outer;
            internal string key;
            internal int fdi;
            internal void Choice(string field,string title,string[]values,string[]names,string initial){
                names=names.Select(NativeLanguage.Text).ToArray();
                var current=Str(data,field,initial);var index=Array.IndexOf(values,current);
                // A stored value not in the list is appended as an extra option, so it shows and
                // is saved back unchanged. With values {a,b} and stored c, index becomes 2.
                if(index<0){values=values.Concat(new[]{current}).ToArray();names=names.Concat(new[]{current}).ToArray();index=values.Length-1;}
                // Historical views get a plain text line and register no change action, so Tooth()
                // keeps the stored value.
                if(outer.historical){form.Children.Add(PatientWorkspace.Text(title+" · "+names[index],14,false));return;}
                var control=PatientWorkspace.Select(form,title,names,index);control.SetResourceReference(FrameworkElement.StyleProperty,"DashSelect");AutomationProperties.SetName(control,title);
                Changes.Add(row=>{row[field]=values[control.SelectedIndex];});
            }
            /// <summary>
            /// Positions 1 to 3 hide the occlusal caries face and positions 4 and up hide the
            /// incisal one, unless that face is already recorded. Tooth 11 hides caries-occlusal;
            /// tooth 16 hides caries-incisal.
            /// </summary>
            internal bool Face(int i){return faceKeys[i]!=(fdi%10<=3?"caries-occlusal":"caries-incisal")||Keys(data,"caries").Contains(faceKeys[i]);}
            /// <summary>
            /// The occlusal filling is offered from position 4 up, or when already recorded.
            /// </summary>
            internal bool Filling(int i){return fillKeys[i]!="tooth-occlusal-fill"||fdi%10>=4||Keys(data,"fillingSurfaces").Contains(fillKeys[i]);}
            internal IDictionary<string,object> Tooth(){
                // Copying keeps data untouched, so repeated previews start from the stored tooth.
                var row=new Dictionary<string,object>(data);
                foreach(var change in Changes)change(row);
                return row;
            }
            internal void OnSelected(object sender,SelectionChangedEventArgs e){
                // SelectionChanged bubbles up from nested selectors, so only the tab control's own
                // event counts. The timeline is built once, on the first visit.
                if(e.OriginalSource==Tabs&&History.IsSelected&&History.Content==null)History.Content=new ToothTimeline(outer,key,fdi);
            }
            internal FrameworkElement Artwork(bool fromAbove){
                // Draft gives the unsaved edits, so the drawing follows the form.
                var row=Draft();
                return outer.Artwork(fdi,Str(row,"toothSelection",outer.DefaultSelection(fdi)),row,fromAbove,false);
            }
            internal void Refresh(){Viewer.SetRadio(Radiograph.Review,Radiograph.HasFile);}
            internal async void Attached(object sender,RoutedEventArgs e){
                // Unhooking first makes the restore run only on the first Loaded event.
                Viewer.Loaded-=Attach;
                await Radiograph.Restore();
            }
            internal void Done(object sender,RoutedEventArgs e){Radiograph.Review.Close();}
            internal void ToothSelect(object sender,SelectionChangedEventArgs e){Viewer.RefreshTooth();}
            internal void ForegroundSelect(object sender,RoutedEventArgs e){Viewer.RefreshTooth();}
            internal IDictionary<string,object> Preview(){
                // Chart and teeth are copied before the edited tooth replaces its entry, so the
                // outer chart is not changed by a preview.
                var tooth=Draft();var teeth=new Dictionary<string,object>(outer.teeth);teeth[key]=tooth;
                var chart=new Dictionary<string,object>(outer.chart);chart["teeth"]=teeth;
                // Selecting a tooth on an edentulous chart turns the edentulous flag off in the
                // preview. Teeth without their own selection are marked none, so only the chosen
                // tooth appears.
                if(outer.Edentulous&&Str(tooth,"toothSelection","none")!="none"){
                    foreach(var id in jaws.SelectMany(jaw=>jaw)){var owner=new Dictionary<string,object>(Map(Get(teeth,id)));if(!owner.ContainsKey("toothSelection"))owner["toothSelection"]="none";teeth[id]=owner;}
                    var globals=new Dictionary<string,object>(Map(Get(outer.chart,"globals")));globals["edentulous"]=false;chart["globals"]=globals;
                }
                return chart;}
        }
        sealed class ChoiceLabels{
            internal ToothChoice Choice;
            internal string Value(int i){return Choice.Values[i];}
            internal string Name(int i){return Choice.Names[i];}
        }
        sealed class MilkFilter{
            internal ChoiceLabels Labels;
            internal bool OmitMilk;
            /// <summary>
            /// With OmitMilk set, only the milktooth value is hidden; every index passes otherwise.
            /// </summary>
            internal bool Allowed(int i){return !OmitMilk||Labels.Choice.Values[i]!="milktooth";}
        }
        sealed class NoteChange{
            internal TextBox NoteField;
            internal void Apply(IDictionary<string,object>row){row["note"]=NoteField.Text;}
        }
        sealed partial class FileCard{
            internal Button card;
            internal PatientChart chart;
            internal DayRow file;
            internal Task<BitmapSource> Preview(CancellationToken ct){return PatientFilesPane.ReadThumbnail(chart.api,chart.id,file,ct);}
            /// <summary>
            /// The error is reported only while the chart's token is live, so closing the chart
            /// does not raise a message.
            /// </summary>
            internal void Fail(){var owner=PatientWorkspace.Owner(card);if(owner!=null&&!chart.token.IsCancellationRequested)owner.Fail(new UnauthorizedAccessException());}
        }
    }
}
