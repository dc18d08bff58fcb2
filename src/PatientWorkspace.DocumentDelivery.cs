/*
 * Builds two sheets that e-mail documents of the open patient's session. One sends a care report
 * and the other sends a chosen set of invoices, prescriptions and signed consents. Both read a
 * delivery record from the session's document-delivery path and show the recipient through
 * DisplayDeliveryAddress. A confirmation checkbox must be ticked before the submit button is
 * enabled. On submit, each paper is rendered to a PDF, sent as base64 with a nonce and confirmed =
 * true, and the send counts as done only when the reply's "sent" is the boolean true.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Automation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Forms = System.Windows.Forms;
using WdBrush = System.Windows.Media.Brush;
using WdBrushes = System.Windows.Media.Brushes;
using WdColors = System.Windows.Media.Colors;
using WdColor = System.Windows.Media.Color;
using WdMessageBox = System.Windows.MessageBox;
using WdSize = System.Windows.Size;

namespace CyteRel.Native
{
public partial class PatientWorkspace
{
/// <summary>
/// One selectable attachment in the session-documents sheet, tying its checkbox to the kind and id
/// posted for it and to the renderer that builds its PDF.
/// </summary>
sealed class DeliveryDocument
{
public string Kind;
public string Id;
public string Name;
public CheckBox Checkbox;
/// <summary>
/// An estimated byte count that is added to the running total before any PDF is rendered. For
/// example, an invoice counts as 64 KB.
/// </summary>
public int Size;
// Read the optionally overridden paper template only when the selected
// attachments are assembled, not each time the delivery panel is rebuilt.
public Func<Dictionary<string, object>, FlowDocument> Paper;
}

/// <summary>The session document delivery of the open patient.</summary>
string DeliveryPath() { return "patients/" + Uri.EscapeDataString(patientId) + "/sessions/document-delivery"; }
/// <summary>The session's context as the delivery names its source; the same pairs make its query.</summary>
static Dictionary<string, string> DeliverySource(IDictionary<string, object> context) { return (context ?? new Dictionary<string, object>()).Where(pair => pair.Value is string || pair.Value is ValueType).ToDictionary(pair => pair.Key, pair => Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture)); }
/// <summary>
/// Joins escaped pairs with "&amp;", so {"a b": "1"} gives "a%20b=1". An empty source gives "",
/// which leaves a trailing "?" on the read path.
/// </summary>
static string DeliveryQuery(Dictionary<string, string> source) { return string.Join("&", source.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))); }
/// <summary>
/// The source keeps only string and value-type context entries, formatted with the invariant
/// culture, so nested objects never reach the query or the posted source.
/// </summary>
internal void SendCareReport(IDictionary<string, object> context)
{ var source = DeliverySource(context); var path = DeliveryPath();
// The report is read from the care-report sub-path with the query, but delivered to the bare path
// with the filtered source.
RunSheet(NativeLanguage.Text("Envoyer le rapport de soins"), (form, token) => SendCareReportAsync(path, source, DeliveryQuery(source), form, token)); }
internal void SendSessionDocuments(IDictionary<string, object> context)
{ var patient = PatientName.Text; var path = DeliveryPath();
// The query-bearing path is used to read the session, and the bare path is used to deliver; the
// raw context is posted as the source.
RunSheet(NativeLanguage.Text("Envoyer les documents de la séance"), (form, token) => SendSessionDocumentsAsync(patient, path + "?" + DeliveryQuery(DeliverySource(context)), path, context, form, token)); }
/// <summary>
/// Shows where the e-mail goes. True when the delivery names an e-mail address; otherwise the
/// form says that the patient has none and nothing can be sent.
/// </summary>
bool DisplayDeliveryAddress(StackPanel form, DayRow delivery)
{ var address = delivery.Text("recipient").Trim(); var usable = address.Contains("@");
// Any text containing "@" counts as usable, so "a@b" passes and "" does not. A usable line is
// forced left-to-right so the address reads in order.
var line = Text(usable ? NativeLanguage.Text("Destinataire · ") + address : NativeLanguage.Text("Aucune adresse e-mail utilisable n’est enregistrée pour ce patient."), 14, usable); line.FlowDirection = usable ? FlowDirection.LeftToRight : line.FlowDirection;
if (!usable) line.SetResourceReference(TextBlock.ForegroundProperty, "PatientDanger"); form.Children.Add(line); return usable; }
/// <summary>An invoice of the session as its printed paper.</summary>
static FlowDocument SessionInvoicePaper(string patient, IDictionary<string, object> invoice, Dictionary<string, object> config)
{ return InvoicePaper.Render(config, NativeLanguage.Text("Facture"), patient, new DayRow(invoice), PatientPaneControls.Str(invoice, "reference")); }
/// <summary>
/// Reads the report, builds a preview card and two checkboxes, then wires a submit action that
/// renders, checks and posts one PDF.
/// </summary>
async Task SendCareReportAsync(string path, Dictionary<string, string> source, string query, StackPanel form, CancellationToken token)
{ var delivery = new DayRow(await api.DashboardReadAsync(path + "/care-report?" + query, token)); token.ThrowIfCancellationRequested();
// A missing report or one with an empty id fails before any part of the form is built.
var report = delivery.Child("report"); if (report == null || string.IsNullOrEmpty(report.Id)) throw new InvalidOperationException(NativeLanguage.Text("Le rapport de cette séance est indisponible."));
var identity = new Dictionary<string, object>();
// Practice document defaults are loaded only with PRACTICE_VIEW; otherwise the identity is empty,
// and in both cases practiceName comes from the report.
if (access.Can("PRACTICE_VIEW")) identity = DocumentStudio.Map(new DayRow(await api.DashboardReadAsync("practice-configurations/document-defaults", token)).Get("value"));
token.ThrowIfCancellationRequested(); identity["practiceName"] = report.Text("practice");
// Empty parts are dropped, so a report with a patient but no date gives just the patient name with
// no separator.
var subject = string.Join("   ·   ", new[] { report.Text("patient"), PatientPaneControls.Date(report.Text("date")) }.Where(x => x != ""));
var address = delivery.Text("recipient"); var canSend = DisplayDeliveryAddress(form, delivery);
// The note preview stays hidden until the include checkbox is ticked.
var note = report.Text("note"); var noteText = Text(NativeLanguage.Text("Note de séance") + Environment.NewLine + note, 14); noteText.Visibility = Visibility.Collapsed;
var card = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Margin = new Thickness(0,12,0,10), Child = new StackPanel { Margin = new Thickness(12), Children = { Text(NativeLanguage.Text("Rapport de soins"), 19, true), Text(subject, 15, true), Text(report.Text("body"), 14), noteText } } };
card.SetResourceReference(Border.BorderBrushProperty, "PatientBorder"); form.Children.Add(card);
// With no note there is nothing to include, so the option is hidden.
var include = new CheckBox { Content = NativeLanguage.Text("Inclure la note de séance dans le rapport"), Margin = new Thickness(0,4,0,8), Visibility = note == "" ? Visibility.Collapsed : Visibility.Visible }; form.Children.Add(include);
var confirm = new CheckBox { Content = NativeLanguage.Text("J’ai vérifié le rapport et l’adresse du patient."), Margin = new Thickness(0,4,0,8) }; form.Children.Add(confirm);
// The nonce is made once per sheet and reused by every retry of this submit. The body is rebuilt
// from the report on each attempt, so a note is never appended twice.
var nonce = Guid.NewGuid().ToString("N"); var send = Submit(form, NativeLanguage.Text("Envoyer le rapport par e-mail"), async () =>
{ if (!canSend || confirm.IsChecked != true) throw new InvalidOperationException(NativeLanguage.Text("Vérifiez le rapport et le destinataire."));
var body = report.Text("body");
if (include.IsChecked == true) body = body + Environment.NewLine + "Note de séance" + Environment.NewLine + note;
var paper = StudioPaper.Render(DocumentStudio.Family("patient"), identity, "Rapport de soins", subject, body);
var pdf = NativeRecordPdf.Create(paper);
// The limit is 8 × 1024 × 1024 = 8,388,608 bytes, checked on the raw PDF before base64 encoding.
try { if (pdf.Length > 8 * 1024 * 1024) throw new InvalidOperationException(NativeLanguage.Text("Le rapport dépasse la limite de 8 Mo.")); var document = new { kind = "care_report", id = report.Id, pdf = Convert.ToBase64String(pdf.ToArray()) };
// The note choice is locked before posting so it cannot change while the PDF is being sent.
include.IsEnabled = false;
// Any reply other than a boolean true for "sent" is treated as a failure; the finally clause
// disposes the PDF stream either way.
var sent = new DayRow(await api.DeliverSessionDocumentsAsync(path, new { source, recipient = address, documents = new[] { document }, nonce, confirmed = true }, token)); if (!object.Equals(sent.Get("sent"), true)) throw new InvalidOperationException(NativeLanguage.Text("Le service d’e-mail n’a pas confirmé l’envoi.")); }
finally { pdf?.Dispose(); }
}, () => { Dismiss(); Present(NativeLanguage.Text("Rapport envoyé"), new StackPanel { Children = { Text(NativeLanguage.Text("Le rapport de soins de ") + report.Text("patient") + NativeLanguage.Text(" a été envoyé à ") + address + ".", 14) } }); });
// Send follows the confirmation, but stays disabled when there is no usable address.
send.IsEnabled = false; confirm.Checked += (s, e) => send.IsEnabled = canSend; confirm.Unchecked += (s, e) => send.IsEnabled = false;
// Changing the note choice alters the report, so it clears the confirmation, which disables send
// until the user checks again.
RoutedEventHandler revise = (s, e) => { noteText.Visibility = include.IsChecked == true ? Visibility.Visible : Visibility.Collapsed; confirm.IsChecked = false; }; include.Checked += revise; include.Unchecked += revise;
}
/// <summary>
/// The path parameter carries the query and is only read from; the delivery parameter is the bare
/// path that receives the post.
/// </summary>
async Task SendSessionDocumentsAsync(string patient, string path, string delivery, IDictionary<string,object> context, StackPanel form, CancellationToken token)
{
var session = new DayRow(await api.DashboardReadAsync(path, token)); token.ThrowIfCancellationRequested();
var recipient = session.Text("recipient"); var version = session.Text("version"); var canSend = DisplayDeliveryAddress(form, session);
var confirmation = new CheckBox { Content = NativeLanguage.Text("J’ai vérifié l’adresse du patient et les pièces choisies."), Margin = new Thickness(0,4,0,8) }; form.Children.Add(confirmation);
// docs is filled by add further down, after the submit action is created; the action reads it only
// when it runs.
var docs = new List<DeliveryDocument>(); var nonce = ""; var previous = ""; Dictionary<string,object> cachedConfig = null;
var send = Submit(form, NativeLanguage.Text("Envoyer les pièces par e-mail"), async () =>
{ var selected = docs.Where(document => document.Checkbox.IsChecked == true).ToArray(); if (confirmation.IsChecked != true || selected.Length == 0) throw new InvalidOperationException(NativeLanguage.Text("Vérifiez l’adresse et choisissez les pièces à envoyer.")); if (selected.Length > 8) throw new InvalidOperationException(NativeLanguage.Text("Choisissez jusqu’à huit pièces par e-mail."));
// The nonce stays the same while the selection key is unchanged, so retrying
// "invoice:12|consent:7" reuses it. A different selection gets a fresh nonce.
var selection = string.Join("|", selected.Select(document => document.Kind + ":" + document.Id)); if (previous != selection) { previous = selection; nonce = Guid.NewGuid().ToString("N"); }
// Invoice layout settings are fetched once, with the schema and the practice defaults requested in
// parallel, and are cached for later submits.
if (selected.Any(document => document.Kind == "invoice") && cachedConfig == null)
{ var family = DocumentStudio.Family("invoice"); var schemaTask = api.DashboardReadAsync(family.path, token); var configTask = api.DashboardReadAsync("practice-configurations/document-defaults", token); await Task.WhenAll(schemaTask, configTask);
// The family's default seed is merged with the stored schema and then resolved against the
// practice defaults.
cachedConfig = DocumentStudio.Resolve(DocumentStudio.Merge(family.seeds["default"], family.Extract(schemaTask.Result, "default")), DocumentStudio.Map(new DayRow(configTask.Result).Get("value")), family.templateField); }
// The total starts from the estimates. For example, an invoice plus a consent counts as 65,536 +
// 262,144 = 327,680 bytes before their PDFs.
var total = selected.Sum(document => document.Size);
var documents = new List<object>(); foreach (var document in selected) { var item = new Dictionary<string,object>{{"kind",document.Kind},{"id",document.Id}};
// Each PDF length is added right after rendering, so an oversized selection stops before the
// remaining papers are rendered.
if (document.Paper != null) { var paper = document.Paper(cachedConfig); using (var pdf = NativeRecordPdf.Create(paper)) { total += (int)pdf.Length; if (total > DeliveryLimit) throw new InvalidOperationException(NativeLanguage.Text("Les pièces jointes dépassent 8 Mo. Sélectionnez moins de documents.")); item["pdf"] = Convert.ToBase64String(pdf.ToArray()); } }
documents.Add(item); }
// This repeats the limit check for selections where no PDF was rendered.
if (total > DeliveryLimit) throw new InvalidOperationException(NativeLanguage.Text("Les pièces jointes dépassent 8 Mo. Sélectionnez moins de documents."));
var sent = new DayRow(await api.DeliverSessionDocumentsAsync(delivery, new { source = context, recipient, documents, version, nonce, confirmed = true }, token)); if (!object.Equals(sent.Get("sent"), true)) throw new InvalidOperationException(NativeLanguage.Text("Le service d’e-mail n’a pas confirmé l’envoi.")); }, () => { Dismiss(); Present(NativeLanguage.Text("Documents envoyés"), new StackPanel { Children = { Text(NativeLanguage.Text("Pièces envoyées à ") + recipient + ".", 14) } }); });
// The care report goes in its own e-mail, from its own sheet.
form.Children.Add(ActionButton(NativeLanguage.Text("Envoyer le rapport de soins"), () => SendCareReport(context)));
// Every call in this method passes check = false, so no document starts selected. The automation
// name lets screen readers announce the checkbox with its label.
void add(string kind, string id, string label, bool check, int size, Func<Dictionary<string,object>,FlowDocument> render)
{ var item = new CheckBox { Content = Text(label, 14), IsChecked = check, Margin = new Thickness(0,5,0,4), MinHeight = 33 }; AutomationProperties.SetName(item, label); form.Children.Add(item); docs.Add(new DeliveryDocument { Kind = kind, Id = id, Checkbox = item, Size = size, Paper = render }); }
// Documents are listed only when the address is usable, so without one the list stays empty and
// send cannot be enabled.
if (canSend)
{ var entry = session.Child("entry");
// Cancelled invoices ("annulée") and invoices whose context does not match this session are left
// out.
// The invoices are the patient's billing entries, read only with BILLING_MANAGE.
var invoices = access.Can("BILLING_MANAGE") ? ListOf(new DayRow(await api.RecordBillingAsync(patientId, token)).Get("items")) : new List<IDictionary<string,object>>(); token.ThrowIfCancellationRequested();
// Each matching invoice is offered with a 64 KB estimate and renders through the cached invoice
// configuration.
foreach (var invoice in invoices.Where(invoice => PatientPaneControls.Str(invoice,"statut")!="annulée" && PatientPaneControls.Matches(context, DocumentStudio.Get(invoice,"context") as IDictionary<string,object>))) add("invoice", PatientPaneControls.Str(invoice,"id"), NativeLanguage.Text("Facture du ")+PatientPaneControls.Date(PatientPaneControls.Str(invoice,"date")),false,64*1024,config => SessionInvoicePaper(patient, invoice, config));
// The loop over true then false lists the prescription before the consent. Either one is skipped
// when missing or without an id, and both renderers ignore the configuration.
foreach (var prescription in new[] { true, false }) { var payload = session.Child(prescription ? "prescription" : "consent"); if (payload == null || string.IsNullOrEmpty(payload.Id)) continue; add(prescription ? "prescription" : "consent", payload.Id, (prescription ? NativeLanguage.Text("Ordonnance du ") : NativeLanguage.Text("Consentement signé du "))+PatientPaneControls.Date(payload.Text("date")),false,prescription ? 128*1024 : 256*1024,config => prescription ? PrescriptionViewer.CreatePaper(patient, payload.Text("medication"), payload.Text("instructions"), entry) : ConsentPaper(patient, payload, entry)); }
}
// Handlers are attached after every add, and update runs once so the button reflects the initial
// state.
send.IsEnabled = false; Action update = () => send.IsEnabled = canSend && confirmation.IsChecked == true && docs.Any(document => document.Checkbox.IsChecked == true); confirmation.Checked += (s,e) => update(); confirmation.Unchecked += (s,e) => update(); foreach(var document in docs) { document.Checkbox.Checked += (s,e) => update(); document.Checkbox.Unchecked += (s,e) => update(); } update();
}
}
}
