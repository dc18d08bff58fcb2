/*
 * Sends visit, follow-up, photo and team-sharing requests for one patient record through the
 * shared api, and refreshes whatever part of the workspace shows the result. Most writes follow
 * one pattern: a DashboardWriteAsync call, then, unless the token was cancelled, a reload of the
 * PatientCarePane when the overview tab hosts one inside a ScrollViewer. Calls started from the
 * workspace itself use lifetime.Token, while handlers and sheet builders use the token they are
 * given. AddPhoto and ShareWithTeam do not act at once: they return builders that fill a sheet
 * body and register the submit action through Submit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using static CyteRel.Native.NativeInterop;

namespace CyteRel.Native;

public partial class PatientWorkspace : UserControl
{
    /// <summary>
    /// The returned handler sends POST for the "queue" path and PATCH for any other path. It
    /// disables the banner for the length of the write.
    /// </summary>
    RoutedEventHandler ToggleLifecycle(string path,object payload,string id,CancellationToken token)
    {
        return async (s,e)=>
        {
            // A disabled banner means a write is still running, so a second click is dropped.
            if (!VisitBanner.IsEnabled || token.IsCancellationRequested) return;
            VisitBanner.IsEnabled = false;
            try
            {
                await api.DashboardWriteAsync(path=="queue" ? HttpMethod.Post : new HttpMethod("PATCH"), path, payload, token);
                // The pane reloads only when the overview tab holds a ScrollViewer whose content
                // is a PatientCarePane; otherwise nothing is refreshed here.
                if(OverviewTab.Content is ScrollViewer parent&&parent.Content is PatientCarePane pane&&!token.IsCancellationRequested)await pane.LoadAsync(token);
            }
            catch(Exception ex){if(!token.IsCancellationRequested)Fail(ex);}
            finally{if(!token.IsCancellationRequested){VisitBanner.IsEnabled=true;LoadVisitBanner(id,token);}}
        };
    }
    // The visit finalized last from this record, whose documents are offered by e-mail.
    IDictionary<string,object> closedVisit;
    /// <summary>
    /// Finalizes a visit from the care pane, then offers its documents by e-mail; ending the visit
    /// that is running also redraws the arrival banner.
    /// </summary>
    internal async Task FinalizeVisitWithFollowUp(string personalPath,string appointmentId,string active,bool current)
    {
        // A new idempotency key is made on every call, so calling this method again posts a
        // second, distinct request. The timestamp uses the round-trip "O" format under the
        // invariant culture.
        await api.DashboardWriteAsync(HttpMethod.Post,personalPath,new{confirmation="FINALIZE",idempotencyKey=PatientCarePane.Idempotency(Guid.NewGuid().ToString("D")),createdAt=DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture)},lifetime.Token);
        closedVisit=new Dictionary<string,object>{{"appointmentId",appointmentId}};
        // The banner is redrawn when the caller marks the visit as current, or when the active
        // appointment id equals the finalized one.
        if(current||active==appointmentId) RefreshVisitBanner();
        SendSessionDocuments(closedVisit);
    }
    internal async Task CreateFollowUp(object followUp)
    {
        await api.DashboardWriteAsync(HttpMethod.Post,"patients/"+Uri.EscapeDataString(patientId)+"/followups",followUp,lifetime.Token);
    }
    /// <summary>
    /// Completes a follow-up with its note, or reopens it, then reloads the care pane so that its
    /// state shows.
    /// </summary>
    internal async Task SetFollowUpStatus(string followUpId,bool complete,string completionNote)
    {
        var token=lifetime.Token;
        // For example, patientId "p 1", follow-up "7" and complete true give
        // "patients/p%201/followups/7/complete".
        var path="patients/"+Uri.EscapeDataString(patientId)+"/followups/"+Uri.EscapeDataString(followUpId)+"/"+(complete?"complete":"reopen");
        var createdAt=DateTimeOffset.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture);
        // Completing sends the caller's note; reopening sends a fixed, localized title and reason
        // instead.
        await api.DashboardWriteAsync(HttpMethod.Post,path,complete?new{completionNote,idempotencyKey=PatientCarePane.Idempotency(Guid.NewGuid().ToString("D")),createdAt}:new{title=NativeLanguage.Text("Réouverture du suivi"),reason=NativeLanguage.Text("Modifié par l’équipe"),idempotencyKey=PatientCarePane.Idempotency(Guid.NewGuid().ToString("D")),createdAt},token);
        if(OverviewTab.Content is ScrollViewer parent&&parent.Content is PatientCarePane pane&&!token.IsCancellationRequested)await pane.LoadAsync(token);
    }
    /// <summary>True while the chart is the one of the record's chart tab or of the sheet on top.</summary>
    internal bool IsCurrent(PatientChart chart)
    {
        // Nothing counts as current before ready is set. An overlay sheet only counts while the
        // overlay is visible.
        return ready&&(ReferenceEquals((ChartTab.Content as ScrollViewer)?.Content,chart)||Overlay.Visibility==Visibility.Visible&&SheetContent.IsAncestorOf(chart));
    }
    /// <summary>
    /// A part of the session record was saved elsewhere: the notice says so and the overview is
    /// built again the next time it shows.
    /// </summary>
    internal void SessionRecordSaved(string part)
    {
        Notice.Text=part+NativeLanguage.Text(" · enregistré.");
        // A selected overview is left in place; only a hidden one is dropped.
        if(OverviewTab.Content is ScrollViewer&&!OverviewTab.IsSelected) OverviewTab.Content=null;
    }
    async Task<List<DayRow>> RecentEncountersAsync(string id,CancellationToken token)
    {
        // The whole queue is read and filtered on the client by exact patientId text; no match
        // gives an empty list.
        DayRow row=new(await api.DashboardReadAsync("queue",token));
        return DayRow.List(row.Get("entries")).Where(m=>m.Text("patientId")==id).ToList();
    }
    /// <summary>
    /// As an async void method, it must catch its own errors. An access failure is reported, and
    /// any other failure only changes the tooltip.
    /// </summary>
    async void LoadAvatar(string id, CancellationToken token)
    {
        try
        {
            byte[] content=await api.ReadPatientPhotoAsync(id,token);
            // Cancellation throws here and lands in the general catch, which then does nothing.
            token.ThrowIfCancellationRequested();
            AvatarPortrait.Fill=new ImageBrush(DecodePatientPhoto(content,120)) { Stretch=Stretch.UniformToFill };
        }
        catch(UnauthorizedAccessException ex){if(!token.IsCancellationRequested)Fail(ex);}
        catch(Exception) { if (!token.IsCancellationRequested) AvatarAction.ToolTip = NativeLanguage.Text("Ouvrir la photo du patient"); }
    }
    Func<StackPanel,CancellationToken,Task> AddPhoto(string id,bool existing)
    {
        async Task Build(StackPanel body,CancellationToken token)
        {
            // file and selected are shared by Pick and Save for the life of this sheet.
            string file=null; TextBlock selected=new() { FontFamily=FontFamily, TextWrapping=System.Windows.TextWrapping.Wrap, Margin=new System.Windows.Thickness(0,0,0,8) };
            void Pick()
            {
                Microsoft.Win32.OpenFileDialog dialog=new() { Filter="Photos (JPEG, PNG)|*.jpg;*.jpeg;*.png", CheckFileExists=true };
                // Closing the dialog without a choice keeps any earlier pick.
                if(dialog.ShowDialog(System.Windows.Window.GetWindow(this))!=true) return;
                file=dialog.FileName; selected.Text=System.IO.Path.GetFileName(file);
            }
            async Task Save()
            {
                // Saving before a file is picked fails with a message instead of calling the api.
                if(file==null) throw new InvalidOperationException(NativeLanguage.Text("Choisissez une photo JPEG ou PNG."));
                await api.SavePatientPhotoAsync(id,file,token);
            }
            void Opened() { Dismiss(); OpenPatient(id); }
            // Deleting opens a second confirmation sheet, presented on top of the photo sheet.
            void Delete(){ StackPanel warning=new(); warning.Children.Add(Text(NativeLanguage.Text("Supprimer la photo de ce patient ?"),14,false)); async Task Confirm()
            {
                // Sending a null photo in a PATCH of the patient clears it.
                await api.DashboardWriteAsync(new HttpMethod("PATCH"),"patients/"+Uri.EscapeDataString(id),new Dictionary<string,object>{{"photo",null}},token);
            }
            // Dismiss runs twice, once for the confirmation and once for the photo sheet, before
            // the patient is reopened.
            void Deleted(){Dismiss();Dismiss(); OpenPatient(id);}
            Submit(warning,NativeLanguage.Text("Supprimer la photo"),Confirm,Deleted,null); Present(NativeLanguage.Text("Supprimer la photo"),warning,false);
            }

            body.Children.Add(Text(NativeLanguage.Text(existing?"Remplacez la photo du patient":"Ajoutez une photo au dossier"),14,false));
            // In high contrast the button gets a 2-pixel border so it stays visible.
            Button choose=Button(NativeLanguage.Text("Choisir une photo"),NativeLanguage.Text("Sélectionner le fichier JPEG ou PNG"),Pick,false,NativeBrush("Border")); if(HighContrast) choose.BorderThickness=new System.Windows.Thickness(2);
            body.Children.Add(choose); body.Children.Add(selected);
            Submit(body,NativeLanguage.Text("Enregistrer la photo"),Save,Opened,null);
            // An existing photo can be deleted from the same sheet, after a confirmation.
            if(existing) body.Children.Add(ActionButton(NativeLanguage.Text("Supprimer la photo"),Delete));
        }
        return Build;
    }

    Func<StackPanel,CancellationToken,Task> ShareWithTeam(string id)
    {
        async Task Load(StackPanel body,CancellationToken token)
        {
            List<DayRow> members=DayRow.List(await api.DashboardReadAsync("conversations/members",token));
            token.ThrowIfCancellationRequested();
            List<System.Windows.Controls.CheckBox> choices=new();
            body.Children.Add(Text(NativeLanguage.Text("Destinataires"),16,true));
            // Members need a positive userId. A missing canChat is allowed; only an explicit false
            // excludes the member.
            foreach(DayRow member in members.Where(m=>m.Number("userId")>0&&!object.Equals(m.Get("canChat"),false)))
            {
                CheckBox choice=new() { Tag=(int)member.Number("userId"), Content=member.Name.Length>0?member.Name:member.Text("email"), Padding=new System.Windows.Thickness(4,5,4,5), VerticalContentAlignment=System.Windows.VerticalAlignment.Center };
                choices.Add(choice); body.Children.Add(choice);
            }
            // With no eligible member, the sheet shows a message and registers no send action.
            if(choices.Count==0) { body.Children.Add(Text(NativeLanguage.Text("Aucun membre du cabinet avec accès à la messagerie."),14,false)); return; }
            StackPanel group=new() { Visibility=System.Windows.Visibility.Collapsed }; body.Children.Add(group);
            TextBox title=Input(group,NativeLanguage.Text("Nom du groupe"),"Équipe du cabinet",false);
            title.MaxLength=120;
            // The group name field appears only when more than one box is checked.
            RoutedEventHandler update=(_,_)=>group.Visibility=DashboardView.Show(choices.Count(c=>c.IsChecked==true)>1);
            foreach(CheckBox choice in choices) choice.Checked+=update;
            foreach(CheckBox choice in choices) choice.Unchecked+=update;
            TextBox message=Input(body,"Message","Dossier patient",true); message.MaxLength=4000;
            // These values persist between Send attempts on the same sheet, so a retry after a
            // failure reuses the conversation and message id.
            string previousRecipients=null;
            string previousContent=null;
            string conversation=null;
            string clientId=null;
            async Task Send()
            {
                // Ids are made distinct and sorted, so the same selection always gives the same
                // draft key whatever order the boxes were checked in.
                int[] recipients=choices.Where(c=>c.IsChecked==true).Select(c=>(int)c.Tag).Distinct().OrderBy(n=>n).ToArray();
                string text=message.Text.Trim();
                string groupTitle=title.Text.Trim();
                if(recipients.Length==0||text.Length==0||(recipients.Length>1&&groupTitle.Length==0)) throw new InvalidOperationException(NativeLanguage.Text("Sélectionnez les destinataires et renseignez le message et, pour un groupe, son nom."));
                // For example, recipients 9 and 3 titled "Équipe" give "3,9|Équipe", and recipient
                // 3 alone gives "3|".
                string recipientDraft=string.Join(",",recipients)+"|"+(recipients.Length>1?groupTitle:"");
                // A change of recipients or group name discards the conversation and forces a new
                // clientId.
                if(previousRecipients!=recipientDraft) { previousRecipients=recipientDraft; conversation=null; previousContent=null; }
                // Unchanged text keeps the clientId, so resending the same message reuses it.
                if(previousContent!=text) { previousContent=text; clientId=Guid.NewGuid().ToString(); }
                // One recipient opens a direct conversation; several create a group tied to the
                // patient. The id is kept so that a failed message post does not create another
                // conversation.
                if(conversation==null) conversation=new DayRow(recipients.Length==1
                    ? await api.DashboardWriteAsync(HttpMethod.Post,"conversations/direct",new { userId=recipients[0] },token)
                    : await api.DashboardWriteAsync(HttpMethod.Post,"conversations/groups",new { title=groupTitle, participantIds=recipients, patientId=id },token)).Id;
                await api.DashboardWriteAsync(HttpMethod.Post,"conversations/"+Uri.EscapeDataString(conversation)+"/messages",new { content=text, clientId, metadata=new { relatedPatient=new { id } } },token);
            }
            Submit(body,NativeLanguage.Text("Envoyer le dossier"),Send,()=>{Dismiss();Notice.Text=NativeLanguage.Text("Dossier partagé avec l’équipe.");},null);
        }
        return Load;
    }
}
