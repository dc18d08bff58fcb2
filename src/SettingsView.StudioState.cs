/*
 * Builds and drives the practice settings screens for messaging channels, monthly messaging usage,
 * the voice reception assistant and the document studio preview. Each screen reads JSON through
 * Read, wraps it in DayRow, and builds cards, fields and buttons on the shared view. Saves go
 * through Write, and the view's Dirty flag blocks steps that need saved data first. Channel saving
 * and SMS verification share one ChannelForm. DocumentStudioState keeps the document draft, the
 * preview page and layout state, and its delegates call back into its own methods to refresh them.
 */
namespace CyteRel.Native;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Microsoft.Win32;

public sealed partial class SettingsView : CabinetPage
{
	private sealed partial class ChannelForm
	{
		/// <summary>
		/// Owning view; every server call, notice and Dirty change from this form goes through it.
		/// </summary>
		public SettingsView view = null!;

		public string channel = null!;

		public string name = null!;

		public TextBox phone = null!;

		public CheckBox enabled = null!;

		/// <summary>
		/// Optional; when absent, acceptsAssistantMessages is sent as false.
		/// </summary>
		public CheckBox? assistant;

		/// <summary>
		/// Dirty is cleared only after the PUT succeeds, so a failed write leaves unsaved changes
		/// flagged. The messaging screen is then reloaded from the server before the notice is
		/// shown.
		/// </summary>
		public async Task Save()
		{
			await view.Write(HttpMethod.Put, "messaging/settings/" + channel, new { phone = phone.Text.Trim(), enabled = enabled.IsChecked == true, acceptsAssistantMessages = assistant?.IsChecked == true });
			view.Dirty = false;
			await view.Messaging();
			view.SetNotice(NativeLanguage.Text("Canal enregistré."));
		}

		internal sealed partial class SmsVerification
		{
			public ChannelForm channelForm = null!;

			public string action = null!;

			public string? code;

			/// <summary>
			/// Refuses to run while edits are unsaved, so the number verified is the one stored on
			/// the server. The channel's entry from the response is handed to Sender to redraw that
			/// channel; code may be null for steps that only send.
			/// </summary>
			public async Task Verify()
			{
				Require(!channelForm.view.Dirty, NativeLanguage.Text("Enregistrez d’abord vos modifications."));
				DayRow result = new(await channelForm.view.Write(HttpMethod.Post, "messaging/sms/" + action, new { target = channelForm.phone.Text.Trim(), code = code }));
				channelForm.view.Sender(channelForm.channel, channelForm.name, result.Child("channels").Child(channelForm.channel));
			}
		}
	}

	private sealed class VerificationSteps
	{
		public ChannelForm channelForm = null!;

		/// <summary>
		/// Receives a step path and an optional code; confirmation reuses it with the typed code.
		/// </summary>
		public Action<string, string?> request = null!;

		public void SendCode()
		{
			request("verification/send", null);
		}

		public void RefreshApproval()
		{
			request("approval/refresh", null);
		}
	}

	private sealed class CodeConfirmation
	{
		public VerificationSteps steps = null!;

		public ChannelForm channelForm = null!;

		public TextBox code = null!;

		public void ConfirmCode()
		{
			steps.request("verification/confirm", code.Text.Trim());
		}
	}

	/// <summary>
	/// A stored configuration is sent back wrapped in "value", the shape in which it is read.
	/// </summary>
	private sealed class ValueEnvelope<T>(T value)
	{
		public T value { get; } = value;
	}

