/*
 * Builds a WPF panel that shows a patient's odontogram, either the live chart or a saved version
 * that is read-only, and lets a user edit teeth, the general note and the dentition. A version
 * record held in source, with its version, numbering, dentition and chartData, is parsed by
 * ReadChart into chart, teeth and the display toggles. Display then builds the heading, the note
 * card, the controls and the board, and DrawArcades fills the board with one row per jaw of
 * per-tooth buttons drawn by Tile and Artwork. ReadChart must run before any drawing, and arcades
 * must exist before DrawArcades is called. A tooth click opens Edit in a drawer, and saving goes
 * through Commit, which redraws from the saved version. AddToothCaptures stores before and after
 * pictures of changed teeth for the version history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteRel.Native
{
    internal sealed partial class PatientChart : StackPanel
    {
        // Column widths that bound the arcades. A resize switches to split
        // sides (splitSides) rather than stretching a tile.
        private const double MinPediatricColumnWidth = 40;
        /// <summary>
        /// Upper bound on a column in the pediatric layout: DrawArcades caps the board's Viewbox at
        /// perSide times this, so 10 primary teeth on one row give at most 480.
        /// </summary>
        private const double MaxPediatricColumnWidth = 48;
        /// <summary>
        /// Same cap for the adult layout: 16 teeth with wisdom teeth shown give at most 800.
        /// </summary>
        private const double MaxAdultColumnWidth = 50;
        /// <summary>
        /// Key under which the before and after tooth pictures are stored, at the top of the chart
        /// in SaveVersion and inside the draft's extensions in AddToothCaptures.
        /// </summary>
        private const string captureKey = "cyteRelToothCaptures";
        /// <summary>
        /// Key under which SaveVersion stores the result of the radiograph draft's Save.
        /// </summary>
        private const string radiographKey = "cyteRelToothRadiograph";
        private const string radioIndex = "cyteRelToothRadiographs";
        /// <summary>
        /// Client for every read and write; DocumentArcades builds a chart with null here and never
        /// calls it.
        /// </summary>
        private readonly ClinicApi api;
        /// <summary>
        /// Patient id, escaped into Path for every request.
        /// </summary>
        private readonly string id;
        /// <summary>
        /// Callback that receives user-facing status messages and error text.
        /// </summary>
        private readonly Action<string> status;
        /// <summary>
        /// Cancellation token passed to reloads and to the write request.
        /// </summary>
        private CancellationToken token;
        /// <summary>
        /// True when a saved version is shown; this disables the dentition options and the tooth
        /// fields, removes the refresh and save buttons, and shows the note as plain text.
        /// </summary>
        private bool historical;
        /// <summary>
        /// Display toggles. They are read from the chart's globals only when ReadChart resets the
        /// display; toggling redraws but does not save.
        /// </summary>
        private bool showGum, showPulp, showOcclusal, showWisdom;
        /// <summary>
        /// numbering is one of the values in numberings; dentition is the record's dentition, for
        /// example PERMANENT, MIXED or PRIMARY.
        /// </summary>
        private string numbering, dentition;
        /// <summary>
        /// source is the whole version record, chart is its chartData, and teeth maps an FDI key
        /// such as "16" to that tooth's dictionary.
        /// </summary>
        private IDictionary<string, object> source, chart, teeth;
        /// <summary>
        /// Panel that DrawArcades clears and refills; Display replaces it with a new panel each
        /// time it runs.
        /// </summary>
        private StackPanel arcades;
        /// <summary>
        /// Board around the arcades, measured by ShouldSplitSides; it stays null in
        /// DocumentArcades.
        /// </summary>
        private Border chartBoard;
        /// <summary>
        /// Layout chosen by the last DrawArcades, compared on resize to see whether a redraw is
        /// needed.
        /// </summary>
        private bool splitSides;
        /// <summary>
        /// Upper and lower jaws in FDI keys, from the patient's right (quadrants 1 and 4) to the
        /// left (quadrants 2 and 3); the second digit is the tooth's position counted from the
        /// midline.
        /// </summary>
        private static readonly string[][] jaws = {
            new[]{"18","17","16","15","14","13","12","11","21","22","23","24","25","26","27","28"},
            new[]{"48","47","46","45","44","43","42","41","31","32","33","34","35","36","37","38"}
        };
        /// <summary>
        /// Caries face codes; faceNames at the same index gives each code's label in the editor.
        /// </summary>
        private static readonly string[] faceKeys = { "mesial", "disto", "vestibular", "lingual", "central" };
        private static readonly string[] faceNames = { "mesial", "distal", "buccal", "lingual", "central" };
        /// <summary>
        /// Filled surface codes, used both as stored values and as artwork layer names.
        /// </summary>
        private static readonly string[] fillKeys = { "tooth-mesial-fill", "tooth-occlusal-fill", "tooth-buccal-fill", "tooth-palatal-fill", "tooth-distal-fill" };
        /// <summary>
        /// Order must match the items of the numbering combo box, since the selected index indexes
        /// this array.
        /// </summary>
        private static readonly string[] numberings = { "FDI", "UNIVERSAL", "PALMER" };
        /// <summary>
        /// Teeth named by the document report. Null means the list has not been read yet; an empty
        /// set draws no marks at all.
        /// </summary>
        private HashSet<string> documentMarks;
        /// <summary>
        /// Shared cache of layer images keyed "template-layer". A missing image is cached as null,
        /// so its lookup is not repeated.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> artwork = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Each entry pairs a stored selection value with a short code, an artwork template and a
        /// label. Artwork falls back to the second entry, tooth-base, for an unknown selection.
        /// </summary>
        private static readonly ToothChoice[] toothChoices = {
            new ToothChoice("none", "", "none", NativeLanguage.Text("Absent")),
            new ToothChoice("tooth-base", "BASE", "tooth-base", NativeLanguage.Text("Processus normal")),
            new ToothChoice("caries-medium", "CAR", "cap-amber", NativeLanguage.Text("Processus")),
            new ToothChoice("caries-deep", "PI", "cap-amber", NativeLanguage.Text("Caries profonde")),
            new ToothChoice("milktooth", "DL", "milktooth", NativeLanguage.Text("Dent de lait")),
            new ToothChoice("root-residual", "R", "root-residual", NativeLanguage.Text("Racine résiduelle")),
            new ToothChoice("implant", "IMP", "implant", NativeLanguage.Text("Implant")),
            new ToothChoice("auto-implant-present", "PRI", "execution", NativeLanguage.Text("Prise en charge implantaire")),
            new ToothChoice("missing-with-implant", "ABI", "broken", NativeLanguage.Text("Absence avec implant")),
            new ToothChoice("reserved", "OBS", "cap-dark", NativeLanguage.Text("Surveillance"))
        };
        // The fields offered as lists in the tooth editor and compared field by field in the
        // history: the state of the tooth, whose values are the choices above.
        private static readonly ToothChoice[] toothFields = {
            new ToothChoice("toothSelection", "État de la dent", "tooth-base", toothChoices.Select(c => c.Default).ToArray(), toothChoices.Select(c => c.Names[0]).ToArray())
        };
        /// <summary>Whether the record uses the primary dentition.</summary>
        internal bool IsPrimary { get { return dentition == "PRIMARY"; } }
        /// <summary>Whether the record is a pediatric record.</summary>
        internal bool PediatricRecord { get; set; }
        /// <summary>Whether the chart uses the pediatric layout: a pediatric
        /// record or a primary or mixed dentition.</summary>
        internal bool LargeArcades { get { return PediatricRecord || IsPrimary || dentition == "MIXED"; } }
        /// <summary>
        /// Up to 12 recently saved versions, keyed by version id.
        /// </summary>
        private readonly Dictionary<string, IDictionary<string, object>> recentVersions = new Dictionary<string, IDictionary<string, object>>();
        /// <summary>
        /// Ids in save order; SaveVersion uses it to drop the oldest cached version once more than
        /// 12 are held.
        /// </summary>
        private readonly Queue<string> versionOrder = new Queue<string>();
        /// <summary>
        /// Only stores its dependencies; the chart stays empty until a load or a snapshot fills
        /// source and calls Display.
        /// </summary>
        internal PatientChart(ClinicApi client, string patientId, Action<string> setStatus) { api = client; id = patientId; status = setStatus;}
        // Stored chart data may arrive as JSON text, a parsed object or an empty
        // array; every shape becomes a dictionary. Absent data is an empty chart.
        private static IDictionary<string,object> Map(object raw){ if(raw is string){ try{ raw=new JavaScriptSerializer().DeserializeObject((string)raw);}catch(ArgumentException){throw new InvalidOperationException(NativeLanguage.Text("Le format de cet odontogramme est illisible."));}} if(raw==null||(raw is object[]&&((object[])raw).Length==0)) return new Dictionary<string,object>(); var value=raw as IDictionary<string,object>; if(value==null) throw new InvalidOperationException(NativeLanguage.Text("Le format de cet odontogramme est illisible.")); return value;}
        /// <summary>
        /// Gives null both for a missing key and for a key stored with null.
        /// </summary>
        private static object Get(IDictionary<string,object> data,string key){ object value; return data.TryGetValue(key, out value) ? value : null; }
        /// <summary>
        /// Converts with the invariant culture, so a stored number 3 becomes "3"; the fallback is
        /// used only when the value is missing or null.
        /// </summary>
        private static string Str(IDictionary<string,object> data,string key,string fallback=""){var value=Get(data,key); return value!=null?Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture):fallback;}
        /// <summary>
        /// Only a real boolean counts: a stored string "true" yields the fallback.
        /// </summary>
        private static bool Flag(IDictionary<string,object> data,string key,bool fallback=false){var value=Get(data,key); return value is bool ? (bool)value : fallback;}
        /// <summary>
        /// Reads a JSON array, which JavaScriptSerializer gives as object[], keeping only its
        /// strings; a missing or non-array value gives an empty sequence.
        /// </summary>
        private static IEnumerable<string> Keys(IDictionary<string,object> data,string field){return ((Get(data,field) as object[])??new object[0]).OfType<string>();}
        /// <summary>
        /// Base path of the patient's odontogram endpoints with the id escaped, so id "a b" gives
        /// "patient/a%20b/odontogram/".
        /// </summary>
        private string Path{get{return "patient/"+Uri.EscapeDataString(id)+"/odontogram/";}}

        /// <summary>Displays an immutable version document independently of the live editor chart.</summary>
        internal async Task LoadSnapshotAsync(string versionId,object snapshot,string system,string savedDentition,object version,CancellationToken cancellation)
        {
            // Without a snapshot the version itself is read; the returned id must match the one
            // asked for, so another version is never shown in place of the requested one.
            if(snapshot==null){snapshot=Map(await api.DashboardReadAsync(Path+Uri.EscapeDataString(versionId),cancellation));if(Str(Map(snapshot),"id","")!=versionId)throw new InvalidOperationException(NativeLanguage.Text("La version demandée est indisponible."));}
            // A supplied list of marks is used as it is; otherwise it is read
            // from the version's document report.
            if(documentMarks==null)
            {
                // Only the report fetch is guarded: cancellation propagates, and any other failure
                // replaces the panel with a warning and returns, so a document is never shown
                // without its verified list of marks.
                try
                {
                    // The marked teeth are found at chartReport.changedTeeth in the returned
                    // envelope.
                    var envelope=Map(await api.RequestAsync(HttpMethod.Get,"odontogram/version/"+Uri.EscapeDataString(versionId)+"/document-report",null,cancellation));
                    var domain=Map(Get(envelope,"chartReport"));
                    documentMarks=new HashSet<string>(Keys(domain,"changedTeeth"));
                }
                catch(OperationCanceledException){throw;}
                catch(Exception ex)
                {
                    // Clears whatever was shown, so the warning stands alone.
                    Children.Clear();
                    Children.Add(PatientWorkspace.Note(NativeLanguage.Text("La liste officielle des dents représentées n'a pas pu être vérifiée. Ce document ne peut pas être affiché tant que cette vérification n'est pas rétablie.")+" "+ex.Message,13,Brushes.Firebrick));
                    return;
                }
            }
            // Missing keys leave number and storedNumbering null; Display then titles the chart as
            // the initial odontogram.
            Map(snapshot).TryGetValue("version",out var number);
            Map(snapshot).TryGetValue("numbering",out var storedNumbering);
            // Builds a fresh source holding only what drawing needs; an explicit system overrides
            // the stored numbering, and a null savedDentition falls back to PERMANENT in
            // ReadChart. historical is set first, so Display builds read-only controls, and
            // Display(false) keeps the toggles that ReadChart(true) has just reset.
            var document=Map(snapshot); historical=true; source=new Dictionary<string,object> {{"version",number},{"numbering",system??storedNumbering},{"dentition",savedDentition},{"chartData",Get(document,"chartData")}}; ReadChart(true); Display(false);
            // A null or empty version record adds no note. The timestamp is parsed with the
            // current culture; if parsing fails, the note shows the version number without a date.
            if(Map(version).TryGetValue("updated_at",out var savedAt)) Children.Add(PatientWorkspace.Note(NativeLanguage.Text(DateTime.TryParse(Convert.ToString(savedAt,System.Globalization.CultureInfo.CurrentCulture),out var date)?"Version "+number+" · enregistrée le "+date.ToString("d",NativeLanguage.Culture)+" · Lecture seule":"Version "+number+" · Lecture seule"),13,Brushes.SteelBlue));
        }

        /// <summary>
        /// Reparses chart and teeth from source on each call. With resetDisplay the numbering and
        /// toggles are reset from the record; without it, the user's current choices are kept.
        /// </summary>
        private void ReadChart(bool resetDisplay)
        {
            // A missing dentition means PERMANENT; missing chartData or teeth become empty
            // dictionaries, so every tooth takes its default selection.
            chart=Map(Get(source,"chartData")); teeth=Map(Get(chart,"teeth")); dentition=Str(source,"dentition","PERMANENT");
            // An unknown numbering falls back to FDI, and every visibility toggle defaults to
            // shown when the globals lack it.
            var globals=Map(Get(chart,"globals")); if(resetDisplay){numbering=Str(source,"numbering","FDI"); if(Array.IndexOf(numberings,numbering)<0)numbering="FDI"; showGum=Flag(globals,"showBase",true); showPulp=Flag(globals,"showHealthyPulp",true); showOcclusal=Flag(globals,"occlusalVisible",true); showWisdom=Flag(globals,"wisdomVisible",true);}
        }

        /// <summary>
        /// Draws a saved chart for a document without a live panel or API. With no chartBoard the
        /// sides never split and no width cap is set.
        /// </summary>
        internal static FrameworkElement DocumentArcades(object snapshot,HashSet<string> marks=null)
        {
            var chart=new PatientChart(null,null,null){source=Map(snapshot),historical=true,documentMarks=marks,arcades=new StackPanel{FlowDirection=FlowDirection.LeftToRight}};
            // Wisdom teeth are forced into view when any marked key ends in 8, so a marked third
            // molar is not hidden.
            chart.ReadChart(true); if(marks!=null && marks.Any(key=>key.EndsWith("8"))) chart.showWisdom=true; chart.DrawArcades();
            // The Viewbox ignores hit tests, so the tile buttons cannot be clicked, and the
            // PatientText resource resolves to black for printed output.
            var view=new Viewbox{Child=chart.arcades,Stretch=Stretch.Uniform,IsHitTestVisible=false}; view.Resources["PatientText"]=Brushes.Black; return view;
        }

        /// <summary>
        /// Rebuilds the whole panel from source: heading, optional pediatric label, note and
        /// controls, then the board, whose arcades are drawn last.
        /// </summary>
        private void Display(bool resetDisplay)
        {
            // The general note comes from the chart, or from the record's clinicalNote when the
            // chart has none.
            ReadChart(resetDisplay); var version=Str(source,"version",""); var generalNote=Str(chart,"generalNote",Str(source,"clinicalNote",""));
            Children.Clear();
            var layout=new StackPanel();
            var heading=new DockPanel(); layout.Children.Add(heading);
            var title=PatientWorkspace.Text(version==""?NativeLanguage.Text("Odontogramme initial"):NativeLanguage.Text("Odontogramme · version ")+version,22,true);
            title.VerticalAlignment=VerticalAlignment.Center;
            heading.Children.Add(title);
            if(historical) layout.Children.Add(PatientWorkspace.Text(NativeLanguage.Text("Version enregistrée · Lecture seule"),13,false));
            var controls=new StackPanel();
            var notes=NoteCard(generalNote);
            controls.Children.Add(DentitionOptions());
            var toolbar=new WrapPanel{Margin=new Thickness(0,7,0,9)}; controls.Children.Add(toolbar);
            // The selected index follows numberings; primary charts use a smaller minimum height,
            // as the toggles do.
            var choose=new System.Windows.Controls.ComboBox{ItemsSource=new[]{"FDI · ISO 3950",NativeLanguage.Text("Universelle"),"Palmer"},SelectedIndex=Array.IndexOf(numberings,numbering),Width=143,MinHeight=IsPrimary?30:40,Margin=new Thickness(0,2,6,2),VerticalAlignment=VerticalAlignment.Center};
            choose.SetResourceReference(StyleProperty,"DashSelect"); System.Windows.Automation.AutomationProperties.SetName(choose,NativeLanguage.Text("Système de numérotation"));
            // A new numbering only relabels the tiles by redrawing; it is not saved here. An index
            // of -1, when nothing is selected, is ignored.
            choose.SelectionChanged+=(sender,args)=>{if(choose.SelectedIndex>=0){numbering=numberings[choose.SelectedIndex];DrawArcades();}};
            toolbar.Children.Add(choose);
            AddToggle(toolbar,NativeLanguage.Text("Vue occlusale"),showOcclusal,value=>showOcclusal=value);
            AddToggle(toolbar,NativeLanguage.Text("Gencive"),showGum,value=>showGum=value);
            AddToggle(toolbar,NativeLanguage.Text("Pulpe"),showPulp,value=>showPulp=value);
            AddToggle(toolbar,NativeLanguage.Text("Dents de sagesse"),showWisdom,value=>showWisdom=value);
            // Only the live chart can be refreshed: a cancelled reload is silent, and other
            // failures go to the status line.
            if(!historical){var refresh=Button(NativeLanguage.Text("Actualiser"),async()=>{try{await LoadAsync(token);}catch(OperationCanceledException){}catch(Exception ex){status(NativeLanguage.Text("Actualisation impossible. Réessayez dans un instant.")+" "+ex.Message);}});DockPanel.SetDock(refresh,Dock.Right);refresh.MinHeight=IsPrimary?30:40;heading.Children.Insert(0,refresh);}
            arcades=new StackPanel{FlowDirection=FlowDirection.LeftToRight};
            // A pediatric/mixed chart remains a naturally small arcade and should
            // not receive a large empty stage or local scrolling chrome.
            var boardView=new Viewbox{Child=arcades,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Center};
            // The board's style and, for pediatric records, its background come from resources, so
            // the theme decides the look.
            var board=new Border{Child=boardView,Padding=new Thickness(8),HorizontalAlignment=HorizontalAlignment.Stretch};
            board.SetResourceReference(StyleProperty,"DashCard");
            Children.Add(layout);
            // Stored before DrawArcades runs, so ShouldSplitSides can measure the board.
            chartBoard=board;
            // Edentulism takes precedence over the dentition in the pediatric label.
            if(PediatricRecord){board.SetResourceReference(Border.BackgroundProperty,"PediatricBoard");var assignment=PatientWorkspace.Text(NativeLanguage.Text(Edentulous?"Édenté":IsPrimary?"Dents de lait":dentition=="MIXED"?"Dentition mixte":"Dents permanentes"),14,true);assignment.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,"PatientAccent");title.Margin=new Thickness(0,2,0,0);layout.Children.Add(assignment);}
            // The large layout stacks the note above the controls; the adult layout hands them to
            // AdultToolbar.
            if(LargeArcades) {layout.Children.Add(notes);layout.Children.Add(controls);}
            else
            {
                layout.Children.Add(AdultToolbar(notes,controls));
                // The adult arcades are bounded by the scroll viewport height and
                // the height of the content above them.
                var height=new MultiBinding{Converter=new AdultArcadeHeight()};
                // Inputs are the viewport height of the nearest enclosing ScrollViewer and the
                // height of the content above the board.
                height.Bindings.Add(new Binding("ViewportHeight"){RelativeSource=new RelativeSource(RelativeSourceMode.FindAncestor,typeof(ScrollViewer),1)});
                height.Bindings.Add(new Binding("ActualHeight"){Source=layout});
                boardView.SetBinding(MaxHeightProperty,height);
            }
            // A width change redraws only when the split decision flips, not on every resize.
            board.SizeChanged+=(sender,e)=>{if(e.WidthChanged&&splitSides!=ShouldSplitSides())DrawArcades();};
            // The arcades are drawn once the board is in the panel; only the live chart updates
            // the owner's chart identity.
            Children.Add(board);DrawArcades();if(!historical)PatientWorkspace.Owner(this)?.UpdateChartIdentity();
        }

        /// <summary>
        /// Lays out the note and the controls: side by side on a wide grid, stacked on a narrow
        /// one.
        /// </summary>
        private static Grid AdultToolbar(FrameworkElement note,FrameworkElement controls)
        {
            var grid=new Grid();
            // On a wide grid the controls move beside the note, in a wider
            // column; otherwise they stay below it.
            var left=new ColumnDefinition();
            var right=new ColumnDefinition{Width=new GridLength(0)};
            grid.ColumnDefinitions.Add(left);
            grid.ColumnDefinitions.Add(right);
            grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            Grid.SetRow(controls,1);grid.Children.Add(note);grid.Children.Add(controls);
            grid.SizeChanged+=(sender,e)=>{
                // Height changes are ignored. At 540 or more, the note and the controls share the
                // width 2 to 3, so a 600-wide grid gives 240 and 360.
                if(!e.WidthChanged)return;bool side=e.NewSize.Width>=540;
                left.Width=new GridLength(side?2:1,GridUnitType.Star);
                right.Width=side?new GridLength(3,GridUnitType.Star):new GridLength(0);
                // On the narrow layout, the right column's width of zero and row 1 put the
                // controls back under the note.
                Grid.SetColumn(controls,side?1:0);Grid.SetRow(controls,side?0:1);
                controls.Margin=side?new Thickness(12,8,0,0):new Thickness(0);
            };
            return grid;
        }

        /// <summary>
        /// Adds a check box that updates one display flag through set and redraws; nothing is
        /// saved.
        /// </summary>
        private void AddToggle(Panel panel,string caption,bool initial,Action<bool> set)
        {var toggle=new System.Windows.Controls.CheckBox{Content=caption,IsChecked=initial,MinHeight=IsPrimary?30:40};toggle.SetResourceReference(FrameworkElement.StyleProperty,"ChartCheckBox");toggle.Click+=(sender,args)=>{set(toggle.IsChecked==true);DrawArcades();};panel.Children.Add(toggle);}

        /// <summary>
        /// Wraps PatientWorkspace.ActionButton with the dashboard button style.
        /// </summary>
        private static System.Windows.Controls.Button Button(string label,Action click){var button=PatientWorkspace.ActionButton(label,click);button.SetResourceReference(FrameworkElement.StyleProperty,"DashButton");return button;}

        /// <summary>
        /// Selection a tooth shows when its record stores none: none for an edentulous chart,
        /// otherwise the preset of the current dentition.
        /// </summary>
        private string DefaultSelection(int fdi)
        {
            // The position within the quadrant, for example 6 for tooth 36.
            var number=fdi%10;
            // An edentulous chart shows no tooth by default.
            if(Flag(Map(Get(chart,"globals")),"edentulous",false)||Str(source,"globalStatus","")=="EDENTULOUS") return "none";
            // Otherwise the dentition preset decides; a stored per-tooth
            // selection overrides this default.
            return PresetSelection(dentition,number);
        }

        /// <summary>
        /// Default selection of a tooth for a dentition preset, from the tooth's
        /// position (second FDI digit) within its quadrant.
        /// </summary>
        private static string PresetSelection(string mode,int n)
        {
            // PRIMARY shows milk teeth at positions 1 to 5 and nothing beyond. MIXED gives base
            // teeth at 1, 2 and 6, milk teeth at 3 to 5, and none at 7 and 8. Any other mode gives
            // a base tooth.
            if(mode=="EDENTULOUS")return "none";if(mode=="PRIMARY"){return n<=5?"milktooth":"none";}if(mode=="MIXED")return n>=7?"none":n>=3&&n<=5?"milktooth":"tooth-base";return "tooth-base";
        }

        /// <summary>
        /// Text label of an FDI position in the chosen numbering; primary switches to the primary
        /// form of each system.
        /// </summary>
        private static string Label(int fdi,bool primary,string system)
        {
            // quadrant runs 0 to 3 for first digits 1 to 4; side is the position from the midline.
            var quadrant=fdi/10-1;var side=fdi%10;
            // Palmer gives quadrant and position, such as 16 to UR-6; a primary tooth takes a
            // letter, so 14 becomes UR-D.
            if(system=="PALMER")return (new[]{"UR","UL","LL","LR"})[quadrant]+"-"+(primary?((char)('A'+side-1)).ToString():side.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if(system=="UNIVERSAL")
            {
                // Right-side quadrants (0 and 2) count down from their offset and left-side ones
                // count up. Upper permanent: 18 gives 9-8=1 and 28 gives 9+7=16; lower: 38 gives
                // 25-8=17 and 48 gives 25+7=32.
                int step=quadrant%2==0?-side:side-1;
                // Primary letters: 15 gives 'A'+0=A, 25 gives J, 35 gives 'A'+10=K, 45 gives T.
                if(primary)return((char)('A'+(quadrant==0?5:quadrant==1?5:quadrant==2?15:15)+step)).ToString();
                int adultOffset=quadrant==0?9:quadrant==1?9:quadrant==2?25:25;
                return (adultOffset+step).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // FDI keeps the key, and primary teeth add 40, so 11 becomes 51 and 45 becomes 85.
            return (fdi+(primary?40:0)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Visible teeth in one arch: 10 for a primary chart, otherwise 16 with wisdom teeth and 14
        /// without.
        /// </summary>
        private int TeethPerArch {get{return IsPrimary?10:showWisdom?16:14;}}

        /// <summary>
        /// Only the large layout can split, and not before the board has a measured width.
        /// </summary>
        private bool ShouldSplitSides()
        {
            if(!LargeArcades||chartBoard==null||chartBoard.ActualWidth<=0)return false;
            // Split the arches into patient sides when a whole arch cannot keep
            // its minimum column width inside the board.
            var content=chartBoard.ActualWidth-chartBoard.Padding.Left-chartBoard.Padding.Right-chartBoard.BorderThickness.Left-chartBoard.BorderThickness.Right;
            // Example: 16 teeth need 640; a 600-wide board with 8 padding on each side and no
            // border leaves 584, so the sides split.
            return content<TeethPerArch*MinPediatricColumnWidth;
        }

        private void DrawArcades()
        {
            // Starts from an empty panel, so repeated draws never duplicate rows.
            arcades.Children.Clear();
            splitSides=ShouldSplitSides();
            int perSide=splitSides?TeethPerArch/2:TeethPerArch;
            // The arcades are laid out at 54 per column and the Viewbox scales them, for example
            // 14 teeth to 756 before scaling.
            arcades.Width=perSide*54;
            if(chartBoard!=null)
            {
                // The board's child is the Viewbox built in Display.
                var view=(Viewbox)chartBoard.Child;
                // Limit the scaling so that a column never grows past its
                // maximum width on a wide board.
                view.MaxWidth=perSide*(LargeArcades?MaxPediatricColumnWidth:MaxAdultColumnWidth);
            }
            if(splitSides)
            {
                // Right side first, then left, each with both jaws; -1 draws whole arches without
                // side labels.
                DrawSide(0);
                DrawSide(1);
            }
            else DrawSide(-1);
        }
        /// <summary>
        /// Adds the upper row, the occlusal rows when shown, and the lower row of one patient side
        /// (0 right, 1 left) or, for -1, of the whole arches.
        /// </summary>
        private void DrawSide(int side)
        {
            if(side>=0)
            {
                // The side label's text flow comes from the NativeUiDirection resource, while the
                // arcades stay left to right.
                var sideLabel=PatientWorkspace.Text(NativeLanguage.Text(side==0?"Côté droit du patient":"Côté gauche du patient"),12,true);
                sideLabel.Margin=new Thickness(3,side==0?0:10,3,3); sideLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,"PatientMuted");
                sideLabel.SetResourceReference(FrameworkElement.FlowDirectionProperty,"NativeUiDirection");
                arcades.Children.Add(sideLabel);
            }
            for(int jawIndex=0;jawIndex<jaws.Length;jawIndex++)
            {
                string[] entireJaw=jaws[jawIndex];
                // key[1] is the position digit: primary charts keep 1 to 5, others drop the 8s
                // unless wisdom teeth are shown.
                Func<string,bool> visible=key=>IsPrimary?key[1]<='5':showWisdom||key[1]!='8';
                var teeth=entireJaw.Where(visible).ToArray();
                if(side>=0)
                {
                    // Each side shows half of the visible arch.
                    teeth=teeth.Skip(side*TeethPerArch/2).Take(TeethPerArch/2).ToArray();
                }
                // One equal column per visible tooth, so the tiles line up across rows.
                var row=new System.Windows.Controls.Primitives.UniformGrid{Rows=1,Columns=teeth.Length};
                var occlusalRow=new System.Windows.Controls.Primitives.UniformGrid{Rows=1,Columns=teeth.Length};
                // The upper arch shows its teeth above the occlusal row, the
                // lower arch below it.
                if(jawIndex==0) arcades.Children.Add(row);
                // The upper jaw's occlusal row follows its teeth and the lower jaw's precedes
                // them, so both occlusal rows sit between the arches.
                if(showOcclusal) arcades.Children.Add(occlusalRow);
                if(jawIndex==1) arcades.Children.Add(row);
                foreach(var key in teeth)
                {
                    // this.teeth is the stored tooth map; the local teeth holds only this row's
                    // keys.
                    var tooth=Map(Get(this.teeth,key));
                    int fdi=int.Parse(key,System.Globalization.CultureInfo.InvariantCulture);
                    // A stored selection wins over the preset default.
                    var selection=Str(tooth,"toothSelection",DefaultSelection(fdi));
                    // Primary labels apply at positions 1 to 5 when the tooth is a milk tooth, or
                    // is absent in a primary chart.
                    string label=Label(fdi,(selection=="milktooth"||dentition=="PRIMARY"&&selection=="none")&&fdi%10<=5,numbering);
                    // The row gets the crown tile for every tooth.
                    row.Children.Add(Tile(key,label,fdi,selection,tooth,false));
                    // Occlusal views exist for premolars and molars only.
                    if(showOcclusal) occlusalRow.Children.Add(fdi%10>=4?Tile(key,label,fdi,selection,tooth,true):new Border());
                }
            }
        }
        /// <summary>
        /// Builds one tooth button: label, artwork and, when the document lists marks, an arrow; a
        /// click opens the tooth editor.
        /// </summary>
        private FrameworkElement Tile(string key,string label,int fdi,string selection,IDictionary<string,object> tooth,bool occlusal)
        {
            var content=new StackPanel();
            var numberText=PatientWorkspace.Text(label,12,true);numberText.TextAlignment=TextAlignment.Center;
            // Upper teeth carry their label above the artwork, lower teeth below.
            if(fdi<30&&!occlusal)content.Children.Add(numberText);
            content.Children.Add(Artwork(fdi,selection,tooth,occlusal,false));
            if(fdi>30&&!occlusal)content.Children.Add(numberText);
            // The accessible name marks occlusal tiles, though the caption is the same for both.
            var name=NativeLanguage.Text("Dent ")+label+(occlusal?NativeLanguage.Text(" · vue occlusale"):"");
            var button=Button(NativeLanguage.Text("Dent ")+label,()=>Edit(key,label,fdi,occlusal));
            if(!occlusal&&documentMarks!=null&&documentMarks.Count>0)
            {
                // Teeth listed by the document report get an arrow mark; the
                // others keep an invisible placeholder so the rows stay aligned.
                var caution=new System.Windows.Shapes.Path{Width=14,Height=15,Stretch=Stretch.Uniform,Fill=new SolidColorBrush(Color.FromRgb(29,94,104)),Data=Geometry.Parse("M 4,0 H 8 V 6 H 12 L 6,13 0,6 H 4 Z"),Visibility=documentMarks.Contains(key)?Visibility.Visible:Visibility.Hidden,HorizontalAlignment=HorizontalAlignment.Center};
                // On upper teeth the arrow sits above and points down; on lower teeth it is
                // rotated to point up from below.
                if(fdi<30)content.Children.Insert(0,caution);else{caution.LayoutTransform=new RotateTransform(180);content.Children.Add(caution);}
            }
            button.Content=content;button.Margin=new Thickness(2);button.Padding=new Thickness(1);button.HorizontalContentAlignment=HorizontalAlignment.Stretch;System.Windows.Automation.AutomationProperties.SetName(button,name);
            // A tooth with a note shows it as a tooltip and gets an accent border.
            var state=Str(tooth,"note","");if(state.Length>0){button.ToolTip=state;button.SetResourceReference(Control.BorderBrushProperty,"PatientAccent");}
            return button;
        }

        /// <summary>
        /// Saves the chart as a new version after confirmation. Each try first checks the current
        /// version, then applies the changes to chart and posts the write; a version conflict is
        /// retried, and the chart is reloaded after the loop.
        /// </summary>
        private async Task SaveVersion(Func<IDictionary<string,object>> changes,string preset,RadiographDraft radiograph)
        {
            if(!await NativeChartElement.Confirm(this,"Enregistrer l’odontogramme en version suivante ?")) return;
            // attempt runs 0 to 3, so one first try and up to three retries.
            const int maxSaveAttempts=3;
            for(int attempt=0;attempt<=maxSaveAttempts;attempt++)
            {
                try
                {
                    await RequireCurrentVersion();
                    // Apply after the confirmation and the refetch of the
                    // current version.
                    var host=chart;
                    if(changes!=null) foreach(var change in changes().ToList()) host[change.Key]=change.Value;
                    // A copy of the captures from AddToothCaptures, so later clears do not alter
                    // what is being sent.
                    host[captureKey]=new Dictionary<string,object>(documentCaptures);
                    if(radiograph!=null) host[radiographKey]=radiograph.Save();
                    // version is the id of the loaded record, which lets the server detect a
                    // conflicting write.
                    var request=new Dictionary<string,object>
                    {
                        {"chartData",host},{"preset","CURRENT"},
                        {"relatedType","PATIENT"},{"relatedId",id},{"version",version},
                        {"numbering",numbering},{"dentition",dentition}
                    };
                    var result=await api.RequestAsync(HttpMethod.Post,Path+"write-version",request,token);
                    var officialResult=Map(result);
                    // An empty reply is reported through the InvalidOperationException branch
                    // below.
                    if(officialResult.Count==0) throw new InvalidOperationException(NativeLanguage.Text("Le dépôt officiel des odontogrammes est indisponible."));
                    // The saved record sits under reportable; its chartData becomes the current
                    // chart.
                    var saved=Map(Get(officialResult,"reportable"));
                    chart=Map(Get(saved,"chartData"));
                    recentVersions[Convert.ToString(Get(saved,"id"),System.Globalization.CultureInfo.InvariantCulture)]=saved;
                    versionOrder.Enqueue(Convert.ToString(Get(saved,"id"),System.Globalization.CultureInfo.InvariantCulture));
                    // Example: the 13th save raises the queue to 13, so the oldest id is dequeued
                    // and its cached version removed.
                    if(versionOrder.Count>12 && recentVersions.TryGetValue(versionOrder.Dequeue(),out var removed))recentVersions.Remove(Convert.ToString(Get(removed,"id"),System.Globalization.CultureInfo.InvariantCulture));
                    status(NativeLanguage.Text("Odontogramme enregistré."));
                    break;
                }
                catch(InvalidOperationException ex)
                {
                    // Only a conflict code with tries left continues the loop; anything else
                    // reports the message and stops.
                    if(!ex.Message.Contains("dx_version_conflict")||attempt == maxSaveAttempts)
                    {
                        status(ex.Message+NativeLanguage.Text(" Les corrections locales restent affichées jusqu’à leur enregistrement."));
                        break;
                    }
                }
                catch(Exception ex)
                {
                    // Any other failure ends the loop with its message.
                    status(NativeLanguage.Text("Impossible d’enregistrer. Les corrections locales restent affichées.")+" "+ex.Message);
                    break;
                }
            }
            // The reload runs whether the save succeeded or not.
            await LoadAsync(token);PatientWorkspace.Owner(this)?.SessionRecordSaved(NativeLanguage.Text("Odontogramme"));
        }
        /// <summary>
        /// Loads and caches the artwork for one layer from
        /// Assets/Odontogram/&lt;template&gt;-&lt;layer&gt;.png in the application resources.
        /// </summary>
        private static BitmapSource LayerImage(string template,string layer)
        {
            var named=template+"-"+layer;if(artwork.TryGetValue(named,out var cached))return cached;
            try
            {
                var uri=new Uri("pack://application:,,,/Assets/Odontogram/"+named+".png");
                var resource=Application.GetResourceStream(uri);
                if(resource!=null)using(var input=resource.Stream)
                {
                    // OnLoad reads the whole stream before it is disposed, and Freeze lets the
                    // cached image be shared.
                    var image=new BitmapImage();image.BeginInit();image.StreamSource=input;image.CacheOption=BitmapCacheOption.OnLoad;image.EndInit();image.Freeze();return artwork[named]=image;
                }
            }
            catch(IOException){}
            // Reached when the resource is missing or unreadable; the null is cached.
            artwork[named]=null;return null;
        }

        /// <summary>
        /// Renders a tooth's crown, and its occlusal view at positions 4 and up, into a bitmap off
        /// screen.
        /// </summary>
        private BitmapSource DrawToothCapture(int fdi,ToothSnapshot state)
        {
            var content=new StackPanel{Orientation=Orientation.Horizontal,FlowDirection=FlowDirection.LeftToRight};
            var crown=Artwork(fdi,state.Selection,state.Data,false,true);crown.Width=54;content.Children.Add(crown);
            if(fdi%10>=4){var occlusal=Artwork(fdi,state.Selection,state.Data,true,true);occlusal.Width=44;occlusal.VerticalAlignment=VerticalAlignment.Center;content.Children.Add(occlusal);}
            // The panel is in no window, so measure and arrange are run by hand before rendering.
            content.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));var size=content.DesiredSize;content.Arrange(new Rect(size));content.UpdateLayout();
            // 192 DPI doubles the pixel size: a 98 by 72 panel (54 plus 44 wide) becomes 196 by
            // 144 pixels.
            var bitmap=new RenderTargetBitmap((int)size.Width*2,(int)size.Height*2,192,192,PixelFormats.Pbgra32);bitmap.Render(content);bitmap.Freeze();return bitmap;
        }

        /// <summary>
        /// Encodes a bitmap as PNG, then as base64 text for storage in the chart.
        /// </summary>
        private static string EncodeToothCapture(BitmapSource bitmap)
        {
            using(var output=new MemoryStream())
            {
                var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));encoder.Save(output);
                return Convert.ToBase64String(output.ToArray());
            }
        }

        private static BitmapSource ReadToothCapture(string image)
        {
            // A missing or unreadable picture gives null, so the caller draws the tooth instead.
            if(string.IsNullOrEmpty(image))return null;
            // Invalid base64 and undecodable images both reach the catch and give null.
            try{using(var input=new MemoryStream(Convert.FromBase64String(image))){var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.StreamSource=input;bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.EndInit();bitmap.Freeze();return bitmap;}}
            catch(Exception){return null;}
        }

        // The version named in a write: the id of the chart version loaded and checked as current.
        private string version{get{return Str(source,"id","");}}
        // The before and after pictures of the teeth changed by the last save, as stored with it.
        private readonly Dictionary<string,object> documentCaptures=new Dictionary<string,object>();
        /// <summary>
        /// Same edentulous test as DefaultSelection: the chart's global flag or the record's global
        /// status.
        /// </summary>
        private bool Edentulous{get{return Flag(Map(Get(chart,"globals")),"edentulous",false)||Str(source,"globalStatus","")=="EDENTULOUS";}}

        /// <summary>
        /// Stores with the draft a picture of each tooth whose state changed, before and after,
        /// with the fingerprint of each state and the version it was taken from, so the history
        /// can show them later.
        /// </summary>
        private void AddToothCaptures(IDictionary<string,object> draft,string savedDentition,string globalStatus)
        {
            // before reads the stored chart and record; after reads the draft with the dentition
            // and status it will be saved with.
            var before=new Dictionary<string,object>{{"chartData",chart},{"dentition",Str(source,"dentition","PERMANENT")},{"globalStatus",Str(source,"globalStatus","")}};
            var after=new Dictionary<string,object>{{"chartData",draft},{"dentition",savedDentition},{"globalStatus",globalStatus}};
            var captured=new Dictionary<string,object>();
            // Every tooth of both jaws is compared, visible or not.
            foreach(var key in jaws.SelectMany(jaw=>jaw))
            {
                int fdi=int.Parse(key,System.Globalization.CultureInfo.InvariantCulture);
                var old=new ToothSnapshot(before,key,fdi);var now=new ToothSnapshot(after,key,fdi);
                // Teeth whose fingerprint is unchanged get no pictures.
                if(old.Fingerprint()==now.Fingerprint())continue;
                captured[key]=new Dictionary<string,object>{{"before",EncodeToothCapture(DrawToothCapture(fdi,old))},{"beforeState",old.Fingerprint()},{"after",EncodeToothCapture(DrawToothCapture(fdi,now))},{"afterState",now.Fingerprint()}};
            }
            // The captures of earlier saves are replaced, tied to the id and number of the version
            // being replaced.
            documentCaptures.Clear();documentCaptures["previousId"]=Str(source,"id","");documentCaptures["previousVersion"]=Str(source,"version","");documentCaptures["teeth"]=captured;
            // The extensions are copied, so the dictionary read from the draft is not changed in
            // place.
            var extensions=new Dictionary<string,object>(Map(Get(draft,"extensions")));extensions[captureKey]=new Dictionary<string,object>(documentCaptures);draft["extensions"]=extensions;
        }

        /// <summary>
        /// Saves a new version through SaveAsync and redraws the chart from it. A failure is
        /// reported in the status line; the result tells whether the version was saved.
        /// </summary>
        private async Task<bool> Commit(Func<IDictionary<string,object>> changes,string preset,RadiographDraft radiograph)
        {
            // Returns true only when SaveAsync completes; callers use this to close the drawer or
            // undo a radio choice.
            try
            {
                await SaveAsync(changes,preset,radiograph);
                // Redraws from the updated state while keeping the user's toggles.
                Display(false);status(NativeLanguage.Text("Odontogramme enregistré."));
                PatientWorkspace.Owner(this)?.SessionRecordSaved(NativeLanguage.Text("Odontogramme"));
                return true;
            }
            catch(OperationCanceledException){return false;}
            catch(UnauthorizedAccessException ex){PatientWorkspace.Owner(this)?.Fail(ex);return false;}
            catch(Exception ex){status(NativeLanguage.Text("Impossible d’enregistrer.")+" "+ex.Message);return false;}
        }

        /// <summary>
        /// Builds the general note card: plain text on a saved version, an editable box with its
        /// own save button on the live chart.
        /// </summary>
        private FrameworkElement NoteCard(string note)
        {
            var card=new StackPanel();
            card.Children.Add(PatientWorkspace.Text(NativeLanguage.Text("Note clinique générale"),15,true));
            // An empty note on a saved version reads as no note.
            if(historical)card.Children.Add(PatientWorkspace.Text(note.Length==0?NativeLanguage.Text("Aucune note."):note,14));
            else
            {
                var box=new TextBox{Text=note,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=64,Margin=new Thickness(0,0,0,6)};
                System.Windows.Automation.AutomationProperties.SetName(box,NativeLanguage.Text("Note clinique générale"));card.Children.Add(box);
                System.Windows.Controls.Button save=null;
                // save is declared first so the handler can disable it during the commit; finally
                // enables it again. The draft is a shallow copy of chart with only generalNote
                // replaced, trimmed.
                save=Button(NativeLanguage.Text("Enregistrer la note"),async()=>{save.IsEnabled=false;try{await Commit(()=>{var draft=new Dictionary<string,object>(chart);draft["generalNote"]=box.Text.Trim();return draft;},null,null);}finally{save.IsEnabled=true;}});
                save.HorizontalAlignment=HorizontalAlignment.Left;card.Children.Add(save);
            }
            var frame=new Border{Child=card,Padding=new Thickness(10),Margin=new Thickness(0,4,0,6)};frame.SetResourceReference(StyleProperty,"DashCard");return frame;
        }

        /// <summary>
        /// The dentition of the whole chart. Choosing another one saves a new version with it;
        /// edentulism is kept in the globals, and a failed save puts the previous choice back.
        /// </summary>
        private UIElement DentitionOptions()
        {
            var row=new WrapPanel{Margin=new Thickness(0,4,0,2)};
            // Edentulism overrides the stored dentition as the checked option.
            var current=Edentulous?"EDENTULOUS":dentition;
            foreach(var option in new[]{"PERMANENT","MIXED","PRIMARY","EDENTULOUS"})
            {
                var preset=option;
                // Options are disabled on a saved version.
                var choice=new RadioButton{Content=NativeLanguage.Text(preset=="PERMANENT"?"Dents permanentes":preset=="MIXED"?"Dentition mixte":preset=="PRIMARY"?"Dents de lait":"Édenté"),IsChecked=preset==current,IsEnabled=!historical,Margin=new Thickness(0,3,12,3),VerticalContentAlignment=VerticalAlignment.Center};
                choice.SetResourceReference(Control.ForegroundProperty,"PatientText");
                // Choosing the current option does nothing. Another option commits a copy of chart
                // whose globals copy sets edentulous only for EDENTULOUS, passing the option as
                // preset; a failed commit rebuilds the panel so the stored choice is checked
                // again.
                choice.Checked+=async(sender,args)=>{if(preset==current)return;if(!await Commit(()=>{var draft=new Dictionary<string,object>(chart);var globals=new Dictionary<string,object>(Map(Get(chart,"globals")));globals["edentulous"]=preset=="EDENTULOUS";draft["globals"]=globals;return draft;},preset,null))Display(false);};
                row.Children.Add(choice);
            }
            return row;
        }

        /// <summary>
        /// Draws one tooth from layered artwork: the template of its state (crown, with gum and
        /// pulp when shown, or the occlusal face), then its carious faces, filled surfaces and
        /// broken parts, and the code of its state. The arches face each other and the left side
        /// is mirrored. A capture is drawn off screen, so its code takes a fixed brush.
        /// </summary>
        private FrameworkElement Artwork(int fdi,string selection,IDictionary<string,object> tooth,bool occlusal,bool capture)
        {
            // An unknown selection draws as a base tooth.
            var choice=toothChoices.FirstOrDefault(c=>c.Default==selection)??toothChoices[1];
            var layers=new ToothLayers{Template=choice.Template,View=new Grid(),Tooth=tooth};
            if(choice.Template!="none")
            {
                // The occlusal view is one layer; the crown view stacks gum, crown and pulp in
                // that order, skipping hidden gum or pulp.
                if(occlusal)layers.AddLayer("occlusal");else{if(showGum)layers.AddLayer("gum");layers.AddLayer("crown");if(showPulp)layers.AddLayer("pulp");}
                // marks draws into the same grid; changing Template between calls picks the
                // caries, filling or broken artwork.
                var marks=new ToothLayers{Template="caries",View=layers.View,Tooth=tooth};
                // Only known face codes are drawn; other recorded values are ignored.
                foreach(var face in Keys(tooth,"caries").Where(faceKeys.Contains))marks.AddLayer(face);
                marks.Template="filling";
                foreach(var surface in Keys(tooth,"fillingSurfaces").Where(fillKeys.Contains))marks.AddLayer(surface);
                marks.Template="broken";
                var parts=new[]{"mesial","distal","incisal"};
                // Each part is passed with its index, 0 to 2, to Broken.
                for(int i=0;i<parts.Length;i++)if(layers.Broken(parts[i],i))marks.AddLayer(parts[i]);
            }
            int quadrant=fdi/10;
            // Left-side quadrants 2 and 3 are mirrored horizontally, and lower crowns flipped
            // vertically, so 36 scales by (-1,-1) and its occlusal view by (-1,1).
            layers.View.LayoutTransform=new ScaleTransform(quadrant==2||quadrant==3?-1:1,quadrant>=3&&!occlusal?-1:1);
            // Crown tiles are 72 high and occlusal tiles 44, the sizes DrawToothCapture also
            // assumes.
            var tile=new Grid{Height=occlusal?44:72};tile.Children.Add(layers.View);
            // No code is drawn for a base tooth or for a choice without a code.
            if(choice.Code.Length>0&&choice.Default!="tooth-base")
            {
                var code=new TextBlock{Text=choice.Code,FontSize=10,FontWeight=FontWeights.Bold,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=fdi<30?VerticalAlignment.Bottom:VerticalAlignment.Top};
                // A capture is not in the visual tree, so it cannot resolve the resource and takes
                // black.
                if(capture)code.Foreground=Brushes.Black;else code.SetResourceReference(TextBlock.ForegroundProperty,"PatientText");
                tile.Children.Add(code);
            }
            return tile;
        }

        /// <summary>
        /// Opens the editor of one tooth in a drawer: the tooth preview beside its observations
        /// and radiograph, and on a second tab its history across the saved versions. A
        /// historical chart opens read-only.
        /// </summary>
        private void Edit(string key,string label,int fdi,bool occlusal)
        {
            // data is the stored tooth, or an empty dictionary when the tooth has no record.
            var editor=new ToothEditor{outer=this,key=key,fdi=fdi,data=Map(Get(teeth,key)),form=new StackPanel(),Changes=new List<Action<IDictionary<string,object>>>()};
            editor.Draft=editor.Tooth;
            var labels=new ChoiceLabels{Choice=toothFields[0]};
            // Milk teeth are offered at positions 1 to 5 only.
            var filter=new MilkFilter{Labels=labels,OmitMilk=fdi%10>5};
            // Indexes of the state values that MilkFilter allows.
            var offered=Enumerable.Range(0,labels.Choice.Values.Length).Where(filter.Allowed).ToArray();
            // The tooth's default selection is passed with the offered values and labels.
            editor.Choice(labels.Choice.Field,labels.Choice.Title,offered.Select(labels.Value).ToArray(),offered.Select(labels.Name).ToArray(),DefaultSelection(fdi));
            // Adds a titled row of check boxes for the shown codes, checked from the stored
            // values, and registers a change that writes the field back.
            void Marks(string title,string field,string[] codes,string[] names,Func<int,bool> shown)
            {
                editor.form.Children.Add(PatientWorkspace.Text(NativeLanguage.Text(title),14,true));
                var row=new WrapPanel();editor.form.Children.Add(row);var boxes=new List<CheckBox>();
                for(int i=0;i<codes.Length;i++)
                {
                    // Codes that shown rejects get no box.
                    if(!shown(i))continue;
                    var box=new CheckBox{Content=NativeLanguage.Text(names[i]),Tag=codes[i],IsChecked=Keys(editor.data,field).Contains(codes[i]),IsEnabled=!historical,Margin=new Thickness(0,3,12,3)};
                    box.SetResourceReference(Control.ForegroundProperty,"PatientText");row.Children.Add(box);boxes.Add(box);
                }
                // Recorded values that the form does not offer are kept as they are.
                editor.Changes.Add(row2=>{row2[field]=Keys(editor.data,field).Where(value=>!codes.Contains(value)).Concat(boxes.Where(box=>box.IsChecked==true).Select(box=>(string)box.Tag)).ToArray();});
            }
            Marks("Faces cariées","caries",faceKeys,faceNames,editor.Face);
            // Labels come from stripping the affixes, so "tooth-palatal-fill" reads as "palatal".
            Marks("Surfaces obturées","fillingSurfaces",fillKeys,fillKeys.Select(fill=>fill.Replace("tooth-","").Replace("-fill","")).ToArray(),editor.Filling);
            // Both observations are offered on every tooth.
            Marks("Observations","mods",new[]{"inflammation","parodontal"},new[]{"Inflammation","Atteinte parodontale"},i=>true);
            editor.form.Children.Add(PatientWorkspace.Text(NativeLanguage.Text("Fractures"),14,true));
            var fractures=new WrapPanel();editor.form.Children.Add(fractures);
            foreach(var part in new[]{"Mesial","Distal","Incisal"})
            {
                // Fractures are booleans named brokenMesial, brokenDistal and brokenIncisal.
                var field="broken"+part;var box=new CheckBox{Content=NativeLanguage.Text(part.ToLowerInvariant()),IsChecked=Flag(editor.data,field,false),IsEnabled=!historical,Margin=new Thickness(0,3,12,3)};
                box.SetResourceReference(Control.ForegroundProperty,"PatientText");fractures.Children.Add(box);
                // Unchecking removes the field rather than storing false.
                editor.Changes.Add(row=>{if(box.IsChecked==true)row[field]=true;else row.Remove(field);});
            }
            // On a saved version the note can be read but not edited.
            var note=PatientWorkspace.Input(editor.form,NativeLanguage.Text("Note clinique"),Str(editor.data,"note",""),true);note.IsReadOnly=historical;
            editor.Changes.Add(new NoteChange{NoteField=note}.Apply);
            // The radiograph draft sits in the form and is passed to Commit when the tooth is
            // saved.
            editor.Radiograph=new RadiographDraft(this,key);editor.form.Children.Add(editor.Radiograph);
            editor.Viewer=new PatientChartViewer(fdi,label,occlusal,editor.form,editor.Artwork);
            // The preview follows every choice, and the radiograph view follows the file picked.
            editor.form.AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent,new SelectionChangedEventHandler(editor.ToothSelect));
            // Click events bubbling from the form's check boxes and buttons reach
            // ForegroundSelect.
            editor.form.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent,new RoutedEventHandler(editor.ForegroundSelect));
            editor.Radiograph.SelectionUpdated+=editor.Refresh;
            editor.Attach=editor.Attached;editor.Viewer.Loaded+=editor.Attach;editor.Viewer.Unloaded+=editor.Done;
            editor.Tabs=new TabControl();editor.Tabs.Items.Add(new TabItem{Header=NativeLanguage.Text("Dent"),Content=editor.Viewer});
            editor.History=new TabItem{Header=NativeLanguage.Text("Historique")};editor.Tabs.Items.Add(editor.History);
            editor.Tabs.SelectionChanged+=editor.OnSelected;
            var body=new StackPanel();body.Children.Add(editor.Tabs);
            // Only the live chart has a save button.
            if(!historical)
            {
                System.Windows.Controls.Button save=null;
                // The drawer closes only when Commit reports a saved version; otherwise it stays
                // open with the edits.
                save=Button(NativeLanguage.Text("Enregistrer la dent"),async()=>{save.IsEnabled=false;try{if(await Commit(editor.Preview,null,editor.Radiograph))PatientWorkspace.CloseDrawer(body);}finally{save.IsEnabled=true;}});
                save.HorizontalAlignment=HorizontalAlignment.Left;body.Children.Add(save);
            }
            // Opens the drawer titled with the tooth's label.
            PatientWorkspace.ShowDrawer(this,NativeLanguage.Text("Dent ")+label,body,true);
        }

    }
}
