/*
 * Section editors for the patient workspace: a list-and-entry editor for insurance, notes and
 * medical sections, a message composer over the patient's contact channels, and a printable
 * clinical sheet. The list editor reads the section once, keeps a serialized snapshot, and passes
 * a persist callback to the entry editor in the scope classes. That callback rereads the section
 * and refuses to write if anything changed since opening. The composer picks its channels from the
 * contact-center configuration and the patient's stored email and phone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CyteRel.Native {
  public partial class PatientWorkspace : UserControl {
    /// <summary>
    /// Fills the list with a section's entries, or, when editing is set, opens the entry editor
    /// straight away for the opened entry or a new one.
    /// </summary>
    async Task InsuranceEditor(string section, StackPanel list, CancellationToken token, bool editing=false, IDictionary<string,object> opened=null){
      // The section decides the keys and where the list is stored, as in EditCollection; the
      // scope classes hold the entry editor.
      var insurance=section=="insurance";var notes=section=="notes";var medical=!insurance&&!notes;
      var keys=insurance?new[]{"provider","policyNumber","coverage","expiry","notes"}:notes?new[]{"title","description"}:new[]{"label","status","since","note"};
      var collection=new CollectionScope{insurance=insurance,notes=notes,medical=medical,keys=keys,labels=insurance?new[]{"Organisme","N° de contrat","Couverture","Échéance (AAAA-MM-JJ)","Notes"}:notes?new[]{"Titre de la note","Contenu"}:new[]{"Libellé","Statut","Depuis","Note"},path=PatientPath(medical?"medical":section),workspace=this,section=section};
      var path=collection.path;var medicalKeys=collection.keys;var medicalLabels=collection.labels;var scope=new CollectionScope.RecordScope{collection=collection,token=token};
      IDictionary<string,object> medicalData;Dictionary<IDictionary<string,object>,string> legacyLabels;IList<IDictionary<string,object>> records;
      // Both converters set legacyLabels on the shared scope before each call, so ToRecord and
      // ToStored work against the map built for this load.
      IDictionary<string,object> FieldList(object item,string[] fieldKeys,string[] fieldLabels){scope.legacyLabels=legacyLabels;return scope.ToRecord(item);}
      object RestoreLegacyFields(IDictionary<string,object> row){scope.legacyLabels=legacyLabels;return scope.ToStored(row);}
      // Points the shared scope at the current rows, persist callback and token before Edit, so
      // the entry editor saves through the snapshot check below.
      void DentalSheetEditor(StackPanel host,IList<IDictionary<string,object>> rows,IDictionary<string,object> item,Func<IList<IDictionary<string,object>>,Task> save,CancellationToken cancel){scope.records=rows;scope.persist=save;scope.token=cancel;scope.legacyLabels=legacyLabels;scope.Edit(item);}
      // Closes the panel and reopens the patient, which reloads every section.
      void Refresh(){Dismiss();OpenPatient(patientId);}
      // Only medical sections go through MedicalFields; the others read the path's content
      // directly as a list through ListOf.
      var current=await api.DashboardReadAsync(path,token);medicalData=medical?MedicalFields(current):new Dictionary<string,object>();legacyLabels=new Dictionary<IDictionary<string,object>,string>();
      // Medical entries are converted to records keyed by the section's keys, for example "label",
      // "status", "since" and "note".
      records=medical?MedicalEntries(medicalData,section).Select(item=>FieldList(item,medicalKeys,medicalLabels)).ToList():ListOf(current);
      // The snapshot is the serialized form of the whole document as first read, so a change
      // anywhere under the path, not only in this list, counts as a conflict.
      var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();var snapshot=serializer.Serialize(current);
      Func<IList<IDictionary<string,object>>,Task> persist=async updated=>{
        var latest=await api.DashboardReadAsync(path,token);
        // Another change since opening stops the save with a message asking to reopen the panel;
        // nothing is written.
        if(serializer.Serialize(latest)!=snapshot)throw new InvalidOperationException(NativeLanguage.Text("Ce dossier a changé. Rouvrez le panneau avant d’enregistrer."));
        object body=updated;
        // Medical data is one shared object, so the write posts a copy of all of it with only this
        // section's array replaced, each row converted back through ToStored.
        if(medical){var next=new Dictionary<string,object>(medicalData);next[section]=updated.Select<IDictionary<string,object>,object>(RestoreLegacyFields).ToArray();body=next;}
        await api.DashboardWriteAsync(HttpMethod.Post,path,body,token);
      };Action<IDictionary<string,object>> edit=item=>DentalSheetEditor(list,records,item,persist,token);
      // Notes are shown by ShowNotesList; the add button and per-entry summary lines below apply
      // only to insurance and medical sections.
      if(notes)ShowNotesList(list,records,edit);else{
      var add=ActionButton(NativeLanguage.Text("Ajouter"),()=>edit(null));add.HorizontalAlignment=HorizontalAlignment.Left;
      // An empty medical section becomes a centred empty-state page as tall as the sheet's scroll
      // viewport, with the add button under a section-specific message. The early return also
      // means the editing step at the end is not reached in that case.
      if(medical){add.SetResourceReference(Control.BackgroundProperty,"PatientPrimary");add.SetResourceReference(Control.BorderBrushProperty,"PatientPrimary");add.SetResourceReference(ContentControl.ContentTemplateProperty,"PrimaryActionLabel");add.MinWidth=124;add.MinHeight=44;add.HorizontalContentAlignment=HorizontalAlignment.Center;if(records.Count==0){var label=section=="allergies"?NativeLanguage.Text("Aucune allergie renseignée."):section=="habits"?NativeLanguage.Text("Aucune habitude renseignée."):section=="exams"?NativeLanguage.Text("Aucun examen renseigné."):NativeLanguage.Text("Aucun antécédent renseigné.");var title=Text(label,16);title.TextAlignment=TextAlignment.Center;title.SetResourceReference(TextBlock.ForegroundProperty,"PatientMuted");var empty=new StackPanel{VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center};empty.Children.Add(title);add.HorizontalAlignment=HorizontalAlignment.Center;add.Margin=new Thickness(0,12,0,0);empty.Children.Add(add);var page=new Grid();page.SetBinding(FrameworkElement.MinHeightProperty,new System.Windows.Data.Binding("ViewportHeight"){Source=SheetScroll});page.Children.Add(empty);list.Children.Add(page);return;}}
      list.Children.Add(add);
      if(records.Count==0)list.Children.Add(Text(NativeLanguage.Text("Aucun élément enregistré.")));
      // Each entry is a button labelled with its first key's value, followed by a line of its
      // other non-empty fields joined by " · ". For example, an insurer with an empty policy
      // number shows only the coverage, expiry and notes values.
      foreach(var record in records){list.Children.Add(ActionButton(Field(record,keys[0]),()=>edit(record)));var done=string.Join(" · ",keys.Skip(1).Select(key=>Field(record,key)).Where(v=>v.Length>0));if(done.Length>0)list.Children.Add(Text(done));}
      // With no insurance entries and the PATIENT_MANAGE right, two buttons record the status as
      // uninsured or to be confirmed, then reload the patient.
      if(insurance&&records.Count==0&&access.Can("PATIENT_MANAGE"))foreach(var kind in new[]{"uninsured","unknown"}){
        Func<Task> save=async()=>await api.DashboardWriteAsync(HttpMethod.Post,PatientPath("insurance-status"),new{status=kind},token);
        Submit(list,kind=="unknown"?NativeLanguage.Text("Indiquer « À confirmer »"):NativeLanguage.Text("Indiquer « Non assuré »"),save,()=>Refresh());
      }
      }
      // Opened for one entry, the list's editor comes up for it at once: the entry is found again
      // in the fresh list by its id, or by its fields when it has none; null starts a new entry.
      if(editing)edit(opened==null?null:records.FirstOrDefault(row=>Field(opened,"id")!=""?Field(row,"id")==Field(opened,"id"):keys.All(key=>Field(row,key)==Field(opened,key))));
    }

    /// <summary>
    /// Builds a form that sends one message to the patient by email, SMS or WhatsApp, limited to
    /// channels that are both enabled and have a stored address.
    /// </summary>
    async Task EmailEditor(StackPanel form,CancellationToken token){
      var contact=new DayRow(await api.DashboardReadAsync("contact-center/patients/"+Uri.EscapeDataString(patientId),token));
      // The record read must belong to the open patient; otherwise the form is not built.
      if(contact.Id!=patientId)throw new InvalidOperationException(NativeLanguage.Text("Coordonnées du patient indisponibles."));
      var config=new DayRow(await api.DashboardReadAsync("contact-center/channels",token)).Child("channels");
      var channels=new List<string>();
      if(config!=null&&Equals(config.Get("email"),true)&&!string.IsNullOrWhiteSpace(contact.Text("email")))channels.Add("E-mail");
      // SMS and WhatsApp both need a stored phone number, and each needs its own enabled flag.
      if(config!=null&&!string.IsNullOrWhiteSpace(contact.Text("phone"))){ if(Equals(config.Get("sms"),true))channels.Add("SMS"); if(Equals(config.Get("whatsapp"),true))channels.Add("WhatsApp"); }
      if(channels.Count==0){form.Children.Add(Text(NativeLanguage.Text("Aucun canal configuré pour les coordonnées de ce patient.")));return;}
      var channel=Select(form,NativeLanguage.Text("Canal"),channels.ToArray());var recipient=Text("");form.Children.Add(recipient);var subject=Input(form,NativeLanguage.Text("Objet (e-mail)"),"");var message=Input(form,NativeLanguage.Text("Message"),"",true);var consent=new CheckBox{Content=NativeLanguage.Text("Le patient a accepté de recevoir ce message."),Margin=new Thickness(0,8,0,4)};form.Children.Add(consent);
      // Runs on every channel change. It fills the recipient, enables the subject only for email,
      // and shows consent only for SMS or WhatsApp, always unchecked again. Length limits are
      // 20000 for email, 480 for SMS and 1600 for WhatsApp.
      Action update=()=>{bool email=(string)channel.SelectedItem=="E-mail";recipient.Text=email?contact.Text("email"):contact.Text("phone");subject.IsEnabled=email;consent.Visibility=DashboardView.Show(!email);consent.IsChecked=false;message.MaxLength=email?20000:(string)channel.SelectedItem=="SMS"?480:1600;};
      channel.SelectionChanged+=(sender,e)=>update();update();
      // One id is made per opened form, so each send from the same form carries the same
      // requestId.
      var requestId=Guid.NewGuid().ToString();
      Func<Task> save=async()=>{
        var body=message.Text.Trim();
        if(body.Length==0)throw new InvalidOperationException(NativeLanguage.Text("Saisissez un message."));
        if((string)channel.SelectedItem=="E-mail"){
          if(subject.Text.Trim().Length==0)throw new InvalidOperationException(NativeLanguage.Text("Renseignez l’objet de l’e-mail."));
          // The text is HTML-encoded and its line breaks become <br/> inside one paragraph. The
          // send counts as done only when the response reports exactly one sent and no failures.
          var response=new DayRow(await api.DashboardWriteAsync(HttpMethod.Post,"messages/email",new{to=new[]{recipient.Text},subject=subject.Text.Trim(),html="<p>"+System.Net.WebUtility.HtmlEncode(body).Replace("\n","<br/>")+"</p>",consent=true},token));if(response.Number("sent")!=1||response.Number("failed")>0)throw new InvalidOperationException(NativeLanguage.Text("L’envoi de l’e-mail n’a pas été confirmé."));
        } else {
          if(consent.IsChecked!=true)throw new InvalidOperationException(NativeLanguage.Text("Confirmez le consentement du patient."));
          // The phone is reduced to digits and plus signs, so "+33 6 12-34" is sent as "+3361234".
          await api.DashboardWriteAsync(HttpMethod.Post,"contact-center/messages",new{channel=(string)channel.SelectedItem=="SMS"?"sms":"whatsapp",to=System.Text.RegularExpressions.Regex.Replace(recipient.Text,"[^+\\d]",""),body,patientId,consent=true,smsOptOutAppended=true,requestId},token);
        }
      };
      Submit(form,NativeLanguage.Text("Envoyer"),save,CancelSheet);
    }

    /// <summary>
    /// Adds one ActionButton to the panel's children.
    /// </summary>
    static void AddActionButton(Panel panel,string label,Action action){panel.Children.Add(ActionButton(label,action));}

    /// <summary>
    /// Shows the patient's details read-only and offers to print them on a document in the
    /// practice's style.
    /// </summary>
    async Task clinicalActionSheet(StackPanel panel,CancellationToken token) {
      var info = await api.ReadPatientAsync(patientId, token);
      var settings = await DocumentStudio.PracticeStyle(api, access, token);
      var values = new[] { info.DisplayName, info.BirthDate, info.Phone, NativeLanguage.Text("Fiche clinique") };
      // The display name is skipped; each later value becomes the label of a read-only, empty
      // input.
      foreach(var label in values.Skip(1)){var control=Input(panel,label,"");control.IsReadOnly=true;}
      // After the print dialog is confirmed, the display name is passed to the document apart, and
      // the remaining non-blank values are joined one per line.
      AddActionButton(panel,NativeLanguage.Text("Imprimer"),()=>{var dialog=new PrintDialog();if(dialog.ShowDialog()==true){IDocumentPaginatorSource document=StudioPaper.PracticeDocument(settings,"Fiche patient",info.DisplayName,string.Join("\n",values.Skip(1).Where(v=>!string.IsNullOrWhiteSpace(v))));dialog.PrintDocument(document.DocumentPaginator,"Fiche patient");}});
    }
  }
}
