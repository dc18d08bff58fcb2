/*
 * Builds the settings home screen and the passkey list screen, plus the follow-up steps run after
 * a save or a passkey registration. Home lays out one tile per section that the current Access may
 * open. Communication modules go into a second grid whose column count is bound to the main grid.
 * Home then reads settings and dental acts and passes readiness flags to HomeStatus, which gets a
 * per-page map of hidden status lines. Keys lists stored WebAuthn credentials, and each remove
 * button deletes one and then rebuilds the same screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Automation;
namespace CyteRel.Native
{
public sealed partial class SettingsView : CabinetPage
{
async System.Threading.Tasks.Task Home()
{
Screen(NativeLanguage.Text("Réglages"), null, "Retour", null);
Button(Actions, NativeLanguage.Text("Modifier le cabinet"), VisitPractice, true, false);
AddAppearanceCards();
Body.Children.Add(Label(NativeLanguage.Text("Catégories de réglages"), 19, true, false));
var grid = new UniformGrid { Columns = 2 };
Body.Children.Add(grid);
// The column count follows the width: 640 or wider gives 2 columns, and narrower gives 1, so
// resizing to 600 drops to a single column.
grid.SizeChanged += (sender, size) =>
{
int columns = size.NewSize.Width >= 640 ? 2 : 1;
grid.Columns = columns;
};
var communication = new UniformGrid();
// The binding keeps communication tiles in step with the main grid's responsive column count
// without a second size handler.
communication.SetBinding(UniformGrid.ColumnsProperty, new Binding("Columns") { Source = grid });
var openLines = new Dictionary<WorkspacePage, TextBlock>();
foreach (var section in Sections)
{
var items = section.Value;
var target = section.Key;
var module = WebModule.Find(target);
// Sections with an unknown module, or one that Access can't open, get neither a tile nor a status
// line.
if (module == null || !module.CanOpen(Access)) continue;
var tile = Button(module.IsCommunication ? communication : grid, module.Title, () => Visit(target), false, false);
tile.HorizontalAlignment = HorizontalAlignment.Stretch;
tile.HorizontalContentAlignment = HorizontalAlignment.Stretch;
tile.VerticalContentAlignment = VerticalAlignment.Top;
tile.Padding = new Thickness(15);
tile.Margin = new Thickness(0, 3, 10, 9);
var content = new StackPanel();
tile.Content = content;
// The section's first item becomes the large accent glyph and its second the translated
// description, so each Sections value needs at least two entries.
var icon = Label(items[0], 22, true, false);
icon.SetResourceReference(TextBlock.ForegroundProperty, "PatientAccent");
content.Children.Add(icon);
content.Children.Add(Label(module.Title, 16, true, false));
content.Children.Add(Label(NativeLanguage.Text(items[1]), 13, false, true));
// The line starts empty and collapsed, and it is stored by page so the later checks can fill it
// in.
var openLine = Label("", 12, true, false);
openLine.Visibility = Visibility.Collapsed;
content.Children.Add(openLine);
openLines[target] = openLine;
AutomationProperties.SetName(tile, module.Title);
}
// The communication heading and grid are added only if at least one communication tile passed the
// access filter.
if (communication.Children.Count > 0)
{
var communicationLabel = Label(NativeLanguage.Text("Communication"), 19, true, false);
communicationLabel.Margin = new Thickness(0, 14, 0, 0);
Body.Children.Add(communicationLabel);
Body.Children.Add(communication);
}
try
{
if (Can("PRACTICE_VIEW"))
{
var item = new DayRow(await Read("settings/get"));
// Each part counts as ready when the user lacks the manage right or every listed field is
// non-empty. Billing also needs billingEmail or, failing that, email. Both parts must hold for the
// Practice tile.
var practiceReady = !Can("PRACTICE_MANAGE") || new[] { "name", "email", "phone", "address", "country", "practiceType", "year" }.All(key => item.Text(key) != "");
var billingReady = !Can("BILLING_MANAGE") || new[] { "taxId", "billingAddress", "country", "paymentMethod" }.All(key => item.Text(key) != "") && (item.Text("billingEmail") != "" || item.Text("email") != "");
HomeStatus(openLines, WorkspacePage.Practice, practiceReady && billingReady);
// Digital is ready as soon as any one social link or notification setting is non-empty.
HomeStatus(openLines, WorkspacePage.Digital, new[] { "website", "facebook", "youtube", "x", "linkedin", "instagram" }.Any(key => item.Text(key) != "") || new[] { "notificationsSMS", "notificationsPush", "notificationsEmail" }.Any(key => item.Text(key) != ""));
}
if (Can("CATALOG_MANAGE") && Can("PATIENT_VIEW"))
{
var raw = await Read("dental-acts");
var all = DayRow.List(raw);
// Acts whose payload has dentalProvider 2 are dropped. An act with no payload counts as 0 and
// stays.
var catalog = all.Where(item => (item.Child("payload") == null ? 0 : item.Child("payload").Number("dentalProvider")) != 2).ToList();
// At least one act must remain, and every remaining act needs a label, a non-empty locations
// array, and no numeric min, TJM or taux.
HomeStatus(openLines, WorkspacePage.MedicalActs, catalog.Count > 0 && catalog.All(item => item.Text("normalizedLabel") != "" && !IsNumber(item.Get("min")) && !IsNumber(item.Get("TJM")) && !IsNumber(item.Get("taux")) && item.Get("locations") is object[] areas && areas.Length > 0));
}
}
catch (UnauthorizedAccessException) { throw; }
catch (InvalidOperationException)
{
// A failed read keeps the tiles already built and adds a retry, while UnauthorizedAccessException
// is rethrown above instead of shown.
SetNotice(NativeLanguage.Text("Certains réglages n’ont pas pu être vérifiés."));
Button(Actions, NativeLanguage.Text("Réessayer"), Retry, false, false);
}
}
async System.Threading.Tasks.Task Saved()
{
Dirty = false;
await LoadPage();
// The notice is posted only after LoadPage has finished rebuilding.
SetNotice(NativeLanguage.Text("Modifications enregistrées."));
}
async System.Threading.Tasks.Task Keys()
{
Screen(section.Title, null, "Retour", null);
Button(Actions, NativeLanguage.Text("Actualiser"), RefreshKeys, false, false);
var create = Button(Actions, NativeLanguage.Text("Créer une clé d’accès"), CreateKey, true, false);
// The create button stays visible but disabled where passkeys aren't supported, and an explanation
// is added below it.
create.IsEnabled = WindowsPasskeys.IsSupported;
if (!create.IsEnabled) Body.Children.Add(Label(NativeLanguage.Text("La création de clés d’accès nécessite Windows Hello ou une clé de sécurité compatible."), 13, false, true));
var rows = Rows(new DayRow(await Read("webauthn/credentials")), "credentials");
var list = Card(Body, NativeLanguage.Text("Clés enregistrées · ") + rows.Count);
if (rows.Count == 0) list.Children.Add(Label(NativeLanguage.Text("Aucune clé d’accès enregistrée pour votre compte."), 14, false, true));
for (var i = 0; i < rows.Count; i++)
{
var item = rows[i];
// Keys without a label are named by their 1-based position, so the third row becomes "Clé d’accès
// 3".
var name = string.IsNullOrWhiteSpace(item.Text("label")) ? NativeLanguage.Text("Clé d’accès ") + (i + 1) : item.Text("label");
var wrap = new DockPanel { Margin = new Thickness(0, 9, 0, 4) };
list.Children.Add(wrap);
var actions = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
DockPanel.SetDock(actions, Dock.Right);
wrap.Children.Add(actions);
Button(actions, NativeLanguage.Text("Retirer"), delegate { Run(async delegate
{
if (!Confirm(NativeLanguage.Text("Retirer « ") + name + NativeLanguage.Text(" » des clés de connexion ?"))) return;
// The Id is URI-escaped into the path, and after the delete Keys rebuilds the whole screen before
// the notice is set.
await Write(HttpMethod.Delete, "webauthn/credentials/" + Uri.EscapeDataString(item.Id), null);
await Keys();
SetNotice(NativeLanguage.Text("Clé d’accès retirée."));
}); }, false, true);
var details = new StackPanel();
wrap.Children.Add(details);
details.Children.Add(Label(name, 15, true, false));
var createdAt = LocalDate(item.Text("createdAt"));
var lastUsed = LocalDate(item.Text("lastUsedAt"));
if (createdAt != "") details.Children.Add(Label(NativeLanguage.Text("Créée le ") + createdAt, 13, false, true));
details.Children.Add(Label(lastUsed == "" ? NativeLanguage.Text("Jamais utilisée") : NativeLanguage.Text("Dernière utilisation le ") + lastUsed, 13, false, true));
}
}
async System.Threading.Tasks.Task RegisterKey()
{
// The token is taken before the native dialog so it can be checked once the await returns.
var token = Token;
try
{
await Api.RegisterPasskeyAsync(new WindowInteropHelper(Window.GetWindow(this)).EnsureHandle());
}
catch (OperationCanceledException)
{
// A user cancel only shows a notice if the page's own token isn't cancelled, and otherwise the
// cancellation propagates.
token.ThrowIfCancellationRequested();
SetNotice(NativeLanguage.Text("Création de la clé annulée."));
return;
}
// The same check runs on success before the list is reloaded.
token.ThrowIfCancellationRequested();
await Keys();
SetNotice(NativeLanguage.Text("Clé d’accès enregistrée."));
}
}
}
