/*
 * Session tabs fill their content only when first selected. LazyTabLoader starts LoadSessionTab
 * once, and LoadSessionTab shows a loading line, runs the tab's load delegate into the panel, and
 * swaps in an error text with a retry button if the load fails. SessionDetail carries one
 * session's context and routes its actions to pane helpers; finishing a session goes through
 * Confirm, then Change around a finalize write, then an optional document dialog.
 * ClinicalNoteEditor and PlanStepEditor validate input, save inside Change, and only then drop
 * their draft entries. StepSave merges one edited step or planned session into the record passed
 * back by SaveRecord.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CyteRel.Native
{
    internal sealed partial class PatientCarePane : StackPanel
    {
        /// <summary>
        /// Runs load against content and reports failures in place. Lifetime cancellation
        /// suppresses any reaction, and an authorization failure hands off to expired instead of
        /// showing an error.
        /// </summary>
        private async Task LoadSessionTab(StackPanel content, Func<StackPanel, Task> load)
        {
            // Clearing first lets a retry replace the earlier error text and button instead of
            // stacking below them.
            content.Children.Clear();
            TextBlock loading = PatientCarePane.Text(content, NativeLanguage.Text("Chargement…"), false);
            try
            {
                try
                {
                    await load(content);
                }
                catch (UnauthorizedAccessException)
                {
                    if (!lifetime.IsCancellationRequested)
                    {
                        // Authorization loss is reported through the pane's expiry callback and
                        // leaves no retry button.
                        expired();
                    }
                }
                catch (Exception error)
                {
                    if (lifetime.IsCancellationRequested)
                    {
                        // Once the pane's lifetime is cancelled, failures are ignored, though the
                        // finally block still removes the loading text.
                        return;
                    }

                    content.Children.Clear();
                    // Only an InvalidOperationException keeps its own message, such as the text
                    // raised by a failed Require; every other exception shows the generic message.
                    PatientCarePane.Text(content, error is InvalidOperationException ? error.Message : NativeLanguage.Text("Impossible de charger cette rubrique."), false);
                    // Retry re-enters this method with the same delegate, which clears the error
                    // content before loading again.
                    ActionButton(content, NativeLanguage.Text("Réessayer"), new Func<Task>(() => LoadSessionTab(content, load)));
                }
            }
            finally
            {
                // Runs on every path, so the loading line never stays behind after success,
                // failure or cancellation.
                content.Children.Remove(loading);
            }
        }

        /// <summary>
        /// Groups everything a deferred tab needs: the panel to fill, the tab and TabControl to
        /// watch, the owning pane and the loader.
        /// </summary>
        private sealed class LazyTab
        {
            public StackPanel content;
            public TabItem tab;
            public PatientCarePane pane;
            public TabControl tabs;
            public Func<StackPanel, Task> load;
        }

        private sealed class LazyTabLoader
        {
            public LazyTab state;
            public bool started;

            /// <summary>
            /// SelectionChanged bubbles up from selectors nested in the tab content, such as
            /// ComboBoxes, so only events raised by the TabControl itself count.
            /// </summary>
            public async void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                if (e.OriginalSource != state.tabs || !state.tab.IsSelected || started)
                {
                    return;
                }

                // Set before awaiting so that reselecting the tab during a load cannot start a
                // second one. Later selections never reload, even after a failure; the retry
                // button covers that case.
                started = true;
                await state.pane.LoadSessionTab(state.content, state.load);
            }
        }

        /// <summary>
        /// Holds one session's context (ctx) and its source entry. A non-null record marks the
        /// session as a plan step. closed is passed to every child pane it builds.
        /// </summary>
        private sealed class SessionDetail
        {
            public PatientWorkspace workspace;
            public PatientCarePane pane;
            public IDictionary<string, object> ctx;
            public IDictionary<string, object> source;
            public IDictionary<string, object> @record;
            public bool closed;

            public Task FinishSession()
            {
                // Finalize runs only after the user confirms the dialog.
                return pane.Confirm(NativeLanguage.Text("Terminer la séance"), NativeLanguage.Text("La séance passera en consultation seule. Vous pourrez ensuite choisir les documents à envoyer."), new Func<Task>(Finalize));
            }

            public Task EditSession()
            {
                // Plan-step sessions reopen in the plan step form, while plain encounters use the
                // encounter editor.
                return @record != null ? pane.PlanStepForm(@record, null, source, false) : pane.EditEncounter(source);
            }

            public async Task LoadFiles(StackPanel detail)
            {
                // The files pane is added to the panel before loading so it is visible while
                // loading, and the load is tied to the pane's lifetime.
                PatientFilesPane files = new PatientFilesPane(PatientWorkspace.Owner(pane), pane.api, pane.patientId, pane.access, pane.setStatus, pane.expired, ctx, closed);
                detail.Children.Add(files);
                await files.LoadAsync(pane.lifetime);
            }

            public Task LoadStock(StackPanel detail)
            {
                return pane.Stock(detail, ctx, closed);
            }

            public async Task LoadBilling(StackPanel detail)
            {
                PatientBillingPane billing = new PatientBillingPane(pane.api, pane.patientId, pane.access, pane.setStatus, pane.expired, ctx, closed);
                detail.Children.Add(billing);
                await billing.LoadAsync(pane.lifetime);
            }

            public Task SendReport()
            {
                // Hands the session context to the workspace, then finishes through the pane's
                // Done.
                workspace.SendCareReport(ctx);
                return pane.Done();
            }

            public Task SendDocuments()
            {
                workspace.SendSessionDocuments(ctx);
                return pane.Done();
            }

            public Task Finalize()
            {
                // Change wraps the finalize write, and AfterFinalize follows it as the completion
                // step.
                return pane.Change(new Func<Task>(WriteFinalize), new Func<Task>(AfterFinalize));
            }

            public Task WriteFinalize()
            {
                // Posts only the session context to the patient's sessions/finalize endpoint.
                return pane.Write(pane.patientPath + "/sessions/finalize", new { context = ctx }, null);
            }

            public Task AfterFinalize()
            {
                // The document picker opens only when a workspace exists and the user holds
                // CLINICAL_MANAGE; otherwise the flow just ends with Done.
                if (workspace != null && pane.access.Can("CLINICAL_MANAGE"))
                {
                    workspace.SendSessionDocuments(ctx);
                }

                return pane.Done();
            }
        }

        private sealed class ClinicalNoteEditor
        {
            public TextBox title;
            public TextBox note;
            public PatientCarePane pane;
            public IDictionary<string, object> entry;

            public async Task Save()
            {
                // An empty or whitespace note stops the save before anything is written.
                PatientCarePane.Require(!string.IsNullOrWhiteSpace(note.Text), NativeLanguage.Text("Renseignez une note clinique."));
                await pane.Change(new Func<Task>(WriteNote), null);
                // Drafts are keyed by the entry id plus -title or -note, and are dropped only
                // after Change returns without throwing.
                pane.drafts.Remove(PatientCarePane.Str(entry, "id") + "-title");
                pane.drafts.Remove(PatientCarePane.Str(entry, "id") + "-note");
            }

            public Task WriteNote()
            {
                // PUTs the trimmed note to the entry's clinical path, with the title box sent as
                // the diagnosis.
                return pane.Write(pane.clinicalPath + "/" + PatientCarePane.Enc(entry), new { payload = new { clinicalNote = note.Text.Trim(), diagnosis = title.Text.Trim() } }, HttpMethod.Put);
            }
        }

        private sealed partial class StockUsageForm
        {
            public TextBox term;
            public ComboBox picker;
            public TextBox quantity;
            public Guid key;
            public string attempted;
            public PatientCarePane pane;
            public StackPanel p;
            public IDictionary<string, object> ctx;
            public bool closed;

            public bool HasContext(string k)
            {
                // A context key counts as present when Str yields a non-empty string.
                return PatientCarePane.Str(ctx, k) != "";
            }

            public string ContextParameter(string k)
            {
                // Builds one escaped query fragment. For example, k "room" with value "a b" gives
                // "&room=a%20b".
                return "&" + k + "=" + Uri.EscapeDataString(PatientCarePane.Str(ctx, k));
            }
        }

        private sealed partial class PlanStepEditor
        {
            public PatientCarePane pane;
            public IDictionary<string, object> @record, pending, step;
            public TextBox title, note, duration;
            public CheckBox linkChart;
            public DatePicker date;
            /// <summary>
            /// When true, the editor works on the record's plannedSessions list; otherwise it works
            /// on performed steps.
            /// </summary>
            public bool planning;
            public string key;

            public async Task SaveStepAsync()
            {
                StepSave save = new StepSave();
                save.editor = this;
                PatientCarePane.Require(!string.IsNullOrWhiteSpace(title.Text), NativeLanguage.Text("Indiquez le nom de la séance."));
                save.minutes = 0;
                if (duration != null && duration.Text.Trim() != "")
                {
                    // Duration is optional and a blank box leaves minutes at 0. "90" passes, while
                    // "0", "1441" or non-numeric text is rejected.
                    PatientCarePane.Require(int.TryParse(duration.Text, out save.minutes) && save.minutes >= 1 && save.minutes <= 1440, NativeLanguage.Text("Indiquez une durée entre 1 et 1 440 minutes."));
                }

                save.linked = null;
                // Chart linking applies only to performed steps and needs a saved odontogram
                // version with an id.
                if (!planning && linkChart.IsChecked == true)
                {
                    object latest = await pane.Read("patient/" + Uri.EscapeDataString(pane.patientId) + "/odontogram/latest");
                    save.linked = PatientCarePane.Map(latest);
                    PatientCarePane.Require(PatientCarePane.Str(save.linked, "id") != "", NativeLanguage.Text("Enregistrez d’abord une version dans l’onglet Odontogramme."));
                }

                // A new step gets a fresh GUID. An edited step keeps its id, so ApplyStep replaces
                // it rather than appending.
                save.stepId = step == null ? Guid.NewGuid().ToString() : PatientCarePane.Str(step, "id");
                await pane.Change(new Func<Task>(save.SaveStep), null);
                pane.drafts.Remove(key + "-title");
                pane.drafts.Remove(key + "-note");
            }

            internal sealed partial class StepSave
            {
                public PlanStepEditor editor;
                public int minutes;
                public IDictionary<string, object> linked;
                public string stepId;

                public Task SaveStep()
                {
                    // SaveRecord passes the record to ApplyStep, which changes it in place before
                    // saving.
                    return editor.pane.SaveRecord(editor.record, new Action<IDictionary<string, object>>(ApplyStep));
                }

                public void ApplyStep(IDictionary<string, object> record)
                {
                    string listName = editor.planning ? "plannedSessions" : "steps";
                    List<IDictionary<string, object>> entries = PatientCarePane.Rows(PatientCarePane.Get(record, listName));
                    // Copying the existing step keeps any fields this form does not edit.
                    Dictionary<string, object> entry = editor.step != null ? new Dictionary<string, object>(editor.step) : new Dictionary<string, object> { { "id", stepId } };
                    entry["title"] = editor.title.Text.Trim();
                    entry["description"] = editor.note.Text.Trim();
                    if (!editor.planning)
                    {
                        if (minutes > 0)
                        {
                            entry["durationMinutes"] = minutes;
                        }
                        else
                        {
                            // Clearing the duration box removes a previously saved duration.
                            entry.Remove("durationMinutes");
                        }

                        if (linked != null)
                        {
                            entry["odontogramId"] = PatientCarePane.Str(linked, "id");
                            entry["odontogramVersion"] = PatientCarePane.Get(linked, "version");
                        }
                    }

                    if (editor.planning)
                    {
                        // Planned sessions are always reset to prévue, and a date is stored only
                        // when one is picked, as yyyy-MM-dd.
                        entry["status"] = "prévue";
                        DateTime? scheduled = editor.date.SelectedDate;
                        if (scheduled.HasValue)
                        {
                            entry["scheduledAt"] = editor.date.SelectedDate.Value.ToString("yyyy-MM-dd");
                        }
                    }
                    else if (editor.step == null)
                    {
                        // These fields are set only when a performed step is first created; later
                        // edits keep the copied values.
                        entry["date"] = DateTime.UtcNow.ToString("o");
                        entry["quantity"] = 1;
                        if (editor.pending != null)
                        {
                            entry["plannedSessionId"] = PatientCarePane.Str(editor.pending, "id");
                            if (PatientCarePane.Str(editor.pending, "appointmentId") != "")
                            {
                                entry["appointmentId"] = PatientCarePane.Str(editor.pending, "appointmentId");
                            }

                            List<IDictionary<string, object>> sessions = PatientCarePane.Rows(PatientCarePane.Get(record, "plannedSessions"));
                            // The list is rebuilt with a copy of the matching planned session
                            // marked réalisée, and every other session is reused unchanged.
                            record["plannedSessions"] = sessions.Select<IDictionary<string, object>, IDictionary<string, object>>(s =>
                            {
                                if (PatientCarePane.Str(s, "id") != PatientCarePane.Str(editor.pending, "id"))
                                {
                                    return s;
                                }

                                Dictionary<string, object> done = new Dictionary<string, object>(s);
                                done["status"] = "réalisée";
                                return done;
                            }).ToArray();
                        }

                        // Recording a new performed step sets the record's statut to en cours.
                        record["statut"] = "en cours";
                    }

                    // Upsert by stepId: no match appends the entry, and a match overwrites it at
                    // the same position.
                    int index = entries.FindIndex(s => PatientCarePane.Str(s, "id") == stepId);
                    if (index < 0)
                    {
                        entries.Add(entry);
                    }
                    else
                    {
                        entries[index] = entry;
                    }

                    record[listName] = entries.ToArray();
                }
            }
        }
    }
}
