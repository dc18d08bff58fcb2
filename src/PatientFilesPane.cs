/*
 * Builds the patient documents pane: generated clinical entries, a toolbar for writing documents
 * or importing files, and a searchable grid of archived record files. LoadAsync stores the
 * cancellation token that every later action checks, then fills both lists at the same time. The
 * document editor runs as a chain: EditDocument shows a chooser of enabled models,
 * OpenPatientModel builds a kind-specific form, and its Archive handler renders a FlowDocument,
 * turns it into a PDF, uploads it with a metadata snapshot and reloads the pane. Previews,
 * thumbnails and exports each download the file into a temporary file first and read from that
 * copy. Run keeps these user actions from overlapping.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Runtime.InteropServices;
using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks;
using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Documents; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Shapes;
namespace CyteRel.Native;
/// <summary>
/// A StackPanel that rebuilds its own children on every LoadAsync call.
/// </summary>
internal sealed class PatientFilesPane:StackPanel{
 /// <summary>
 /// lifetime is empty until LoadAsync assigns it, so actions are only meaningful after the first
 /// load; busy is the single-flight flag used by Run; files holds the archived rows kept after the
 /// context filter and is what RenderFiles draws.
 /// </summary>
 readonly PatientWorkspace workspace;readonly ClinicApi api;readonly string patientId;readonly DayProfile access;readonly Action<string> status;readonly Action expired;readonly IDictionary<string,object> context;readonly bool readOnly;CancellationToken lifetime;bool busy;readonly List<DayRow> files=new();
 /// <summary>
 /// A null context shows everything for the patient; a context restricts archived files and
 /// invoices to matching ones and tags uploads with it. readOnly hides every creating action.
 /// </summary>
 internal PatientFilesPane(PatientWorkspace workspace,ClinicApi api,string patientId,DayProfile access,Action<string> setStatus,Action expired,IDictionary<string,object> context=null,bool readOnly=false){this.workspace=workspace;this.api=api;this.patientId=patientId;this.access=access;status=setStatus;this.expired=expired;this.context=context;this.readOnly=readOnly;}
 /// <summary>
 /// Loads the practice's document catalog and drops models whose id is in its "disabled" list; a
 /// missing list counts as empty, so every catalog model stays.
 /// </summary>
 async Task EditDocument(){if(readOnly)return;var catalog=await api.RecordDocumentCatalogAsync(lifetime);var values=DocumentStudio.Map(catalog.Get("value"));var disabled=new HashSet<string>((DocumentStudio.Get(values,"disabled") as object[]??new object[0]).OfType<string>());var choices=DocumentStudio.Catalog.Where(row=>!disabled.Contains(row["id"])).ToList();var form=new System.Windows.Controls.StackPanel();
  // The full treatment-plan tile appears only without a context or when the context carries an
  // intervention id; clicking it closes this chooser before starting the plan document.
  if(context==null||PatientPaneControls.Str(context,"interventionId")!=""){var plan=workspace.SheetTile(NativeLanguage.Text("Plan de traitement complet"),"","","PatientAccent",new[]{"NoteMark"});plan.Click+=(_,__)=>{PatientWorkspace.CloseDrawer(form,null);workspace.CreateTreatmentPlanDocument(PatientPaneControls.Str(context,"interventionId"),"");};form.Children.Add(plan);}
  // Gives up with a status message only when there are no enabled models and no plan tile either.
  if(choices.Count==0&&form.Children.Count==0){status(NativeLanguage.Text("Aucun modèle de document activé pour ce cabinet."));return;}
  // GroupBy keeps groups in the order their first model appears in the catalog.
  foreach(var group in choices.GroupBy(row=>row["group"]))
  {
   // The grid adapts to its width: 620 px or more gives 3 columns, 305 to 619 gives 2, narrower
   // gives 1; for example, 400 px shows 2 columns.
   form.Children.Add(PatientPaneControls.Text(NativeLanguage.Text(group.Key),true));var panel=new UniformGrid{Columns=2};panel.SizeChanged+=(_,__)=>panel.Columns=panel.ActualWidth>=620?3:panel.ActualWidth>=305?2:1;form.Children.Add(panel);
   // Known kinds get fixed icons; any other kind uses the insurance icon when its variant is
   // "insurance", otherwise the profile icon. Each click goes through Run, so a second tile
   // clicked while one is opening is ignored. The chooser form is passed on so archiving can close
   // both drawers.
   foreach(var model in group){var (iconKey,tint)=model["kind"]switch{"medical-certificate"=>("MedicalMark","PatientFocus"),"odontogram"=>("ToothMark","PatientAccent"),"invoice"=>("InvoiceMark","PatientAccent"),"quote"=>("NoteMark","PatientWarning"),_=>model["variant"]=="insurance"?("InsuranceMark","PatientFocus"):("ProfileMark","PatientFocus")};var tile=workspace.SheetTile(NativeLanguage.Text(model["label"]),"","",tint,new[]{iconKey});tile.MinHeight=94;tile.Click+=async(_,__)=>await Run(async()=>await OpenPatientModel(model,form));panel.Children.Add(tile);}
  }
  // The chooser opens as a drawer on top of this pane.
  PatientWorkspace.ShowDrawer(this,NativeLanguage.Text("Créer un document"),form,false);
 }
 /// <summary>
 /// Builds the editor for one catalog model. item must supply "kind", "variant", "label" and "id";
 /// chooser is the drawer to close after a successful archive.
 /// </summary>
 async Task OpenPatientModel(Dictionary<string,string> item,StackPanel chooser)
 {
  // The document family decides where stored settings come from and how they are extracted, seeded
  // and resolved.
  var kind=item["kind"];var variant=item["variant"];var family=DocumentStudio.Family(kind);
  // Refuses to go on when the service returns a record whose id differs from the requested
  // patient, so a document can't be filed under the wrong person.
  var patient=DocumentStudio.Map(await api.DashboardReadAsync("patients/"+Uri.EscapeDataString(patientId),lifetime));if(DocumentStudio.Text(patient,"id","")!=patientId)throw new InvalidOperationException(NativeLanguage.Text("Le dossier patient est indisponible."));var patientName=new DayRow(patient).Name;
  // Settings are merged in layers: the family seed for this variant, then the stored snapshot over
  // it, then resolution against the practice's document defaults using the family's template
  // field.
  var snapshot=family.Extract(await api.DashboardReadAsync(family.PathFor(variant),lifetime),variant);
  var preferences=DocumentStudio.Map(new DayRow(await api.DashboardReadAsync("practice-configurations/document-defaults",lifetime)).Get("value"));
  var config=DocumentStudio.Resolve(DocumentStudio.Merge(family.seeds[variant],snapshot),preferences,family.templateField);
  // The title box starts from the configured title, falling back to the model label.
  var form=new StackPanel();form.Children.Add(PatientPaneControls.Text(patientName,true));var title=PatientPaneControls.Input(form,NativeLanguage.Text("Titre du document"),false);title.Text=StudioPaper.Title(config,item["label"]);
  // snap is the metadata uploaded with the PDF; the kind branches and Archive add fields to it
  // before the upload.
  var snap=new Dictionary<string,object>{{"patientId",patientId},{"config",config},{"locale","fr"},{"patientName",patientName}};
  // The date is written in French, such as "3 mars 2025", and the default subject is "name ·
  // date". related starts as the pane context; only the invoice branch replaces it.
  TextBox notes=null;Func<string> body=null;var related=context;var today=DateTime.Today;var day=today.ToString("d MMMM yyyy",DayLabels.French);var subject=patientName+"   ·   "+day;string reference=null;object chart=null;PatientChart.DocumentHistory history=null;DayRow selectedInvoice=null;
  // resolve is the identity function except for certificates, where it fills placeholders; Archive
  // applies it to the title for every kind.
  Func<string,string> resolve=value=>value;var path="patient/"+Uri.EscapeDataString(patientId)+"/";
  // Certificates are free text with {{ token }} placeholders that the user fills through generated
  // inputs.
  if(kind=="medical-certificate")
  {var me=new DayRow(await api.DashboardReadAsync("me",lifetime));config["doctorName"]=me.Name;
   // Default values for known tokens, such as "patient.nom" from the patient's last name and
   // "document.date" from today's French date.
   var tokens=new Dictionary<string,string>{{"patient.prenom",DocumentStudio.Text(patient,"firstName","")},{"patient.nom",DocumentStudio.Text(patient,"lastName","")},{"patient.nom_complet",patientName},{"patient.identifiant",patientId},{"patient.date_naissance",PatientPaneControls.Date(DocumentStudio.Text(patient,"birthDate",""),null)},{"patient.email",DocumentStudio.Text(patient,"email","")},{"patient.telephone",DocumentStudio.Text(patient,"phone","")},{"praticien.nom",me.Name},{"cabinet.nom",DocumentStudio.Text(config,"practiceName","")},{"cabinet.ville",DocumentStudio.Text(config,"practiceCity","")},{"document.date",day}};
   notes=PatientPaneControls.Input(form,NativeLanguage.Text("Texte du certificat"),true);notes.Text=DocumentStudio.Text(config,"body","");notes.MinHeight=140;
   var substitutions=new StackPanel();form.Children.Add(substitutions);var inputs=new Dictionary<string,TextBox>();
   // Collects the distinct placeholder names in title and body; "{{ patient.nom }}" yields
   // "patient.nom" because the pattern drops surrounding spaces and forbids nested braces.
   Action fields=()=>{var required=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<Match>(Regex.Matches(title.Text+" "+notes.Text,@"\{\{\s*([^{}]+?)\s*\}\}")),m=>m.Groups[1].Value)));
    // An input is created once per token, and only for tokens listed in CertificateFields; it is
    // prefilled from the defaults, or, for "consultation.date", from the context date. Unknown
    // tokens get no input, so Replace later reports them.
    foreach(var token in required.Where(k=>!inputs.ContainsKey(k)))if(DocumentStudio.CertificateFields.TryGetValue(token,out var label)){var panel=new StackPanel();substitutions.Children.Add(panel);var input=PatientPaneControls.Input(panel,NativeLanguage.Text(label),false);if(tokens.TryGetValue(token,out var inherited))input.Text=inherited;else if(token=="consultation.date"&&context!=null)input.Text=PatientPaneControls.Date(DocumentStudio.Text(context,"date",""),null);inputs[token]=input;}
    // Inputs whose token no longer appears in the text are hidden, not removed, so their typed
    // values survive if the token comes back.
    foreach(var entry in inputs)((StackPanel)entry.Value.Parent).Visibility=required.Contains(entry.Key)?Visibility.Visible:Visibility.Collapsed;
   };
   // Runs once for the initial text, then again on every edit of the title or body.
   fields();title.TextChanged+=(_,__)=>fields();notes.TextChanged+=(_,__)=>fields();
   // Replaces each placeholder with its trimmed input. Archiving fails with a "fill in" message
   // naming the field label, or the raw key when no label exists, if any token has no input or a
   // blank one.
   string Replace(string value)=>Regex.Replace(value,@"\{\{\s*([^{}]+?)\s*\}\}",match=>{var key=match.Groups[1].Value;if(!inputs.TryGetValue(key,out var input)||input.Text.Trim()=="")throw new InvalidOperationException(NativeLanguage.Text("Complétez le champ « ")+(DocumentStudio.CertificateFields.ContainsKey(key)?DocumentStudio.CertificateFields[key]:key)+" ».");return input.Text.Trim();});
   resolve=Replace;body=()=>resolve(notes.Text);
   // The certificate subject keeps only the parts enabled by config flags and non-blank, joined
   // with the separator; with every flag off it is empty.
   subject=string.Join("   ·   ",new[]{DocumentStudio.Flag(config,"includePatientName",false)?patientName:null,DocumentStudio.Flag(config,"includePatientBirthdate",false)?DocumentStudio.Text(patient,"birthDate",""):null,DocumentStudio.Flag(config,"includePatientCin",false)?DocumentStudio.Text(patient,"cin",""):null,DocumentStudio.Flag(config,"includeDocumentCity",false)?DocumentStudio.Text(config,"practiceCity",""):null,DocumentStudio.Flag(config,"includeDocumentDate",false)?day:null}.Where(v=>!string.IsNullOrWhiteSpace(v)));
  }
  else if(kind=="invoice")
  {
   // With a pane context, only invoices whose context, intervention or whole-plan marker match it
   // are offered.
   var invoices=DayRow.List(await api.DashboardReadAsync(path+"billing",lifetime)).Where(row=>related==null||PatientBillingPane.Matches(related,new Dictionary<string,object>{{"context",row.Get("context")},{"interventionId",row.Get("interventionId")},{"wholePlan",row.Get("wholePlan")}})).ToList();
   // Without invoices, the drawer shows a hint and no archive button. Otherwise the first invoice
   // is preselected, so selectedInvoice is never null once body can run.
   var selection=new StackPanel();form.Children.Add(selection);if(invoices.Count==0){form.Children.Add(PatientPaneControls.Text(NativeLanguage.Text("Aucune facture disponible. Créez la facture depuis la séance concernée."),false));PatientWorkspace.ShowDrawer(this,NativeLanguage.Text(item["label"]),form,false);return;}selectedInvoice=invoices[0];
   // One radio button per invoice, showing reference, act, amount and currency; checking it
   // changes which invoice body reads.
   foreach(var row in invoices){var invoiceRow=row;var choice=PatientPaneControls.Radio(selection,invoiceRow.Text("reference")+"   "+invoiceRow.Text("acte")+"   "+invoiceRow.Text("montant")+" "+invoiceRow.Text("currency"));choice.IsChecked=ReferenceEquals(invoiceRow,selectedInvoice);choice.Checked+=(_,__)=>selectedInvoice=invoiceRow;}
   // Runs at archive time. It requires a currency and falls back to "FAC-" plus the first eight id
   // characters upper-cased (id "ab12cd34ef" gives "FAC-AB12CD34"). It adopts the invoice's own
   // context when the pane has none and fills snap with one item. Archive must call it before
   // using related or snap.
   body=()=>{if(selectedInvoice.Text("currency")=="")throw new InvalidOperationException(NativeLanguage.Text("La devise de la facture est manquante."));reference=selectedInvoice.Text("reference");if(reference=="")reference="FAC-"+selectedInvoice.Id.Substring(0,Math.Min(8,selectedInvoice.Id.Length)).ToUpperInvariant();related=context??selectedInvoice.Get("context") as IDictionary<string,object>;snap["invoiceId"]=selectedInvoice.Id;snap["currency"]=selectedInvoice.Text("currency");snap["reference"]=reference;snap["items"]=new[]{new{id=1,name=selectedInvoice.Text("acte"),qty=1,price=selectedInvoice.Number("montant")}};return reference+"   ·   "+PatientPaneControls.Date(selectedInvoice.Text("date"),null)+"\n\n"+selectedInvoice.Text("acte")+"\n\nTotal   "+DayLabels.Money(selectedInvoice.Number("montant"),selectedInvoice.Text("currency"));};
  }
  else if(kind=="quote")
  {
   // A quote needs the practice currency as a three-letter upper-case code such as "EUR". Its
   // reference is "DEV-" plus nine hex characters of a new GUID, fixed while this form is open.
   var practice=new DayRow(await api.DashboardReadAsync("practices/me",lifetime));var currency=practice.Text("currency");if(!Regex.IsMatch(currency,"^[A-Z]{3}$"))throw new InvalidOperationException(NativeLanguage.Text("La devise du cabinet est manquante."));reference="DEV-"+Guid.NewGuid().ToString("N").Substring(0,9).ToUpperInvariant();
   // rows holds one reader per visible line; removing a line removes its reader, so only displayed
   // lines are read.
   var panel=new StackPanel();form.Children.Add(panel);var rows=new List<Func<Dictionary<string,object>>>();Action add=null;
   // Each line is read only at archive time. The name must be non-blank, the quantity a positive
   // integer, and the price a non-negative number where a comma may be the decimal mark ("12,50"
   // reads as 12.50); signs, spaces and thousands separators fail the parse.
   add=()=>{var row=new StackPanel();panel.Children.Add(row);var name=PatientPaneControls.Input(row,NativeLanguage.Text("Désignation"),false);var qty=PatientPaneControls.Input(row,NativeLanguage.Text("Quantité"),false);qty.Text="1";var price=PatientPaneControls.Input(row,NativeLanguage.Text("Prix unitaire (")+currency+")",false);Func<Dictionary<string,object>> read=()=>{if(name.Text.Trim()==""||!int.TryParse(qty.Text,out var count)||count<=0||!decimal.TryParse(price.Text.Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var amount)||amount<0)throw new InvalidOperationException(NativeLanguage.Text("Vérifiez la désignation, la quantité et le prix de chaque ligne."));return new(){{"name",name.Text.Trim()},{"qty",count},{"price",amount}};};rows.Add(read);PatientPaneControls.Button(row,NativeLanguage.Text("Retirer la ligne"),(_,__)=>{rows.Remove(read);panel.Children.Remove(row);});};add();PatientPaneControls.Button(form,NativeLanguage.Text("Ajouter une ligne"),(_,__)=>add());
   // Items are numbered 1..n in on-screen order. The total is the sum of quantity × price: 2 ×
   // 30.00 plus 1 × 15.50 gives 75.50.
   body=()=>{if(rows.Count==0)throw new InvalidOperationException(NativeLanguage.Text("Ajoutez une ligne au devis."));var items=rows.Select((r,index)=>{var line=r();line["id"]=index+1;return line;}).ToArray();snap["reference"]=reference;snap["currency"]=currency;snap["items"]=items;return reference+"\n\n"+string.Join("\n",items.Select(i=>i["name"]+"   ·   "+i["qty"]+" × "+DayLabels.Money((decimal)i["price"],currency)))+"\n\nTotal   "+DayLabels.Money(items.Sum(i=>(int)i["qty"]*(decimal)i["price"]),currency);};
  }
  else
  {
   // Other kinds build editable text from optional sections; with identity hidden, the subject is
   // only the date.
   var identityFields=new List<string>();if(!DocumentStudio.Flag(config,"showIdentity",true))subject=day;
   if(kind=="patient")
  {
   // Contact shows email and phone joined, skipping whichever is empty.
   var medical=new DayRow(await api.DashboardReadAsync(path+"medical",lifetime));if(DocumentStudio.Flag(config,"showContact",false))identityFields.Add(string.Join("   ·   ",new[]{DocumentStudio.Text(patient,"email",""),DocumentStudio.Text(patient,"phone","")}.Where(v=>v!="")));
   // Each enabled flag adds a section from the medical record; a missing list gives "Non
   // renseigné".
   var reads=new[]{new[]{"showMedicalHistory","antecedents","Antécédents"},new[]{"showAllergies","allergies","Allergies"}};foreach(var read in reads)if(DocumentStudio.Flag(config,read[0],false))identityFields.Add(RecordSection(read[2],DayRow.List(medical.Get(read[1])??new object[0]).Select(row=>row.Text("label"))));
   // Treatments are listed by plan title, falling back to intervention type.
   if(DocumentStudio.Flag(config,"showTreatments",false)){var heading="Traitements";var rows=DayRow.List(await api.DashboardReadAsync(path+"interventions",lifetime));identityFields.Add(RecordSection(heading,rows.Select(r=>r.Text("planTitle")!=""?r.Text("planTitle"):r.Text("type"))));}
   // Each note becomes "title — text", where text is the first non-empty of description, body or
   // content; empty parts are dropped.
   if(DocumentStudio.Flag(config,"showNotes",false)){var heading="Notes";var rows=DayRow.List(await api.DashboardReadAsync(path+"notes",lifetime));identityFields.Add(RecordSection(heading,rows.Select(r=>string.Join(" — ",new[]{r.Text("title"),new[]{"description","body","content"}.Select(r.Text).FirstOrDefault(v=>v!="")}.Where(v=>!string.IsNullOrEmpty(v))))));}
   // The documents section reads the patient's clinical items and lists each by title or, failing
   // that, type.
   if(DocumentStudio.Flag(config,"showDocuments",false)){var due=new DayRow(await api.DashboardReadAsync("patients/"+Uri.EscapeDataString(patientId)+"/clinical",lifetime));identityFields.Add(RecordSection("Documents",DayRow.List(due.Get("items")??new object[0]).Select(r=>r.Text("title")!=""?r.Text("title"):r.Text("type"))));}
   // The confidentiality footer names the data controller only when one is configured.
   if(DocumentStudio.Flag(config,"showRgpdFooter",false))identityFields.Add("Document confidentiel"+(DocumentStudio.Text(config,"dataController","")==""?"":" · "+DocumentStudio.Text(config,"dataController","")));
  }
  // The odontogram is fetched for the odontogram kind, or for any other free-text kind whose
  // config asks for it.
  if(kind=="odontogram"||DocumentStudio.Flag(config,"showOdontogram",false))
  {
   var loaded=await api.DashboardReadAsync(path+"odontogram/latest",lifetime);chart=loaded;
   // Without chart data the chart is dropped and a notice line added. For the odontogram kind with
   // explanations on (the default), the history is loaded and the chart id and version are
   // recorded in snap. Otherwise the chart stays and is drawn as arcades when rendering.
   if(DocumentStudio.Get(DocumentStudio.Map(chart),"chartData")==null){chart=null;identityFields.Add("Aucun odontogramme enregistré.");}
   else if(kind=="odontogram"&&DocumentStudio.Flag(config,"showExplanation",true))
   {
    history=await PatientChart.DocumentHistory.Load(api,patientId,chart,lifetime);
    snap["odontogramId"]=DocumentStudio.Get(DocumentStudio.Map(chart),"id");snap["odontogramVersion"]=DocumentStudio.Get(DocumentStudio.Map(chart),"version");
   }
  }
  // Each header is inserted at the front, so the final order is patientMessage, subtitle,
  // headerSubtitle, then the sections.
  foreach(var headerKey in new[]{"headerSubtitle","subtitle","patientMessage"})if(DocumentStudio.Text(config,headerKey,"")!="")identityFields.Insert(0,DocumentStudio.Text(config,headerKey,""));
   // The editable body starts as the non-empty sections separated by blank lines and is capped at
   // 50,000 characters.
   notes=PatientPaneControls.Input(form,NativeLanguage.Text("Contenu du document"),true);notes.MinHeight=160;notes.MaxLength=50000;notes.Text=string.Join("\n\n",identityFields.Where(v=>v!=""));string docBody()=>notes.Text.Trim();body=docBody;
  }
  // Stops before showing the drawer if the pane was reloaded or torn down during the fetches.
  // problem shows archive errors inside the form.
  lifetime.ThrowIfCancellationRequested();var problem=PatientPaneControls.Text("",false);form.Children.Add(problem);Button archive=null;
  // archive is assigned before the drawer opens, so it is never null when a click arrives.
  async void Archive(object _,RoutedEventArgs __)
  {
   // Disabling the button for the whole upload drops repeated clicks.
   if(!archive.IsEnabled)return;
   archive.IsEnabled=false;
   try
   {
    // body may throw validation errors (missing certificate fields, bad quote lines, missing
    // currency); these end up in problem.
    var text=body();var resolved=resolve(title.Text.Trim());
    // A title is always required; empty text is accepted only when a chart will be drawn.
    if(resolved==""||(text.Trim()==""&&chart==null))throw new InvalidOperationException(NativeLanguage.Text("Renseignez le titre et le contenu du document."));
    // Invoices and quotes get the configured note title and description appended to the stored
    // text.
    if(kind=="invoice"||kind=="quote")text+="\n"+DocumentStudio.Text(config,"note.title","")+"\n"+DocumentStudio.Text(config,"note.description","");
    FlowDocument paper;
    // Quotes and invoices have dedicated layouts; selectedInvoice is set only in the invoice
    // branch. Every other kind goes through StudioPaper, whose page callback appends either the
    // chart history or the plain arcades.
    if(kind=="quote")paper=InvoicePaper.Quote(config,resolved,patientName,day,reference,(Dictionary<string,object>[])snap["items"],(string)snap["currency"]);
    else if(selectedInvoice!=null)paper=InvoicePaper.Render(config,resolved,patientName,selectedInvoice,reference);
    else paper=StudioPaper.Render(family,config,resolved,subject,text,page=>{if(history!=null)history.Append(page);else if(chart!=null)page.Blocks.Add(new BlockUIContainer(PatientChart.DocumentArcades(chart,null)));});
    // These fields are written after body has run, so an invoice's adopted context is the one
    // stored.
    snap["title"]=resolved;snap["text"]=text;snap["date"]=today.ToString("yyyy-MM-dd");if(related!=null)snap["context"]=related;
    // The file is named after the reference when one exists, otherwise "label-yyyyMMdd.pdf"; the
    // model id and snapshot travel with it.
    using(var output=NativeRecordPdf.Create(paper)){await api.UploadRecordFileAsync(patientId,output,(reference??item["label"]+"-"+today.ToString("yyyyMMdd"))+".pdf",related,item["id"],snap,lifetime);}
    // After a successful upload, both drawers close and the pane reloads before the status is
    // shown.
    lifetime.ThrowIfCancellationRequested();PatientWorkspace.CloseDrawer(form,chooser);await LoadAsync(lifetime);status(NativeLanguage.Text("Document archivé dans le dossier patient."));
   }
   catch(UnauthorizedAccessException){expired();}
   catch(Exception error){if(!lifetime.IsCancellationRequested)problem.Text=error.Message;}
   finally{archive.IsEnabled=true;}
  }
  // Adding the button last places it under the kind-specific fields and the error line.
  archive=PatientPaneControls.Button(form,NativeLanguage.Text("Archiver le PDF"),Archive);
  PatientWorkspace.ShowDrawer(this,NativeLanguage.Text(item["label"]),form,false);
 }
 /// <summary>
 /// Formats a titled block with one entry per line; blank entries are skipped, and an empty result
 /// reads "Non renseigné", such as "Allergies\nNon renseigné".
 /// </summary>
 static string RecordSection(string title,IEnumerable<string> entries){var values=entries.Where(v=>!string.IsNullOrWhiteSpace(v)).ToArray();return title+"\n"+(values.Length==0?"Non renseigné":string.Join("\n",values));}
 /// <summary>
 /// Entry point for (re)building the pane; the token becomes the lifetime checked by every later
 /// action, and all children are rebuilt.
 /// </summary>
 public async Task LoadAsync(CancellationToken token)
 {
  // Without the CLINICAL_MANAGE permission, only a notice is shown.
  lifetime=token;Children.Clear();if(!access.Can("CLINICAL_MANAGE")){Children.Add(PatientPaneControls.Text(NativeLanguage.Text("Vous n’avez pas accès aux documents cliniques."),false));return;}
  // refresh reloads the clinical list into the same panel and is handed to the writing and consent
  // actions so they can update it afterwards.
  var clinical=new System.Windows.Controls.StackPanel();var archived=new System.Windows.Controls.StackPanel();Func<Task> refresh=()=>workspace.LoadClinicalEntries(clinical,"documents",context,readOnly,true);
  if(!readOnly)
  {
   var actions=new WrapPanel();Children.Add(actions);
   // The prescription button takes the primary styling. The plan PDF follows the same context rule
   // as the chooser tile, and consent linking is offered only without a context. The "more" button
   // opens its context menu below itself on a plain click.
   var prescription=PatientPaneControls.Button(actions,NativeLanguage.Text("Rédiger une ordonnance"),(_,__)=>workspace.WriteClinicalDocument("prescription",context,refresh));prescription.SetResourceReference(ContentControl.ContentTemplateProperty,"PrimaryActionLabel");prescription.SetResourceReference(Control.BackgroundProperty,"PatientPrimary");prescription.SetResourceReference(Control.ForegroundProperty,"PatientOnPrimary");PatientPaneControls.Button(actions,NativeLanguage.Text("Créer un document"),async(_,__)=>await Run(EditDocument));if(context==null||PatientPaneControls.Str(context,"interventionId")!="")PatientPaneControls.Button(actions,NativeLanguage.Text("PDF du plan complet"),(_,__)=>workspace.CreateTreatmentPlanDocument(PatientPaneControls.Str(context,"interventionId"),""));var menu=new System.Windows.Controls.ContextMenu();var imports=new System.Windows.Controls.MenuItem{Header=NativeLanguage.Text("Importer des fichiers…")};imports.Click+=async(_,__)=>await Run(Import);menu.Items.Add(imports);if(context==null){var consent=new System.Windows.Controls.MenuItem{Header=NativeLanguage.Text("Lier un consentement à un plan…")};consent.Click+=(_,__)=>workspace.ChooseConsentPlan(refresh);menu.Items.Add(consent);}var more=PatientPaneControls.Button(actions,NativeLanguage.Text("⋯ Actions"),(_,__)=>menu.IsOpen=true);AutomationProperties.SetName(more,NativeLanguage.Text("Actions sur les documents"));more.ContextMenu=menu;menu.PlacementTarget=more;menu.Placement=PlacementMode.Bottom;
  }
  // Both lists load at the same time; LoadFiles handles its own errors, so a file failure doesn't
  // stop the clinical list.
  Children.Add(clinical);Children.Add(archived);await Task.WhenAll(workspace.LoadClinicalEntries(clinical,"documents",context,readOnly,false),LoadFiles(archived,token));
 }
 async Task LoadFiles(StackPanel archived,CancellationToken token)
 {
  try{
   // Replaces the cached rows only after a successful, uncancelled fetch, keeping those whose
   // context matches the pane's.
   var values=await api.RecordFilesAsync(patientId,token);token.ThrowIfCancellationRequested();files.Clear();files.AddRange(values.Where(f=>context==null||PatientPaneControls.Matches(context,f.Get("context") as IDictionary<string,object>)));RenderFiles(archived);
  }catch(OperationCanceledException){if(!token.IsCancellationRequested)status(NativeLanguage.Text("Le service local met trop de temps à répondre."));}
  catch(UnauthorizedAccessException){expired();}
  catch(Exception error){if(!token.IsCancellationRequested){archived.Children.Add(PatientPaneControls.Text(NativeLanguage.Text("Chargement des fichiers impossible."),false));PatientPaneControls.Button(archived,NativeLanguage.Text("Réessayer"),async(_,__)=>await LoadAsync(token));status(error.Message);}}
 }
 /// <summary>
 /// Redraws the archived section from files; the search box is created only when there is something
 /// to search.
 /// </summary>
 void RenderFiles(StackPanel archived)
 {
  archived.Children.Clear();
  if(files.Count==0){archived.Children.Add(PatientPaneControls.Text(NativeLanguage.Text("Aucun fichier archivé."),true));return;}
  var search=PatientPaneControls.Input(archived,NativeLanguage.Text("Rechercher un fichier archivé"),false);var entries=new WrapPanel();archived.Children.Add(entries);
  foreach(var item in files)
  {
   // Each card gets a thumbnail control that reads through ReadThumbnail with the pane's lifetime.
   var row=item;var preview=new PatientFileThumbnail(ct=>ReadThumbnail(api,patientId,row,ct),lifetime,expired);
   // Opening a card goes through Run, so only one preview opens at a time.
   entries.Children.Add(DocumentCard(row.Text("name"),PatientPaneControls.Date(row.Text("createdAt"),NativeLanguage.Culture),preview,async()=>await Run(()=>PreviewRecordFile(this,api,patientId,row,lifetime,status))));
  }
  var empty=PatientPaneControls.Text("Aucun résultat.",true);empty.Visibility=Visibility.Collapsed;archived.Children.Add(empty);
  // Matches the search text as a case-insensitive substring of each card's automation name, which
  // DocumentCard sets to the file name. Empty text matches every card; the "no result" line
  // appears only when nothing matches.
  search.TextChanged+=(_,__)=>{var any=false;foreach(Button button in entries.Children){var visible=(AutomationProperties.GetName(button)??"").IndexOf(search.Text,StringComparison.CurrentCultureIgnoreCase)>=0;button.Visibility=visible?Visibility.Visible:Visibility.Collapsed;any|=visible;}empty.Visibility=any?Visibility.Collapsed:Visibility.Visible;};
 }
 /// <summary>
 /// Runs one user action at a time and turns its failures into status messages or session expiry.
 /// </summary>
 async Task Run(Func<Task> operation)
 {
  // Calls made while another action runs, or after the lifetime ends, are dropped rather than
  // queued.
  if(busy||lifetime.IsCancellationRequested)return;busy=true;
  // A cancellation while the lifetime is still live means the service timed out.
  try{await operation();}catch(OperationCanceledException){if(!lifetime.IsCancellationRequested)status(NativeLanguage.Text("Le service local met trop de temps à répondre."));}catch(UnauthorizedAccessException){expired();}catch(Exception error){status(error.Message);}finally{busy=false;}
 }
 async Task Import()
 {
  // Files are uploaded with the pane context but no model id or snapshot.
  if(readOnly)return;var dialog=new Microsoft.Win32.OpenFileDialog{Title=NativeLanguage.Text("Importer dans le dossier patient"),Multiselect=true,CheckFileExists=true};if(dialog.ShowDialog(Window.GetWindow(this))!=true)return;
  var failures=new List<string>();var imported=0;
  foreach(var path in dialog.FileNames)
  {
   lifetime.ThrowIfCancellationRequested();
   // A failing file is only listed and the loop goes on; expired sessions and cancellations are
   // rethrown and end the import for Run to handle.
   try{using(var stream=File.OpenRead(path))await api.UploadRecordFileAsync(patientId,stream,System.IO.Path.GetFileName(path),context,null,null,lifetime);imported++;}
   catch(UnauthorizedAccessException){throw;}catch(OperationCanceledException){throw;}catch(Exception){failures.Add(System.IO.Path.GetFileName(path));}
  }
  // The pane reloads even after partial failure; the status reads, for example, "2 document(s)
  // importé(s). Échec : scan.tif".
  await LoadAsync(lifetime);status(imported+NativeLanguage.Text(" document(s) importé(s).")+(failures.Count==0?"":" Échec : "+string.Join(", ",failures)));
 }
 /// <summary>
 /// Shows one archived file in a drawer with a save-copy button; also usable from other panes
 /// through origin.
 /// </summary>
 internal static async Task PreviewRecordFile(FrameworkElement origin,ClinicApi api,string patientId,DayRow file,CancellationToken lifetime,Action<string> status)
 {
  var owner=PatientWorkspace.Owner(origin);if(owner==null||lifetime.IsCancellationRequested)return;var form=new StackPanel();var toolbar=new WrapPanel{VerticalAlignment=VerticalAlignment.Center};form.Children.Add(toolbar);var message=PatientPaneControls.Text("",false);form.Children.Add(message);
  Button export=null;
  // Export errors go to the owner window's failure handling, not to the drawer message.
  async void SaveCopy(object _,RoutedEventArgs __)
  {
   if(!export.IsEnabled||lifetime.IsCancellationRequested)return;export.IsEnabled=false;
   try{await Export(api,patientId,file,form,lifetime,status);}
   catch(Exception error){if(!lifetime.IsCancellationRequested)owner.Fail(error);}finally{export.IsEnabled=true;}
  }
  export=PatientPaneControls.Button(toolbar,NativeLanguage.Text("Enregistrer une copie"),SaveCopy);
  var mime=file.Text("mimeType");
  // Types other than images, text, PDF and DICOM (case-sensitive check) get only the export button
  // and a hint.
  if(!mime.StartsWith("image/",StringComparison.Ordinal)&&!mime.StartsWith("text/",StringComparison.Ordinal)&&mime!="application/pdf"&&mime!="application/dicom"){message.Text=NativeLanguage.Text("Ce format peut être consulté avec une application Windows après l’enregistrement d’une copie.");PatientWorkspace.ShowDrawer(origin,file.Text("name"),form,false);return;}
  message.Text=NativeLanguage.Text("Chargement de l’aperçu…");PatientWorkspace.ShowDrawer(origin,file.Text("name"),form,false);
  // Closing the drawer cancels the download or rendering and releases the temporary file.
  var request=CancellationTokenSource.CreateLinkedTokenSource(lifetime);var ct=request.Token;string path=null;FileStream temp=null;form.Unloaded+=(_,__)=>{request.Cancel();request.Dispose();temp?.Dispose();};
  try
  {
   path=System.IO.Path.Combine(System.IO.Path.GetTempPath(),Guid.NewGuid().ToString("N")+".tmp");
   // DeleteOnClose removes the temporary file when the stream is disposed, so no copy of the
   // record outlives the preview.
   temp=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read|FileShare.Write|FileShare.Delete,80*1024,FileOptions.Asynchronous|FileOptions.DeleteOnClose);
   // The whole file is copied and flushed before any decoding starts.
   await api.CopyRecordFileAsync(patientId,file.Id,temp,ct);await temp.FlushAsync(ct);ct.ThrowIfCancellationRequested();
   temp.Position=0;if(mime=="application/pdf")
    await PreviewPdf(form,toolbar,temp,ct);
   else if(mime.StartsWith("text/",StringComparison.Ordinal))
   {
    // The reader detects a byte-order mark, otherwise uses UTF-8, and leaves temp open for the
    // finally block.
    using(var reader=new StreamReader(temp,Encoding.UTF8,true,4096,true))
    {
     // Reads at most 30,000 characters; a longer file shows a truncation note after the text.
     var characters=new char[30000];var read=await reader.ReadBlockAsync(characters,0,characters.Length);
     ct.ThrowIfCancellationRequested();form.Children.Add(PatientPaneControls.Text(new string(characters,0,read),false));
     if(!reader.EndOfStream)form.Children.Add(PatientPaneControls.Text(NativeLanguage.Text("Aperçu limité aux 30 000 premiers caractères."),true));
    }
   }
   else if(mime=="application/dicom")
   {
    // When the DICOM data cannot be decoded, the drawer keeps only the hint and the export button.
    var bitmap=NativeRecordDicom.Read(temp);if(bitmap==null){message.Text=NativeLanguage.Text("Le codage de cette image requiert un lecteur DICOM. Vous pouvez enregistrer une copie.");return;}
    form.Children.Add(new Image{Source=bitmap,Stretch=Stretch.Uniform,MaxHeight=650});
   }
   else form.Children.Add(new Image{Source=DecodeImage(temp),Stretch=Stretch.Uniform,MaxHeight=650});
   // Clears the loading message only once the preview was added.
   message.Text="";
  }catch(OperationCanceledException){if(!ct.IsCancellationRequested)message.Text=NativeLanguage.Text("Le service local met trop de temps à répondre.");}
  catch(UnauthorizedAccessException error){if(!ct.IsCancellationRequested)owner.Fail(error);}
  catch(Exception){if(!ct.IsCancellationRequested)message.Text=NativeLanguage.Text("Aperçu indisponible pour ce fichier. Vous pouvez enregistrer une copie.");}
  finally{temp?.Dispose();}
 }
 /// <summary>
 /// Decodes an image scaled to width pixels, fully loaded and frozen so the stream can be closed
 /// and the bitmap used from any thread. Disposing the BufferedStream also closes data.
 /// </summary>
 internal static BitmapImage DecodeImage(Stream data,int width=1200)
 {
  using(var buffered=new BufferedStream(data)){var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=width;image.StreamSource=buffered;image.EndInit();image.Freeze();return image;}
 }
 /// <summary>
 /// Builds an icon-only arrow button; the label becomes its tooltip and automation name, since the
 /// content is just a shape.
 /// </summary>
 static Button PageArrow(Panel toolbar,bool forward,RoutedEventHandler click)
 {
  var label=forward?NativeLanguage.Text("Page suivante"):NativeLanguage.Text("Page précédente");var button=PatientPaneControls.Button(toolbar,label,click);
  var path=new System.Windows.Shapes.Path{Data=Geometry.Parse(forward?"M2,8 H15 M9,2 L15,8 L9,14":"M15,8 H2 M8,2 L2,8 L8,14"),Width=16,Height=16,Stretch=Stretch.Uniform,StrokeThickness=1.8,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round};
  // The stroke is bound to the button's Foreground, so the arrow follows style and disabled-state
  // colours.
  path.SetBinding(Shape.StrokeProperty,new System.Windows.Data.Binding("Foreground"){Source=button});button.Content=path;
  button.MinWidth=button.MinHeight=36;button.Padding=new Thickness(8);button.ToolTip=label;AutomationProperties.SetName(button,label);return button;
 }
 /// <summary>
 /// Renders one PDF page at a time with previous and next arrows in the toolbar; the renderer lives
 /// until host unloads.
 /// </summary>
 static async Task PreviewPdf(StackPanel host,Panel toolbar,Stream data,CancellationToken token)
 {
  var renderer=new PatientPdfPreview();
  {
   host.Unloaded+=(_,__)=>renderer.Dispose();
   // If opening fails, the renderer is disposed here; a PDF with zero pages throws so the caller
   // shows its "preview unavailable" message.
   try{await renderer.OpenAsync(data,token);}catch{renderer.Dispose();throw;}
   uint count=renderer.PageCount;if(count==0)throw new InvalidDataException();
   var canvas=new Image{Stretch=Stretch.Uniform,MaxHeight=900};var pages=new StackPanel{Orientation=Orientation.Horizontal};toolbar.Children.Add(pages);var label=PatientPaneControls.Text("",false);uint index=0;bool rendering=false;Button prev=null,next=null;
   // Renders the current index. Arrows are disabled during rendering and then re-enabled from the
   // bounds: with 3 pages, index 0 leaves only "next" enabled and index 2 only "previous".
   async Task Render()
   {
    if(rendering||token.IsCancellationRequested)return;rendering=true;prev.IsEnabled=next.IsEnabled=false;
    // On success the label reads, for example, "Page 1 sur 3"; a failed page clears the image
    // instead of ending the preview.
    try{var rendered=await renderer.PageAsync(index,token);token.ThrowIfCancellationRequested();using(var stream=new MemoryStream(rendered))canvas.Source=DecodeImage(stream);label.Text=string.Format(NativeLanguage.Text("Page {0} sur {1}"),index+1,count);}
    catch(Exception){if(!token.IsCancellationRequested){canvas.Source=null;label.Text=NativeLanguage.Text("Cette page ne peut pas être affichée.");}}
    finally{rendering=false;prev.IsEnabled=index!=0;next.IsEnabled=index+1<count;}
   }
   // The index changes only when no render is running and the new page exists.
   prev=PageArrow(pages,false,async(_,__)=>{if(!rendering&&index>0){index--;await Render();}});next=PageArrow(pages,true,async(_,__)=>{if(!rendering&&index+1<count){index++;await Render();}});
   // A polite live region lets screen readers announce each page change.
   label.VerticalAlignment=VerticalAlignment.Center;label.Margin=new Thickness(2,0,0,3);AutomationProperties.SetLiveSetting(label,AutomationLiveSetting.Polite);toolbar.Children.Add(label);host.Children.Add(canvas);await Render();
  }
 }
 /// <summary>
 /// Saves a copy of a record file chosen through a save dialog.
 /// </summary>
 internal static async Task Export(ClinicApi api,string patientId,DayRow file,FrameworkElement owner,CancellationToken lifetime,Action<string> status)
 {
  var dialog=new Microsoft.Win32.SaveFileDialog{Title=NativeLanguage.Text("Enregistrer une copie"),FileName=System.IO.Path.GetFileName(file.Text("name")),OverwritePrompt=true};if(dialog.ShowDialog(Window.GetWindow(owner))!=true)return;
  // The temporary file sits in the destination folder, so the final Replace or Move stays on one
  // volume; a dot prefix and a GUID avoid name clashes.
  var destination=dialog.FileName;var temp=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(destination),"."+Guid.NewGuid().ToString("N")+".tmp");
  try
  {
   using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,80*1024,true))await api.CopyRecordFileAsync(patientId,file.Id,stream,lifetime);
   // The destination is touched only after the full copy is written; an existing file is replaced
   // without a backup. Any leftover temporary file is deleted afterwards.
   lifetime.ThrowIfCancellationRequested();if(File.Exists(destination))File.Replace(temp,destination,null);else File.Move(temp,destination);status(NativeLanguage.Text("Copie enregistrée."));
  }
  finally{if(File.Exists(temp))File.Delete(temp);}
 }
 /// <summary>
 /// The text of an e-mail about to go out: to whom, from which delivery, and each piece by name.
 /// </summary>
 internal static string DeliveryPreview(string delivery,string recipient,IEnumerable<(string Kind,string Name)> documents)
 {
  // The session line takes the text between the first and second "?" of delivery; without a "?",
  // it shows only its label.
  var lines=new List<string>{NativeLanguage.Text("Aperçu de l’envoi"),NativeLanguage.Text("Destinataire : ")+recipient,NativeLanguage.Text("Séance : ")+delivery.Split('?').Skip(1).FirstOrDefault(),NativeLanguage.Text("Pièces jointes :")};
  lines.AddRange(documents.Select(document=>"• "+document.Name));return string.Join("\n",lines);
 }
 internal static Button DocumentCard(string title,string subtitle,FrameworkElement preview,Action open)
 {
  // The card's automation name is the title, which the archive search relies on; long names are
  // trimmed with an ellipsis.
  var card=new StackPanel();var frame=new Border{Height=144,Padding=new Thickness(6),CornerRadius=new CornerRadius(6),Child=preview};frame.SetResourceReference(Border.BackgroundProperty,"PatientSubtle");card.Children.Add(frame);var name=PatientWorkspace.Text(title,14,true);name.TextWrapping=TextWrapping.NoWrap;name.TextTrimming=TextTrimming.CharacterEllipsis;name.Margin=new Thickness(3,7,3,1);card.Children.Add(name);var date=PatientWorkspace.Text(subtitle,12,false);date.SetResourceReference(TextBlock.ForegroundProperty,"PatientMuted");date.Margin=new Thickness(3,0,3,2);card.Children.Add(date);var b=PatientWorkspace.ActionButton(title,open);b.SetResourceReference(StyleProperty,"DashButton");b.Width=184;b.Padding=new Thickness(6);b.Margin=new Thickness(0,3,8,6);b.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;b.Content=card;b.ToolTip=title;AutomationProperties.SetName(b,title);return b;
 }
 internal static BitmapSource PageThumbnail(FlowDocument document)
 {
  // Draws the first page on a white background at 220 px wide, keeping its proportions: an 800 ×
  // 1130 page gives a height of ceil(220 × 1130 / 800) = 311 px.
  var paginator=((IDocumentPaginatorSource)document).DocumentPaginator;using(var page=paginator.GetPage(0)){const double width=220;int height=(int)Math.Ceiling(width*page.Size.Height/page.Size.Width);var visual=new DrawingVisual();using(var context=visual.RenderOpen()){context.DrawRectangle(System.Windows.Media.Brushes.White,null,new Rect(0,0,width,height));context.PushTransform(new ScaleTransform(width/page.Size.Width,height/page.Size.Height));var bounds=new Rect(page.Size);context.DrawRectangle(new VisualBrush(page.Visual){ViewboxUnits=BrushMappingMode.Absolute,Viewbox=bounds},null,bounds);context.Pop();}var bitmap=new RenderTargetBitmap(220,height,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);bitmap.Freeze();return bitmap;}
 }
 internal static async Task<BitmapSource> ReadThumbnail(ClinicApi api,string patientId,DayRow file,CancellationToken token)
 {
  // Images are always attempted; PDF and DICOM only up to 52,428,800 bytes (50 MiB); every other
  // type returns null without downloading.
  var mime=file.Text("mimeType");var image=mime.StartsWith("image/",StringComparison.OrdinalIgnoreCase);if(!image&&(file.Number("size")>52428800m||(mime!="application/pdf"&&mime!="application/dicom")))return null;
  var temp=System.IO.Path.Combine(System.IO.Path.GetTempPath(),Guid.NewGuid().ToString("N")+".tmp");
  // Works off the UI thread after the awaits, which the frozen results allow. PDFs use their first
  // page; DICOM images are scaled so the longer side is at most 320 px, never enlarged: 2000 ×
  // 1500 becomes 320 × 240.
  using(var data=new FileStream(temp,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Delete,80*1024,FileOptions.Asynchronous|FileOptions.DeleteOnClose)){await api.CopyRecordFileAsync(patientId,file.Id,data,token).ConfigureAwait(false);data.Position=0;token.ThrowIfCancellationRequested();if(image)return DecodeImage(data,320);if(mime=="application/pdf"){using(var renderer=new PatientPdfPreview()){await renderer.OpenAsync(data,token).ConfigureAwait(false);using(var stream=new MemoryStream(await renderer.PageAsync(0,token).ConfigureAwait(false)))return DecodeImage(stream,320);}}var source=NativeRecordDicom.Read(data);if(source==null)return null;double factor=Math.Min(1,320d/Math.Max(source.PixelHeight,source.PixelWidth));var thumbnail=new TransformedBitmap(source,new ScaleTransform(factor,factor));var writable=new WriteableBitmap(thumbnail);writable.Freeze();return writable;}
 }
}