	/// <summary>
	/// The period is URI-escaped before it goes into the query. The Show button reloads this whole
	/// screen for the new month. Only sms, whatsapp and rcs are shown, in that order, and a channel
	/// missing from the response gets no card.
	/// </summary>
	private async Task Usage(string period)
	{
		DayRow data = new(await Read("messaging/usage?period=" + Uri.EscapeDataString(period)));
		Screen(NativeLanguage.Text("Utilisation de la messagerie"), ShowMessaging, "Messagerie");
		StackPanel controls = Card(Body);
		TextBox month = Input(controls, NativeLanguage.Text("Mois (AAAA-MM)"), period);
		Button(controls, NativeLanguage.Text("Afficher"), delegate
		{
			Run(() => Usage(month.Text.Trim()));
		});
		var channels = data.Child("channels");
		if (channels != null)
		{
			foreach (var channel in new[] { "sms", "whatsapp", "rcs" })
			{
				var item = channels.Child(channel);
				if (item != null)
				{
					var panel = Card(Body, channel.ToUpperInvariant());
					Fact(panel, NativeLanguage.Text("Envoyés"), item.Text("sent"));
					Fact(panel, NativeLanguage.Text("Reçus"), item.Text("received"));
					Fact(panel, NativeLanguage.Text("Échecs"), item.Text("failed"));
					Fact(panel, NativeLanguage.Text("En attente"), item.Text("pending"));
				}
			}
		}
	}

	/// <summary>
	/// Country can be changed only when the practice has no country yet, and the inbound number is
	/// read-only once the practice has a phone. Only the first five Languages entries are offered
	/// as toggles.
	/// </summary>
	private async Task Voice()
	{
		DayRow data = new(await Read("voice-assistant/settings"));
		var settings = data.Child("settings");
		var practice = data.Child("practice");
		Heading(null);
		var details = Card(Body, NativeLanguage.Text("Accueil téléphonique"));
		ComboBox country = Option(details, NativeLanguage.Text("Pays"), new[] { Pair("", NativeLanguage.Text("Choisir")) }.Concat(Countries()), settings.Text("country"));
		TextBox inbound = TextField(details, NativeLanguage.Text("Numéro du cabinet"), settings.Text("inboundPhone"));
		country.IsEnabled = practice.Text("country") == "";
		inbound.IsReadOnly = practice.Text("phone") != "";
		TextBox transfer = TextField(details, NativeLanguage.Text("Numéro de transfert"), settings.Text("humanPhone"));
		var selected = Strings(settings.Get("languages"));
		var langs = new Dictionary<string, CheckBox>();
		var languageBox = new WrapPanel();
		details.Children.Add(Label(NativeLanguage.Text("Langues de l’accueil"), 14, false));
		details.Children.Add(languageBox);
		foreach (var item in Languages.Take(5))
		{
			langs[item.Key] = Toggle(languageBox, item.Value, selected.Contains(item.Key));
		}
		TextBox info = TextField(details, NativeLanguage.Text("Informations du cabinet"), settings.Text("practiceInformation"), true);
		TextBox instructions = TextField(details, NativeLanguage.Text("Instructions pour l’assistant"), settings.Text("aiInstructions"), true);
		var scenario = settings.Child("scenario");
		var conduct = Card(Body, NativeLanguage.Text("Scénario d’appel"));
		ComboBox mode = Option(conduct, NativeLanguage.Text("Mode"), new[] { Pair("standard", NativeLanguage.Text("Standard")), Pair("custom", NativeLanguage.Text("Personnalisé")) }, scenario.Text("mode"));
		TextBox greeting = TextField(conduct, NativeLanguage.Text("Message d’accueil"), scenario.Text("greeting"), true);
		TextBox steps = TextField(conduct, NativeLanguage.Text("Étapes, une par ligne"), string.Join(Environment.NewLine, Strings(scenario.Get("steps"))), true);
		TextBox unavailable = TextField(conduct, NativeLanguage.Text("Message d’indisponibilité"), scenario.Text("unavailableMessage"), true);
		// Steps are split on '\n' and each piece is trimmed, which also removes a trailing '\r'.
		// For example, "Accueil\r\n\r\nTransfert" gives "Accueil\r", "\r" and "Transfert", which
		// end up as ["Accueil", "Transfert"]. The revision read earlier is sent back with the
		// settings.
		async Task save()
		{
			await Write(HttpMethod.Put, "voice-assistant/settings", new
			{
				settings = new
				{
					country = Choice(country),
					inboundPhone = inbound.Text.Trim(),
					humanPhone = transfer.Text.Trim(),
					languages = langs.Where((l) => l.Value.IsChecked == true).Select((l) => l.Key).ToArray(),
					practiceInformation = info.Text.Trim(),
					aiInstructions = instructions.Text.Trim(),
					scenario = new { mode = Choice(mode), greeting = greeting.Text.Trim(), steps = steps.Text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select((s) => s.Trim()).Where((s) => s != "").ToArray(), unavailableMessage = unavailable.Text.Trim() }
				},
				revision = data.Get("revision")
			});
			await Saved();
		}
		Save(Actions, save);
		// Export is offered only when the server reports no missing fields.
		if (Strings(data.Get("missingFields")).Length == 0)
		{
			Button(Actions, NativeLanguage.Text("Exporter la configuration"), () => Run(ExportConfig));
		}
	}

