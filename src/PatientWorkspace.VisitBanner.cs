/*
 * Builds the patient workspace's clinical draft form and its visit banner. ClinicalForm keeps
 * typed text in a per-scope draft held in clinicalDrafts, so reopening the same scope restores it,
 * and posts the finished entry before dropping that draft, dismissing and refreshing.
 * LoadVisitBanner reads appointments and today's queue arrivals for one patient, pairs each
 * appointment with an arrival and adds check-in, link or queue actions. A revision counter lets
 * only the latest load write to the banner. ReadArrivals supplies the arrival rows for both of its
 * branches.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static CyteRel.Native.PatientPaneControls;
using static CyteRel.Native.NativeInterop;

namespace CyteRel.Native {
public partial class PatientWorkspace : UserControl {
    /// <summary>
    /// The type picks the variant. The two treatment_plan types require a patient decision,
    /// prescription_created adds a preview and requires instructions, and any other type only
    /// requires a title. Render receives the live draft dictionary before the form is built.
    /// </summary>
    void ClinicalForm(string type, string title, string placeholder, string path, IDictionary<string,object> context, Func<Task> refresh, CancellationToken token, string clinicalScope, string initialScope, Panel legacyPanel, Action<Dictionary<string,string>> Render) {
        StackPanel form=Column(); string scope=clinicalScope;
        var draft=new Dictionary<string,string>();
        // A missing draft is created and stored under the scope. The edit handlers below write
        // into this same dictionary, which survives until a successful submit removes it.
        if(!clinicalDrafts.TryGetValue(scope, out draft)) clinicalDrafts[scope]=draft=new Dictionary<string,string>();
        var titleBox=Box(title, field(draft,"title"));
        titleBox.Text=field(draft,"title"); titleBox.TextChanged+=(_,__)=>draft["title"]=titleBox.Text;
        var instructionsBox=Box(placeholder, field(draft,"instructions"), true);
        instructionsBox.Height=136; instructionsBox.Text=field(draft,"instructions"); instructionsBox.TextChanged+=(_,__)=>draft["instructions"]=instructionsBox.Text;
        // Captured by the decision buttons and the submit handler, so the value submit reads is
        // whichever was restored here or clicked last.
        string decision=field(draft,"decision");
        bool acceptance=type=="treatment_plan_created"||type=="treatment_plan_updated", prescription=type=="prescription_created";
        StackPanel actions=new StackPanel{Margin=new Thickness(0,6,0,0)};
        Render(draft);
        form.Children.Add(Label(prescription?NativeLanguage.Text("Saisissez le médicament, le dosage et la durée à faire signer."): type=="treatment_plan_updated"?NativeLanguage.Text("Saisissez un plan de traitement mis à jour avec sa décision clinique, à soumettre pour confirmation."):acceptance?NativeLanguage.Text("Saisissez un plan de traitement avec la décision clinique — un brouillon local, à soumettre pour confirmation."):initialScope=="tooth"?NativeLanguage.Text("Saisissez un brouillon individuel pour ces 32 positions : il sera conservé sur cette station jusqu’à votre soumission."):NativeLanguage.Text("Saisissez un brouillon clinique — il sera conservé sur cette station jusqu’à votre soumission."))); form.Children.Add(titleBox); form.Children.Add(instructionsBox);
        // Each button stores its value in the captured local, which submit reads, and in the
        // draft, so a reopened form keeps the choice.
        if(acceptance){ var segments=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(0,0,0,6)}; foreach(var entry in new[]{("accepted",NativeLanguage.Text("Accepté par le patient")),("declined",NativeLanguage.Text("Refusé par le patient"))}){string value=entry.Item1; var item=Action(entry.Item2); item.Margin=new Thickness(0,0,8,0); item.Click+=(__,___)=>{decision=value;draft["decision"]=value;}; item.Focusable=true; segments.Children.Add(item);} form.Children.Add(segments); }
        if(prescription) {
            Button preview=Action(NativeLanguage.Text("Ouvrir cette demande")); bool opening=false;
            // Preview is off while a snapshot request is in flight and while both boxes are blank.
            // For example, a title of only spaces with empty instructions keeps it disabled.
            Action updatePreview=()=>preview.IsEnabled=!opening&&(!string.IsNullOrWhiteSpace(titleBox.Text)||!string.IsNullOrWhiteSpace(instructionsBox.Text));
            preview.Click+=async(_,__)=>{opening=true; updatePreview();
                try {
                    var snapshot=await PrescriptionSnapshot(token);
                    // Opening is skipped if the token was cancelled or the form was hidden during
                    // the await. A null snapshot passes no DayRow.
                    if(!token.IsCancellationRequested&&form.IsVisible)OpenPrescription(titleBox.Text,instructionsBox.Text,null,token,snapshot==null?null:new DayRow(snapshot));
                } catch(Exception e){ if(!token.IsCancellationRequested)Fail(e); }
                finally { opening=false; updatePreview(); }
            };
            // These handlers keep the button state current as text changes, and the final call
            // sets its starting state.
            titleBox.TextChanged+=(_,__)=>updatePreview(); instructionsBox.TextChanged+=(_,__)=>updatePreview(); updatePreview();
            actions.Children.Add(preview);
        }
        Button submit=Action(type=="prescription_created"?NativeLanguage.Text("Finaliser l’ordonnance"): type=="treatment_plan_updated"?NativeLanguage.Text("Mettre à jour le plan de traitement"):acceptance?NativeLanguage.Text("Soumettre le plan de traitement"):initialScope=="tooth"?NativeLanguage.Text("Soumettre les 32 positions"):NativeLanguage.Text("Soumettre le brouillon clinique"));
        // The title is required for every type; prescriptions also need instructions and treatment
        // plans need a decision. Other types fail only on a blank title and get the treatment
        // message. Non-prescription payloads carry a UTC round-trip timestamp and the practice
        // page identity. The draft is removed only after the POST succeeds, so any failure,
        // reported through Fail, leaves the typed text in clinicalDrafts.
        submit.Click+=async(_,__)=>{ try { if(string.IsNullOrWhiteSpace(titleBox.Text)||(prescription? string.IsNullOrWhiteSpace(instructionsBox.Text):acceptance&&decision==null)) throw new InvalidOperationException(prescription?NativeLanguage.Text("Indiquez le médicament et les instructions."):NativeLanguage.Text("Indiquez le traitement et la décision du patient.")); var payload=new Dictionary<string,object>(); if(prescription){payload["medication"]=titleBox.Text.Trim();payload["instructions"]=instructionsBox.Text.Trim();var presentation=await PrescriptionSnapshot(token); if(presentation!=null)payload["presentation"]=presentation;}else{payload["treatment"]=titleBox.Text.Trim(); payload["decision"]=decision;payload["discussedAt"]=DateTime.UtcNow.ToString("o");var practice=await DocumentStudio.PracticeStyle(api,access,token);payload["presentation"]=DocumentStudio.PageIdentity(practice);} if(context!=null) payload["context"]=context; await api.DashboardWriteAsync(HttpMethod.Post,path,new{type,payload},token); clinicalDrafts.Remove(scope); Dismiss(); await refresh();} catch(Exception e){Fail(e);} };
        actions.Children.Add(submit); form.Children.Add(actions); legacyPanel.Children.Add(form);
    }

    /// <summary>
    /// Each call bumps visitBannerRevision and keeps its own value. After the awaits, results are
    /// used only if no later call has bumped it again. Without either view right the banner is
    /// simply left empty.
    /// </summary>
    async void LoadVisitBanner(string id,CancellationToken token) {
        visitBannerRevision++; int revision=visitBannerRevision; VisitBanner.Children.Clear();
        if(!access.Can("QUEUE_VIEW")&&!access.Can("APPOINTMENT_VIEW")) return;
        try {
            var appointments=new List<DayRow>(); var arrivals=new List<DayRow>();
            if(access.Can("APPOINTMENT_VIEW")){
                // Appointment times are keyed by appointment id. A duplicate id makes ToDictionary
                // throw, which falls to the general catch and shows the retry button.
                var times=DayRow.List(await api.DashboardReadAsync("appointments/by-date",token)).Where(a=>a.Text("patientId")==id).ToDictionary(a=>a.Id,a=>a.Text("time")); token.ThrowIfCancellationRequested();
                if(times.Count>0){
                    // The full list is fetched only when the patient has a dated entry, and
                    // cancelled entries are dropped.
                    var rows=DayRow.List(await api.DashboardReadAsync("appointments",token)); token.ThrowIfCancellationRequested();
                    appointments=rows.Where(a=>a.Text("patientId")==id&&times.ContainsKey(a.Id)&&!DayLabels.Cancelled(a.Status)).ToList();
                }
                // Without QUEUE_VIEW arrivals stay empty, so no appointment gets a linked arrival
                // or an arrival action.
                if(access.Can("QUEUE_VIEW")) arrivals=await ReadArrivals(id,token);
                // A newer load may have started meanwhile; this stale result is then dropped.
                token.ThrowIfCancellationRequested(); if(revision!=visitBannerRevision) return;
                foreach(var visit in appointments){
                    // Active arrivals sort first, then the latest checkedInAt by string order. A
                    // finished arrival is therefore chosen only when no active one points at this
                    // appointment.
                    var linked=arrivals.Where(a=>a.Text("appointmentId")==visit.Id).OrderByDescending(ActiveArrival).ThenByDescending(a=>a.Text("checkedInAt")).FirstOrDefault();
                    var entry=VisitRow(times[visit.Id]+"  ·  "+(visit.Treatment.Length==0?"Rendez-vous":visit.Treatment),linked,visit.Room);
                    // A linked arrival already owns the action row, and a remote consultation is never checked in.
                    if(linked==null&&access.Can("QUEUE_VIEW")&&access.Can("QUEUE_MANAGE")&&new[]{"scheduled","confirmed","pending_confirmation"}.Contains(visit.Status)&&visit.Text("consultationType")!="remote") {
                        // This holds every active arrival of the patient, whether or not it
                        // carries an appointmentId. Two or more of them means no action is
                        // offered.
                        var unlinked=arrivals.Where(ActiveArrival).ToArray();
                        // A single unlinked arrival is only attached when it is for the same practitioner.
                        if(unlinked.Length==0) VisitAction(entry,NativeLanguage.Text("Enregistrer l’arrivée"),"queue",new{appointmentId=visit.Id,patientId=id,delayMinutes=0},id,token);
                        else if(unlinked.Length==1&&unlinked[0].Text("appointmentId")=="" && unlinked[0].Text("staffMemberId")==visit.Text("staffMemberId")) VisitAction(entry,NativeLanguage.Text("Associer l’arrivée à ce rendez-vous"),"queue/"+Uri.EscapeDataString(unlinked[0].Id),new{action="link_appointment",appointmentId=visit.Id},id,token);
                    }
                    if(linked!=null) AddQueueAction(entry,linked,id,token);
                }
            } else arrivals=await ReadArrivals(id,token);
            // Checked again because the branch without appointment rights awaits ReadArrivals
            // after no earlier check.
            token.ThrowIfCancellationRequested(); if(revision!=visitBannerRevision) return;
            // Active arrivals that belong to none of the listed appointments get a row of their own.
            foreach(var arrival in arrivals.Where(a=>ActiveArrival(a)&&!appointments.Any(v=>v.Id==a.Text("appointmentId")))){
                // These rows carry an empty room, since no appointment supplies one.
                var entry=VisitRow(NativeLanguage.Text("Visite au cabinet"),arrival,"");
                AddQueueAction(entry,arrival,id,token);
            }
        } catch(OperationCanceledException){} catch(UnauthorizedAccessException authorization){ if(!token.IsCancellationRequested)Fail(authorization); } catch(Exception) {
            // A failure from a cancelled or outdated load is ignored. Otherwise the banner's
            // current content is replaced by one button that reruns the load with the same id and
            // token.
            if(token.IsCancellationRequested||revision!=visitBannerRevision)return;
            VisitBanner.Children.Clear();
            VisitBanner.Children.Add(ActionButton(NativeLanguage.Text("Actualiser les informations d’arrivée"),()=>LoadVisitBanner(id,token)));
        }
    }

    async Task<List<DayRow>> ReadArrivals(string id,CancellationToken token) {
        // The queue is read for the local calendar day, with zero-padded parts. For example, month
        // 3 and day 7 give the suffix -03-07.
        var today=DateTime.Now; var body=await api.DashboardReadAsync("queue/"+today.Year.ToString("0000")+"-"+today.Month.ToString("00")+"-"+today.Day.ToString("00"),token); token.ThrowIfCancellationRequested();
        return DayRow.List(body).Where(a=>a.Text("patientId")==id).ToList();
    }
}
}
