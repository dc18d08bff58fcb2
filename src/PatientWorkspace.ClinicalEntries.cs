/*
 * Builds a patient's clinical history list and the form for picking a plan to attach a consent to.
 * LoadClinicalEntries reads the patient's clinical entries and keeps those that pass the list's
 * filter and context. It draws each entry as an expander, or as a document card with a page
 * thumbnail when the filter is "documents". Per-list state sits in ClinicalListScope and per-entry
 * state in ClinicalEntryScope, whose handlers open, show or finalize an entry; finalizing reloads
 * the same list with changed set. ConsentPlanPicker lists the plans that can take a consent and
 * hands the chosen one to WriteClinicalDocument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CyteRel.Native {
    public partial class PatientWorkspace {
        private sealed partial class ClinicalListScope {
            /// <summary>
            /// Declared async void so it can be bound as a plain Action to the retry button; it
            /// awaits whatever refresh holds, which LoadClinicalEntries sets to Reload.
            /// </summary>
            public async void Retry() {
                await refresh();
            }
        }

        /// <summary>The state of one clinical entry list: where it is drawn, what it lists and how it reloads.</summary>
        private sealed partial class ClinicalListScope {
            public StackPanel panel;
            public string filter;
            /// <summary>
            /// Null means no context restriction; otherwise only entries whose payload context
            /// matches it are listed.
            /// </summary>
            public IDictionary<string,object> context;
            /// <summary>
            /// When true, no finalize buttons are offered.
            /// </summary>
            public bool readOnly;
            public PatientWorkspace workspace;
            /// <summary>
            /// Taken from the workspace lifetime and shared by the list read, the thumbnails and
            /// the finalize call.
            /// </summary>
            public CancellationToken token;
            /// <summary>
            /// Base of the clinical endpoint; finalizing appends the escaped entry id and
            /// "/finalize".
            /// </summary>
            public string path;
            public Func<Task> refresh;

            /// <summary>
            /// Reloads with the same panel, filter, context and readOnly, but with changed false,
            /// so other document lists are left alone.
            /// </summary>
            public Task Reload() {
                return workspace.LoadClinicalEntries(panel,filter,context,readOnly,false);
            }

            /// <summary>
            /// "consent" lists consents and "documents" prescriptions and consents; any other filter
            /// lists every entry. With a context, only the entries tied to it are kept.
            /// </summary>
            public bool PassesFilter(DayRow entry) {
                string type=entry.Text("type");
                if(filter=="consent"&&type!="consent")return false;
                if(filter=="documents"&&type!="prescription"&&type!="consent")return false;
                DayRow payload=entry.Child("payload");
                // && binds tighter than ||: with no context every entry of the right type passes,
                // and with a context an entry without a payload is dropped.
                return context==null||payload!=null&&PatientPaneControls.Matches(context,payload.Get("context") as IDictionary<string,object>);
            }
        }

        // Text parts are kept only when they have something to show.
        static readonly Func<string,bool> NotBlank=value=>!string.IsNullOrWhiteSpace(value);
        // A thumbnail that meets an expired session reports it like any other part of the record.
        Action ReportExpiredSession { get { return ()=>Fail(new UnauthorizedAccessException()); } }

        /// <summary>
        /// One entry's data plus the handlers bound to its buttons; LoadClinicalEntries fills title
        /// and details before any of these handlers can be clicked.
        /// </summary>
        private sealed class ClinicalEntryScope {
            public ClinicalListScope clinical;
            public DayRow entry;
            public DayRow payload;
            public string type;
            public StackPanel details;
            public string title;

            public void ShowPrescription() {
                clinical.workspace.OpenPrescription(payload.Text("medication"), payload.Text("instructions"), entry,clinical.token, null);
            }

            public void ShowDetails() {
                clinical.workspace.Present(title, details);
            }

            /// <summary>
            /// The confirmation form gives FinalizeEntry and AfterFinalize to Submit, then shows
            /// the form as a sheet.
            /// </summary>
            public void ConfirmFinalize() {
                var form=new StackPanel();
                form.Children.Add(Text(NativeLanguage.Text("Après validation, cette pièce clinique est figée."),14));
                clinical.workspace.Submit(form,NativeLanguage.Text("Confirmer la validation"),FinalizeEntry,AfterFinalize);
                clinical.workspace.Present(NativeLanguage.Text("Valider la pièce clinique"),form);
            }

            async Task FinalizeEntry() {
                // Posts an empty object; for a patient id "p 1" and an entry id "a/b" the path
                // becomes "patients/p%201/clinical/a%2Fb/finalize".
                await clinical.workspace.api.DashboardWriteAsync(HttpMethod.Post,clinical.path+"/"+Uri.EscapeDataString(entry.Id)+"/finalize",new { },clinical.token);
            }

            async void AfterFinalize() {
                // The first Dismiss closes the confirmation sheet. If the sheet left showing is
                // this entry's details panel, opened from a document card, it is closed too, so
                // that a pre-finalize view does not stay open.
                clinical.workspace.Dismiss();
                if(ReferenceEquals(clinical.workspace.SheetContent.Content,details))clinical.workspace.Dismiss();
                // changed is true here, so the reload also invalidates the other document list
                // before redrawing.
                await clinical.workspace.LoadClinicalEntries(clinical.panel,clinical.filter,clinical.context,clinical.readOnly,true);
            }
        }

        private sealed class ThumbnailScope {
            public ClinicalEntryScope entryScope;
            public ClinicalListScope clinical;
            public string patient;

            public Task<BitmapSource> Render (CancellationToken ct) {
                ct.ThrowIfCancellationRequested();
                // Prescriptions are drawn as prescription paper; every other type goes through
                // ConsentPaper.
                var document=entryScope.type=="prescription"
                    ?PrescriptionViewer.CreatePaper(patient,entryScope.payload.Text("medication"),entryScope.payload.Text("instructions"),entryScope.entry)
                    :ConsentPaper(patient,entryScope.payload,entryScope.entry);
                // The page is rendered synchronously and wrapped in an already completed task.
                return Task.FromResult(PatientFilesPane.PageThumbnail(document));
            }
        }

        internal async Task LoadClinicalEntries(StackPanel panel,string filter,IDictionary<string,object> context,bool readOnly,bool changed=false) {
            var scope=new ClinicalListScope();
            scope.panel=panel;
            scope.filter=filter;
            scope.context=context;
            scope.readOnly=readOnly;
            scope.workspace=this;
            // Without CLINICAL_MANAGE it returns before touching the panel, so whatever the panel
            // held stays.
            if(!access.Can("CLINICAL_MANAGE"))return;
            if(changed) {
                InvalidateOtherDocumentList(scope.panel);
            }
            // The token is read only after the permission check, and the same token is kept for
            // every call made from this list.
            scope.token=lifetime.Token;
            scope.path="patients/"+Uri.EscapeDataString(patientId)+"/clinical";
            // Retry reaches this through refresh, so a retry repeats the load with the same
            // parameters.
            scope.refresh=scope.Reload;
            scope.panel.Children.Clear();
            scope.panel.Children.Add(Text(NativeLanguage.Text("Chargement…"),14));
            try {
                var response=new DayRow(await api.DashboardReadAsync(scope.path, scope.token));
                // Checked after the await so a workspace that has closed meanwhile does not draw
                // into the panel.
                scope.token.ThrowIfCancellationRequested();
                scope.panel.Children.Clear();
                // The empty message below is chosen from the unfiltered count after PassesFilter, so an
                // empty filter result still shows the message that matches the current filter.
                List<DayRow> entries=DayRow.List(response.Get("items")).Where(scope.PassesFilter).ToList();
                // The empty message depends on the filter: consents for a plan, documents, or the
                // full clinical history.
                if(entries.Count == 0) {
                    scope.panel.Children.Add(Text(scope.filter == "consent" ? NativeLanguage.Text("Aucun consentement associé à ce plan.") : (scope.filter == "documents" ? NativeLanguage.Text("Aucune ordonnance ni aucun consentement enregistré.") : NativeLanguage.Text("Aucun acte clinique enregistré.")), 14));
                }
                // The "documents" filter lays out cards in a WrapPanel; every other filter stacks
                // expanders straight onto the panel.
                WrapPanel documents=(scope.filter == "documents" ? new WrapPanel() : null);
                if(documents != null) {
                    scope.panel.Children.Add(documents);
                }
                foreach(var item in entries) {
                    var entryScope=new ClinicalEntryScope();
                    entryScope.clinical=scope;
                    entryScope.entry=item;
                    entryScope.payload=entryScope.entry.Child("payload");
                    // Entries without a payload are skipped here, although they were already
                    // counted for the empty message above.
                    if(entryScope.payload==null)continue;
                    entryScope.type=entryScope.entry.Text("type");
                    bool finalized=entryScope.entry.Status=="finalized";
                    // Follow-ups show their payload status, for example "completed" gives
                    // "Terminé" and anything else "À faire". Other types show whether the entry
                    // status is "finalized".
                    string status=entryScope.type == "follow_up"
                        ?(entryScope.payload.Text("status") == "completed" ? NativeLanguage.Text("Terminé") : NativeLanguage.Text("À faire"))
                        :(finalized ? NativeLanguage.Text("Validé") : NativeLanguage.Text("Brouillon"));
                    string[] keys=new string[] {
                        "medication",
                        "treatment",
                        "objective",
                        "diagnosis",
                        "title"
                    };
                    // The label comes from the first of these payload keys that passes NotBlank, so a
                    // prescription's medication takes priority over a plan title.
                    string label=keys.Select(entryScope.payload.Text).FirstOrDefault(NotBlank);
                    entryScope.details=new StackPanel {
                        Margin=new Thickness(12,4,0,10)
                    };
                    string date=PatientPaneControls.Date(entryScope.entry.Text("occurredAt"), NativeLanguage.Culture);
                    // Blank parts are dropped, so an entry with no label shows only its type name
                    // and no trailing separator.
                    entryScope.title=string.Join(" · ", new string[]{EntryName(entryScope.type),label}.Where(NotBlank));
                    Action open=entryScope.ShowPrescription;
                    if(documents != null) {
                        var thumbnail=new ThumbnailScope();
                        thumbnail.entryScope=entryScope;
                        thumbnail.clinical=scope;
                        thumbnail.patient=PatientName.Text;
                        // The thumbnail renders through ThumbnailScope.Render under the list token
                        // and reports an expired session through ReportExpiredSession.
                        var preview=new PatientFileThumbnail(thumbnail.Render, scope.token, ReportExpiredSession);
                        var card=new StackPanel();
                        Action details=entryScope.ShowDetails;
                        // Clicking a prescription card opens the prescription and clicking any
                        // other card shows its details.
                        card.Children.Add(PatientFilesPane.DocumentCard(entryScope.title,string.Join(" · ",new string[]{date,status}.Where(NotBlank)),preview,entryScope.type == "prescription" ? open : details));
                        // Prescriptions get a separate details button because their card click
                        // already opens the prescription.
                        if(entryScope.type == "prescription")
                            card.Children.Add(ActionButton(NativeLanguage.Text("Détails de l’ordonnance"),details));
                        documents.Children.Add(card);
                    } else {
                        var expander=new Expander();
                        expander.Header=Text(string.Join("  ·  ",new string[]{entryScope.title,date,status}.Where(NotBlank)),15,true);
                        expander.Content=entryScope.details;
                        // In a prescription row the view button is docked right and added first;
                        // the expander, added last, fills the remaining width.
                        if(entryScope.type == "prescription") {
                            var row=new DockPanel {
                                Margin=new Thickness(0,2,0,5)
                            };
                            var button=ActionButton(NativeLanguage.Text("Voir l’ordonnance"),open);
                            button.VerticalAlignment=VerticalAlignment.Top;
                            DockPanel.SetDock(button,Dock.Right);
                            row.Children.Add(button);
                            row.Children.Add(expander);
                            scope.panel.Children.Add(row);
                        } else scope.panel.Children.Add(expander);
                    }
                    // The details panel is filled only after it has been placed in an expander or
                    // tied to a card. It is the same StackPanel object, so the fields still appear
                    // in it.
                    ClinicalField(entryScope.details, NativeLanguage.Text("Auteur"), entryScope.entry.Text("author"));
                    DayRow related=entryScope.payload.Child("context");
                    if(related!=null) {
                        ClinicalField(entryScope.details,NativeLanguage.Text("Soin associé"),related.Text("title"));
                    }
                    // Pairs of a payload key and its label; chiefComplaint and reason share the
                    // label "Motif".
                    string[][] fields=new string[][] {
                        new string[] {
                            "chiefComplaint",
                            "Motif"
                        },new string[] {
                            "clinicalNote",
                            "Note clinique"
                        },new string[] {
                            "instructions",
                            "Instructions"
                        },new string[] {
                            "plan",
                            "Plan"
                        },new string[] {
                            "notes",
                            "Notes"
                        },new string[] {
                            "reason",
                            "Motif"
                        },new string[] {
                            "dueAt",
                            "Échéance"
                        },new string[] {
                            "discussedAt",
                            "Discussion"
                        }
                    };
                    foreach(var field in fields) {
                        string value=entryScope.payload.Text(field[0]);
                        // Keys ending in "At", here dueAt and discussedAt, are formatted as dates
                        // in the current culture; every other key is shown as stored.
                        ClinicalField(entryScope.details, field[1], field[0].EndsWith("At") ? PatientPaneControls.Date(value, NativeLanguage.Culture) : value);
                    }
                    ClinicalField(entryScope.details,NativeLanguage.Text("Décision du patient"), ConsentText (entryScope.payload.Text("decision")));
                    ClinicalField(entryScope.details,NativeLanguage.Text("Validation"), PatientPaneControls.Date(entryScope.entry.Text("finalizedAt"), NativeLanguage.Culture));
                    // An entry tied to a context can be finalized only from a list that has a
                    // context. For example, a consent carrying a plan context gets no button in
                    // the unscoped history, even for a dentist.
                    bool canFinalize=!scope.readOnly&&!finalized&&access.IsDentist&&(scope.context!=null||entryScope.payload.Get("context")==null);
                    if(canFinalize) {
                        // Only prescriptions and consents can be finalized here; the button text
                        // completes "Valider " with the type.
                        if(entryScope.type=="prescription"||entryScope.type=="consent")
                            entryScope.details.Children.Add(ActionButton(NativeLanguage.Text("Valider ")+(entryScope.type=="consent" ?NativeLanguage.Text("le consentement") : NativeLanguage.Text("l’ordonnance")),entryScope.ConfirmFinalize));
                    }
                }
            } catch(OperationCanceledException) {} catch(UnauthorizedAccessException error) {
                // An expired or refused session goes to the workspace's Fail, unless the list was
                // already cancelled.
                if (!scope.token.IsCancellationRequested)
                    Fail (error);
            } catch(Exception) {
                // Any other error replaces the panel content with an unavailable message and a
                // retry button.
                if(!scope.token.IsCancellationRequested) {
                    scope.panel.Children.Clear();
                    scope.panel.Children.Add(Text(NativeLanguage.Text("L’historique clinique est indisponible."),14));
                    scope.panel.Children.Add(ActionButton(NativeLanguage.Text("Réessayer"),scope.Retry));
                }
            }
        }

        /// <summary>
        /// Builds a form for choosing the treatment plan a new consent will belong to, then opens
        /// the consent editor with that plan.
        /// </summary>
        private sealed class ConsentPlanPicker {
            public PatientWorkspace workspace;
            public Func<Task> refresh;

            public async Task BuildForm(StackPanel form,CancellationToken token) {
                var choice=new PlanChoice();
                choice.scope=this;
                // Reads the patient's interventions and keeps only those that
                // PatientCarePane.CanAddConsent accepts.
                var plans=ListOf(await workspace.api.DashboardReadAsync(workspace.PatientPath("interventions"),token));
                token.ThrowIfCancellationRequested();
                var options=new StackPanel();
                form.Children.Add(options);
                choice.selected=null;
                // Continue stays disabled until a plan's radio button is checked, so selected
                // cannot be null when it runs.
                choice.next=ActionButton(NativeLanguage.Text("Continuer"),choice.Continue);
                choice.next.IsEnabled=false;
                foreach(var plan in plans.Where(PatientCarePane.CanAddConsent)) {
                    var option=new PlanOption();
                    option.choice=choice;
                    option.scope=this;
                    option.plan=PatientCarePane.PlanContext(plan);
                    // The label joins the plan title and its formatted date, dropping empty parts.
                    string label=string.Join(" · ",new string[] {
                        Field(option.plan,"title"),
                        PatientPaneControls.Date(Field(option.plan,"date"),NativeLanguage.Culture)
                    }.Where(s  => s.Length>0));
                    RadioButton radio=PatientPaneControls.Radio(options,label);
                    radio.Checked+=option.OnChecked;
                }
                // With no eligible plan the form shows a message instead of the Continue button.
                if(options.Children.Count==0) {
                    form.Children.Add(Text(NativeLanguage.Text("Aucun plan de traitement ouvert pour ce patient."),14));
                } else form.Children.Add(choice.next);
            }

            internal sealed class PlanChoice {
                public ConsentPlanPicker scope;
                public IDictionary<string,object> selected;
                public Button next;

                public void Continue () {
                    // Closes the picker before opening the consent editor, passing along the
                    // chosen plan and the list's refresh.
                    this.scope.workspace.Dismiss();
                    this.scope.workspace.WriteClinicalDocument("consent", this.selected, this.scope.refresh);
                }
            }

            internal sealed class PlanOption {
                public PlanChoice choice;
                public ConsentPlanPicker scope;
                public IDictionary<string, object> plan;

                /// <summary>
                /// Each radio overwrites the shared choice, so the last checked plan is the one
                /// that is used.
                /// </summary>
                public void OnChecked (object sender, RoutedEventArgs e) {
                    this.choice.selected = this.plan;
                    this.choice.next.IsEnabled = true;
                }
            }
        }

        internal async Task<Dictionary<string,object>> LoadDocumentDefaults(CancellationToken token) {
            // Returns null without PRACTICE_VIEW, so callers receive null rather than defaults.
            if(!access.Can("PRACTICE_VIEW"))return null;
            var response=new DayRow(await api.DashboardReadAsync("practice-configurations/document-defaults",token));
            token.ThrowIfCancellationRequested();
            // Only the "value" child of the response is snapshotted, with null as the second
            // argument.
            return PrescriptionPresentation.Snapshot(response.Child("value"),null);
        }
    }
}