	/// <summary>
	/// Cancelling the dialog returns before anything is fetched. The file holds the serialized
	/// setup payload from the server, not the values in the form.
	/// </summary>
	private async Task ExportConfig()
	{
		Require(!Dirty, NativeLanguage.Text("Enregistrez vos modifications avant l’export."));
		SaveFileDialog save = new() { FileName = "configuration-vocale.json", Filter = "Configuration JSON|*.json" };
		if (save.ShowDialog(Window.GetWindow(this)) != true)
		{
			return;
		}
		object payload = await Read("voice-assistant/setup");
		System.IO.File.WriteAllText(save.FileName, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(payload));
		SetNotice(NativeLanguage.Text("Configuration exportée."));
	}

	private sealed partial class DocumentStudioState
	{
		public StudioFamily family = null!;

		public string path = null!;

		/// <summary>
		/// When set, the draft is used as is, without merging defaults.
		/// </summary>
		public bool general;

		public Dictionary<string, object> defaults = null!;

		/// <summary>
		/// Edited values. UpdateValue writes into it and records each touched key in changed.
		/// </summary>
		public Dictionary<string, object> draft = null!;

		public Dictionary<string, object> baseline = null!;

		public Grid layout = null!;

		public StackPanel edit = null!;

		public FrameworkElement frame = null!;

		public DocumentPageView page = null!;

		public Viewbox plate = null!;

		public WrapPanel pages = null!;

		public TextBlock pageCount = null!;

		public Button previous = null!;

		public Button next = null!;

		/// <summary>
		/// Called by ShowPreviousPage, ShowNextPage and RefreshPreview after the page number may
		/// have changed.
		/// </summary>
		public System.Action updatePages = null!;

		public bool enlarged;

		/// <summary>
		/// Called by LayoutSizeChanged and TogglePreviewSize to reapply FitPreviewLayout's
		/// placement.
		/// </summary>
		public System.Action fitPreview = null!;

		public Button previewSize = null!;

		public HashSet<string> changed = null!;

		/// <summary>
		/// Supplies the values the preview is drawn from, through RefreshPreview.
		/// </summary>
		public System.Func<Dictionary<string, object>> resolved = null!;

		public System.Action refresh = null!;

		public System.Action<string, object?> update = null!;

		public WrapPanel tabs = null!;

		public Dictionary<string, FrameworkElement> sections = null!;

		public System.Action<string> switchTab = null!;

		public StackPanel style = null!;

		public CheckBox inherit = null!;

		public DocumentThemeGallery gallery = null!;

		public StackPanel custom = null!;

		public Dictionary<string, IdentityColorPicker> inputs = null!;

		public SettingsView view = null!;

		public string kind = null!;

		public string variant = null!;

		/// <summary>
		/// Throws KeyNotFoundException if the row has no "kind" entry.
		/// </summary>
		public bool MatchesKind(Dictionary<string, string> r)
		{
			return r["kind"] == kind;
		}

