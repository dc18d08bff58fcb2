/*
 * Builds the patient workspace's editing forms for identity, the medical overview and list-style
 * record collections, and saves what the user enters. IdentityEditor.Fill loads the patient, or a
 * blank field set for a new one, and fills the given panel with inputs. It then registers
 * Save/Saved and, for an existing patient, a portal revocation through workspace.Submit.
 * MedicalOverview reads the medical section and lays four tiles into a square grid. RecordScope
 * builds a form for one collection row from the collection's parallel keys and labels, and passes
 * the whole updated row list to its persist delegate before the patient is reopened. Rows that
 * began as plain strings are tracked by reference so that ToStored can write them back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace CyteRel.Native
{
    public partial class PatientWorkspace : UserControl
    {
        /// <summary>The body of a request that carries no fields; it is sent as {}.</summary>
        private sealed class EmptyPayload { }

        /// <summary>
        /// Edits a patient's identity; a null id starts a new patient. The saved record is opened
        /// afterwards.
        /// </summary>
        private sealed partial class IdentityEditor
        {
            public PatientWorkspace workspace;
            public string id;

            /// <summary>Closing the portal sessions leaves the record open, with a notice.</summary>
            public void Reopen()
            {
                // Passed to Submit in Fill as the follow-up of RevokePortal, so the notice comes
                // after the revoke request.
                this.workspace.PortalSessionsRevoked();
            }

            internal sealed partial class IdentityForm
            {
                /// <summary>
                /// State shared by the Save, Saved and RevokePortal callbacks; Fill sets every
                /// field before it passes those methods to Submit.
                /// </summary>
                public IdentityEditor editor;
                public CancellationToken token;
                public IDictionary<string, object> data;
                public string firstName;
                public string lastName;
                public TextBox first;
                public TextBox last;
                public TextBox phone;
                public TextBox email;
                public TextBox address;
                public string[] genders;
                public ComboBox sex;
                public DatePicker dob;
                /// <summary>
                /// Fill seeds this with the editor's id (null for a new patient); Save overwrites
                /// it with the id returned by SavePatientAsync, and Saved reads it.
                /// </summary>
                public string nextId;

                public async Task Save()
                {
                    // The names as loaded go along with the edited inputs and the original field
                    // dictionary, so the save can compare old and new values.
                    this.nextId = await this.editor.workspace.SavePatientAsync(this.editor.id, this.data, this.firstName, this.lastName, this.first, this.last, this.phone, this.email, this.address, this.genders, this.sex, this.dob, this.token);
                }

                public void Saved()
                {
                    // Opens the id that Save stored, which for a new patient is the one the server
                    // returned.
                    this.editor.workspace.OpenSaved(this.nextId);
                }

                public async Task RevokePortal()
                {
                    // No is the default button; any answer other than Yes throws, so the action
                    // stops before a request is sent and the exception text carries the cancelled
                    // message.
                    if (MessageBox.Show(Window.GetWindow(this.editor.workspace), NativeLanguage.Text("Fermer les sessions actives du portail pour ce patient ?"), NativeLanguage.Text("Portail patient"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                    {
                        throw new InvalidOperationException(NativeLanguage.Text("Action annulée."));
                    }

                    // POSTs an EmptyPayload to the open patient's portal-sessions/revoke path,
                    // cancellable through the form's token.
                    await this.editor.workspace.api.DashboardWriteAsync(HttpMethod.Post, this.editor.workspace.PatientPath("portal-sessions/revoke"), new EmptyPayload(), this.token);
                }
            }

            public async Task Fill(StackPanel form, CancellationToken token)
            {
                IdentityForm identity = new IdentityForm();
                identity.editor = this;
                identity.token = token;
                // A new patient gets Fields(null) with no server read; otherwise patients/{id} is
                // read with the id URI-escaped, so "a b" is requested as patients/a%20b.
                identity.data = this.id == null
                    ? PatientWorkspace.Fields(null)
                    : PatientWorkspace.Fields(await this.workspace.api.DashboardReadAsync("patients/" + Uri.EscapeDataString(this.id), identity.token));
                identity.firstName = PatientWorkspace.Field(identity.data, "firstName");
                identity.lastName = PatientWorkspace.Field(identity.data, "lastName");
                identity.first = PatientWorkspace.IdentityNameInput(form, NativeLanguage.Text("Prénom"), identity.firstName);
                identity.last = PatientWorkspace.IdentityNameInput(form, NativeLanguage.Text("Nom"), identity.lastName);
                identity.phone = PatientWorkspace.Input(form, NativeLanguage.Text("Téléphone"), PatientWorkspace.Field(identity.data, "phone"), false);
                // Length caps: 20 characters for phone, 180 for e-mail, 255 for address.
                identity.phone.MaxLength = 20;
                // Phone and e-mail keep left-to-right flow even when the surrounding layout is
                // right-to-left.
                identity.phone.FlowDirection = FlowDirection.LeftToRight;
                identity.email = PatientWorkspace.Input(form, NativeLanguage.Text("E-mail"), PatientWorkspace.Field(identity.data, "email"), false);
                identity.email.MaxLength = 180;
                identity.email.FlowDirection = FlowDirection.LeftToRight;
                identity.address = PatientWorkspace.Input(form, NativeLanguage.Text("Adresse"), PatientWorkspace.Field(identity.data, "address"), false);
                identity.address.MaxLength = 255;
                // genders is matched by index with genderLabels; the empty string is the stored
                // value for the unspecified choice.
                identity.genders = new string[] { "", "female", "male", "other" };
                string[] genderLabels = new string[] { "Non renseigné", "Femme", "Homme", "Autre" };
                // An unknown or missing gender gives IndexOf -1, which Math.Max turns into 0, the
                // unspecified entry; e.g. "male" selects 2, "x" selects 0.
                identity.sex = PatientWorkspace.Select(form, NativeLanguage.Text("Genre"), genderLabels.Select(label => NativeLanguage.Text(label)).ToArray(), Math.Max(0, Array.IndexOf(identity.genders, PatientWorkspace.Field(identity.data, "gender"))));
                // DisplayDateEnd keeps the calendar from showing dates after today.
                identity.dob = new DatePicker
                {
                    DisplayDateEnd = DateTime.Today
                };
                DateTime birthDate;
                // Only an exact yyyy-MM-dd value fills the picker; any other stored text leaves it
                // empty.
                if (DateTime.TryParseExact(PatientWorkspace.Field(identity.data, "birthDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out birthDate))
                {
                    identity.dob.SelectedDate = birthDate;
                }

                // Target ties the label to the picker, so the label's access key moves focus to
                // it.
                form.Children.Add(new Label
                {
                    Content = NativeLanguage.Text("Date de naissance"),
                    Target = identity.dob
                });
                form.Children.Add(identity.dob);
                identity.nextId = this.id;
                this.workspace.Submit(form, NativeLanguage.Text("Enregistrer"), identity.Save, identity.Saved, null);
                // Revocation is offered only when an existing patient is being edited.
                if (this.id != null)
                {
                    this.workspace.Submit(form, NativeLanguage.Text("Révoquer l’accès au portail patient"), identity.RevokePortal, this.Reopen, null);
                }
            }
        }

        private async Task MedicalOverview(StackPanel form, CancellationToken token)
        {
            object result = await this.api.DashboardReadAsync(this.PatientPath("medical"), token);
            IDictionary<string, object> dictionary = PatientWorkspace.MedicalFields(result);
            // Checked after the read and before any control is built, so a cancelled load adds
            // nothing to the form.
            token.ThrowIfCancellationRequested();
            UniformGrid uniformGrid = new UniformGrid();
            uniformGrid.Rows = 2;
            uniformGrid.Columns = 2;
            uniformGrid.MaxWidth = 440.0;
            // Binding Height to the grid's own ActualWidth keeps it square; with MaxWidth 440 the
            // largest layout is 440 by 440 with 220-unit cells.
            uniformGrid.SetBinding(FrameworkElement.HeightProperty, new Binding("ActualWidth")
            {
                Source = uniformGrid
            });
            form.Children.Add(uniformGrid);
            // Tiles fill row by row: antecedents and allergies on top, habits and exams below.
            // Each takes a section key, a caption, a brush resource key and the mark resource
            // keys.
            uniformGrid.Children.Add(this.MedicalTile(dictionary, "antecedents", NativeLanguage.Text("Histoire médicale et phobie dentaire"), "PatientAccent", new string[]
            {
                "HistoryMark"
            }));
            uniformGrid.Children.Add(this.MedicalTile(dictionary, "allergies", NativeLanguage.Text("Substances et réactions"), "PatientDanger", new string[]
            {
                "AllergyMark"
            }));
            uniformGrid.Children.Add(this.MedicalTile(dictionary, "habits", NativeLanguage.Text("Tabac, alcool et autres habitudes"), "PatientWarning", new string[]
            {
                "TobaccoMark",
                "WineMark"
            }));
            uniformGrid.Children.Add(this.MedicalTile(dictionary, "exams", NativeLanguage.Text("Bilans et résultats"), "PatientFocus", new string[]
            {
                "ExamMark"
            }));
        }

        private sealed partial class CollectionScope
        {
            /// <summary>
            /// insurance, notes and medical pick the form variant; notes changes styling, titles
            /// and validation, and insurance adds required fields and a due-date check.
            /// </summary>
            public bool insurance;

            public bool notes;

            public bool medical;

            /// <summary>
            /// keys and labels are parallel: labels[i] captions the input for keys[i], and inputs
            /// are created in this order.
            /// </summary>
            public string[] keys;

            public string[] labels;

            public string path;

            public PatientWorkspace workspace;

            public string section;

            private static bool HasText(string v)
            {
                // Expects a non-null string; only its length is tested, so whitespace counts as
                // text.
                return v.Length > 0;
            }

            private void ReopenPatient()
            {
                // The current drawer is dismissed before the same patient is opened again.
                this.workspace.Dismiss();
                this.workspace.OpenPatient(this.workspace.patientId);
            }

            internal sealed partial class RecordScope
            {
                public PatientWorkspace.CollectionScope collection;

                public IDictionary<string, object> medicalData;

                /// <summary>
                /// Keys are the dictionaries built from plain-string items, compared by reference,
                /// and values are the original strings.
                /// </summary>
                public Dictionary<IDictionary<string, object>, string> legacyLabels;

                public IList<IDictionary<string, object>> records;

                public JavaScriptSerializer serializer;

                public string snapshot;

                /// <summary>
                /// Receives the complete new row list; Edit's save and delete both go through it.
                /// </summary>
                public Func<IList<IDictionary<string, object>>, Task> persist;

                /// <summary>
                /// AddNew calls this with null to open an empty form.
                /// </summary>
                public Action<IDictionary<string, object>> edit;

                public CancellationToken token;

                /// <summary>
                /// Non-string items go through Fields; a plain string becomes a one-entry row
                /// {"label": text} and is remembered in legacyLabels.
                /// </summary>
                public IDictionary<string, object> ToRecord(object item)
                {
                    if (!(item is string))
                    {
                        return PatientWorkspace.Fields(item);
                    }

                    Dictionary<string, object> dictionary = new Dictionary<string, object>
                    {
                        {
                            "label",
                            (string)item
                        }
                    };
                    this.legacyLabels.Add(dictionary, (string)item);
                    return dictionary;
                }

                public void Edit(IDictionary<string, object> record)
                {
                    StackPanel stackPanel = new StackPanel();
                    List<TextBox> inputs = new List<TextBox>();
                    // Only notes get this panel; it is handed to both Submit calls and appended
                    // after the buttons.
                    WrapPanel noteActions = this.collection.notes ? new WrapPanel() : null;
                    if (this.collection.notes)
                    {
                        stackPanel.Style = (Style)this.collection.workspace.FindResource("NoteEditor");
                    }

                    for (int i = 0; i < this.collection.keys.Length; i++)
                    {
                        // A new record starts with empty inputs; an existing one shows its stored
                        // values.
                        string text = (record == null) ? "" : PatientWorkspace.Field(record, this.collection.keys[i]);
                        inputs.Add(PatientWorkspace.Input(stackPanel, NativeLanguage.Text(this.collection.labels[i]), text, i == this.collection.keys.Length - 1));
                        // Preset buttons appear only under the first input, only for new records,
                        // and only in the habits and antecedents sections.
                        if ((i == 0) && (record == null) && (this.collection.section == "habits" || this.collection.section == "antecedents"))
                        {
                            WrapPanel item = new WrapPanel();
                            string[] array2 = (this.collection.section == "habits") ? new string[]
                            {
                                "Tabac",
                                "Alcool"
                            } : new string[]
                            {
                                "Phobie dentaire"
                            };
                            for (int j = 0; j < array2.Length; j++)
                            {
                                string preset = array2[j];
                                // A preset is hidden when any existing row's trimmed label matches
                                // it ignoring case, e.g. a row labelled " tabac " hides "Tabac".
                                if (!this.records.Any(row => string.Equals(PatientWorkspace.Field(row, "label").Trim(), preset, StringComparison.OrdinalIgnoreCase)))
                                {
                                    string label = preset;
                                    item.Children.Add(PatientWorkspace.ActionButton(NativeLanguage.Text(label), () =>
                                    {
                                        // Writes the untranslated preset into the first input and
                                        // moves focus to the second, so the collection needs at
                                        // least two keys.
                                        inputs[0].Text = label;
                                        inputs[1].Focus();
                                    }));
                                }
                            }

                            stackPanel.Children.Add(item);
                        }
                    }

                    Button button = this.collection.workspace.Submit(stackPanel, this.collection.notes ? NativeLanguage.Text("Enregistrer la note") : NativeLanguage.Text("Enregistrer"), async () =>
                    {
                        // The first input is always required, the second for insurance and notes,
                        // the third for insurance; throwing here stops the save before persist.
                        if (inputs[0].Text.Trim().Length == 0 || ((this.collection.insurance || this.collection.notes) && inputs[1].Text.Trim().Length == 0) || (this.collection.insurance && inputs[2].Text.Trim().Length == 0))
                        {
                            throw new InvalidOperationException(this.collection.notes ? NativeLanguage.Text("Renseignez le titre et le contenu de la note.") : NativeLanguage.Text("Renseignez les champs obligatoires."));
                        }

                        // Copying keeps the shown record unchanged until persist, and keeps any
                        // fields that are not in keys.
                        Dictionary<string, object> dictionary = (record == null) ? new Dictionary<string, object>() : new Dictionary<string, object>(record);
                        if (!dictionary.ContainsKey("id"))
                        {
                            // Only a record without an id gets a new GUID; existing ids are kept.
                            dictionary["id"] = Guid.NewGuid().ToString();
                        }

                        for (int i = 0; i < this.collection.keys.Length; i++)
                        {
                            dictionary[this.collection.keys[i]] = inputs[i].Text.Trim();
                        }

                        DateTime due;
                        // For insurance the fourth input is an optional yyyy-MM-dd date; text that
                        // is only whitespace passes the length test, trims to empty and is
                        // rejected. The valid value is stored as trimmed text, not reformatted.
                        if (this.collection.insurance && inputs[3].Text.Length > 0 && !DateTime.TryParseExact(inputs[3].Text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out due))
                        {
                            throw new InvalidOperationException(NativeLanguage.Text("Saisissez l’échéance au format AAAA-MM-JJ."));
                        }

                        if (this.collection.notes && record == null)
                        {
                            // Notes get today's date only when created; an edited note keeps the
                            // date copied from the record.
                            dictionary["date"] = DateTime.Today.ToString("yyyy-MM-dd");
                        }

                        List<IDictionary<string, object>> rows = this.records.ToList();
                        if (record == null)
                        {
                            // New rows go at the top of the list.
                            rows.Insert(0, dictionary);
                        }
                        else
                        {
                            // IndexOf finds the record by reference; the new dictionary is not in
                            // legacyLabels, so an edited string row is stored as a dictionary from
                            // then on.
                            rows[rows.IndexOf(record)] = dictionary;
                        }

                        await this.persist(rows);
                    }, () =>
                    {
                        // After a successful save the drawers close and the patient reopens, so
                        // lists are read again.
                        PatientWorkspace.CloseDrawers(this.collection.workspace);
                        this.collection.workspace.OpenPatient(this.collection.workspace.patientId);
                    }, noteActions);
                    if (this.collection.notes)
                    {
                        button.Style = (Style)this.collection.workspace.FindResource("NotePrimary");
                        button.Tag = this.collection.workspace.FindResource("NoteSaveMark");
                        button.MinHeight = 40.0;
                    }

                    if (record != null)
                    {
                        string label = this.collection.notes ? NativeLanguage.Text("Supprimer la note") : NativeLanguage.Text("Supprimer");
                        Button button2 = this.collection.workspace.Submit(stackPanel, label, async () =>
                        {
                            string question = this.collection.notes ? NativeLanguage.Text("Supprimer cette note du dossier ?") : NativeLanguage.Text("Supprimer cet élément du dossier ?");
                            // The dialog's caption is the collection title; anything but Yes
                            // throws the cancelled message and nothing is removed.
                            if (MessageBox.Show(Window.GetWindow(this.collection.workspace), question, PatientWorkspace.CollectionTitle(this.collection.section), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                            {
                                throw new InvalidOperationException(NativeLanguage.Text("Action annulée."));
                            }

                            // Removes the row by reference; every other row keeps its place.
                            await this.persist(this.records.Where(r => r != record).ToList());
                        }, () =>
                        {
                            PatientWorkspace.CloseDrawers(this.collection.workspace);
                            this.collection.workspace.OpenPatient(this.collection.workspace.patientId);
                        }, noteActions);
                        if (this.collection.notes)
                        {
                            button2.Style = (Style)this.collection.workspace.FindResource("DashQuiet");
                            button2.SetResourceReference(Control.ForegroundProperty, "PatientDanger");
                            button2.Margin = new Thickness(8.0, 8.0, 0.0, 3.0);
                            button2.MinHeight = 40.0;
                        }
                    }

                    if (this.collection.notes)
                    {
                        stackPanel.Children.Add(noteActions);
                    }

                    // Notes are titled new or edit note; other collections use their collection
                    // title.
                    this.collection.workspace.Present(this.collection.notes ? ((record == null) ? NativeLanguage.Text("Nouvelle note") : NativeLanguage.Text("Modifier la note")) : PatientWorkspace.CollectionTitle(this.collection.section), stackPanel, false);
                    if (this.collection.notes)
                    {
                        // Note forms put focus on the title input once shown.
                        inputs[0].Focus();
                    }
                }

                public void AddNew()
                {
                    this.edit(null);
                }

                /// <summary>
                /// A plain-string row that is still the same object goes back as its original
                /// string; every other row is stored as a dictionary.
                /// </summary>
                public object ToStored(IDictionary<string, object> row)
                {
                    string result;
                    if (!this.legacyLabels.TryGetValue(row, out result))
                    {
                        return row;
                    }

                    return result;
                }
            }
        }
    }
}