		/// <summary>
		/// PageNumber is zero-based. With 3 pages on index 0, this shows "1 / 3", disables previous
		/// and enables next. The page strip's visibility depends on whether there is more than one
		/// page.
		/// </summary>
		public void UpdatePageNavigation()
		{
			int pages = page.DocumentPaginator.PageCount;
			pageCount.Text = (page.PageNumber + 1) + " / " + pages;
			previous.IsEnabled = page.PageNumber > 0;
			next.IsEnabled = page.PageNumber + 1 < pages;
			this.pages.Visibility = DashboardView.Show(pages > 1);
		}

		public void ShowPreviousPage()
		{
			page.PageNumber--;
			updatePages();
		}

		public void ShowNextPage()
		{
			page.PageNumber++;
			updatePages();
		}

		/// <summary>
		/// Side by side needs at least 680 of width and no enlargement. At 800 wide, the editor
		/// gets 1.15 star and the preview 1 star in column 1, both in row 0. Enlarged, column 1
		/// gets zero width, the preview sits in row 0 above the editor in row 1, and its height is
		/// unbounded. Narrow and not enlarged, the preview drops below the editor, capped at 510.
		/// </summary>
		public void FitPreviewLayout()
		{
			bool side = !enlarged && layout.ActualWidth >= 680;
			layout.ColumnDefinitions[0].Width = new GridLength(side ? 1.15 : 1, GridUnitType.Star);
			layout.ColumnDefinitions[1].Width = new GridLength(side ? 1 : 0, GridUnitType.Star);
			Grid.SetColumn(frame, side ? 1 : 0);
			Grid.SetRow(frame, side || enlarged ? 0 : 1);
			Grid.SetRow(edit, enlarged ? 1 : 0);
			frame.Margin = new Thickness(side ? 14 : 0, 0, 0, 10);
			plate.MaxHeight = enlarged ? double.PositiveInfinity : 510;
		}

		public void LayoutSizeChanged(object o, SizeChangedEventArgs e)
		{
			fitPreview();
		}

		/// <summary>
		/// The button label names the other mode, the one a click switches to.
		/// </summary>
		public void TogglePreviewSize()
		{
			enlarged = !enlarged;
			previewSize.Content = NativeLanguage.Text(enlarged ? "Afficher côte à côte" : "Agrandir l’aperçu");
			fitPreview();
		}

		public Dictionary<string, object> ResolveValues()
		{
			return general ? draft : DocumentStudio.Resolve(draft, defaults, family.templateField);
		}

		public void RefreshPreview()
		{
			// The sample document is rebuilt from the resolved values on every refresh. The page
			// view takes on its page size.
			FlowDocument document = StudioPaper.Example(kind, family, variant, resolved());
			page.Width = document.PageWidth;
			page.Height = document.PageHeight;
			DocumentPaginator paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
			// Pagination is run here so that PageCount is final before the page number is clamped.
			paginator.ComputePageCount();
			page.DocumentPaginator = paginator;
			// Keeps the current page when possible. If page index 4 was shown and the new document
			// has 2 pages, it becomes 1. With no pages, it becomes 0.
			page.PageNumber = System.Math.Min(page.PageNumber, System.Math.Max(0, paginator.PageCount - 1));
			updatePages();
		}

		/// <summary>
		/// The draft is updated before refresh so that the redraw sees the new value. Marking the
		/// view dirty blocks SMS verification and export until the next save.
		/// </summary>
		public void UpdateValue(string key, object? value)
		{
			DocumentStudio.Set(draft, key, value);
			changed.Add(key);
			view.Dirty = true;
			refresh();
		}

		/// <summary>
		/// If the selected key is not among the sections, all of them end up collapsed.
		/// </summary>
		public void ShowTab(string selected)
		{
			foreach (var entry in sections)
			{
				entry.Value.Visibility = entry.Key == selected ? Visibility.Visible : Visibility.Collapsed;
			}
		}
	}
}
