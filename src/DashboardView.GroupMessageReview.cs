/*
 * Builds the review and confirmation screens of a group-message flow inside the dashboard's side
 * pane, plus a helper that reads one dashboard section. Load posts to the record's preview
 * endpoint and lists the eligible and excluded recipients. It offers a send button only when the
 * sender is ready, at least one recipient is eligible and a review token came back, and that
 * button stays disabled until the consent box is ticked. Send posts the token to the confirm
 * endpoint and, if no item comes back, rereads the record to see whether the send went through.
 * Both run through WithWork, which locks the pane and returns early while the view's saving flag
 * is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CyteRel.Native
{
    public partial class DashboardView : UserControl
{
	    private sealed partial class GroupMessageFlow
	    {
	        /// <summary>
	        /// Draws the review screen from the preview response, which carries the eligible and
	        /// excluded lists, the SMS segment count, a review token and the sender state.
	        /// </summary>
	        private async Task Load(CancellationToken token)
	        {
	            DayRow confirmation = new DayRow(await view.api.DashboardWriteAsync(HttpMethod.Post, Path(record) + "/preview", new { }, token));
	            // Stops before drawing anything if the pane's token was cancelled while the
	            // request was pending.
	            token.ThrowIfCancellationRequested();
	            List<DayRow> eligible = Rows(confirmation, "eligible");
	            List<DayRow> excluded = Rows(confirmation, "excluded");
	            Screen(NativeLanguage.Text("Vérifier l’envoi groupé"), model.Text("name") + " · " + ChannelName(channel));
	            // For a scheduled send, the T separator in the local schedule string is replaced
	            // by " à " and the zone name is appended.
	            view.Note(Body, scheduled ? NativeLanguage.Text("Envoi prévu le ") + localSchedule.Replace("T", " à ") + " · " + metadata.Text("timezone") : NativeLanguage.Text("Envoi après confirmation"));
	            string summary = eligible.Count + NativeLanguage.Text(" destinataire(s) retenu(s) · ") + excluded.Count + NativeLanguage.Text(" exclu(s)");
	            // The segment count is shown only for SMS.
	            if (channel == "sms")
	                summary += " · " + confirmation.Text("segments") + NativeLanguage.Text(" segment(s) SMS");
	            Body.Children.Add(CabinetPage.Label(summary, 16, true, false));
	            var reviewToken = confirmation.Text("review_token");
	            var senderReady = Enabled(confirmation, "senderReady");
	            if (eligible.Count > 0)
	            {
	                // Only the first eligible recipient is shown outright. Empty subject or body
	                // parts are dropped, so an SMS with no subject shows just its body.
	                var first = eligible[0];
	                view.Line(Body, first.Text("name") + " · " + first.Text("address"), string.Join(Environment.NewLine, new[] { first.Text("subject"), first.Text("body") }.Where(value => value != "")));
	                if (eligible.Count > 1)
	                {
	                    var others = new StackPanel();
	                    // The header counts the remaining recipients, so 5 eligible gives "(4)".
	                    Body.Children.Add(new Expander { Header = NativeLanguage.Text("Autres destinataires (") + (eligible.Count - 1) + ")", Content = others, Margin = new Thickness(0, 8, 0, 6) });
	                    foreach (DayRow item in eligible.Skip(1))
	                    {
	                        string preview = string.Join(Environment.NewLine, new[] { item.Text("subject"), item.Text("body") }.Where(value => value != ""));
	                        view.Line(others, item.Text("name") + " · " + item.Text("address"), preview);
	                    }
	                }
	            }
	            if (excluded.Count > 0)
	            {
	                var detail = new StackPanel();
	                // The excluded list opens by default only when nobody is eligible, since it
	                // then explains the empty result.
	                Body.Children.Add(new Expander { Header = NativeLanguage.Text("Destinataires exclus (") + excluded.Count + ")", Content = detail, Margin = new Thickness(0, 10, 0, 6), IsExpanded = eligible.Count == 0 });
	                foreach (DayRow item in excluded)
	                    view.Line(detail, item.Text("name"), Exclusion(item.Text("reason")));
	            }
	            string consentText = NativeLanguage.Text("Je confirme avoir vérifié cette liste et disposer des autorisations nécessaires pour cet envoi.");
	            var consent = new CheckBox { Content = CabinetPage.Label(consentText, 14, false, false), Margin = new Thickness(0, 10, 0, 5), MinHeight = 36 };
	            // Gives screen readers a name, because the box's content is a label element rather
	            // than plain text.
	            AutomationProperties.SetName(consent, consentText);
	            Body.Children.Add(consent);
	            Button(Footer, NativeLanguage.Text("Retour au message"), Composer);
	            // Any entry in this list replaces the send button with a refresh button.
	            var problems = new List<string>();
	            if (!senderReady)
	                problems.Add(channel == "email" ? NativeLanguage.Text("Vérifiez la messagerie dans Plus → E-mails, SMS et IA. Si vous venez d’enregistrer vos réglages, rouvrez CyteRel puis ce brouillon.") : NativeLanguage.Text("L’expéditeur de ce canal est indisponible. Le brouillon reste enregistré."));
	            if (eligible.Count == 0)
	                problems.Add(NativeLanguage.Text("Aucun destinataire retenu. Vérifiez les exclusions ou modifiez la sélection."));
	            // An empty review token means the server did not accept the preview, so confirming
	            // it is not offered.
	            if (reviewToken == "")
	                problems.Add(NativeLanguage.Text("L’envoi n’a pas été confirmé. Vérifiez de nouveau l’aperçu."));
	            if (problems.Count > 0)
	            {
	                view.PaneReviewNote.Text = string.Join(Environment.NewLine, problems);
	                // Refreshing reruns Load through WithWork, so the pane is locked again while
	                // it works.
	                Button(Footer, NativeLanguage.Text("Actualiser l’aperçu"), () => WithWork(Load), true);
	            }
	            else
	            {
	                // The send button starts disabled and follows the consent box, turning off
	                // again if the box is unticked.
	                var confirm = Button(Footer, (scheduled ? NativeLanguage.Text("Programmer pour ") : NativeLanguage.Text("Envoyer à ")) + RecipientCount(eligible.Count), () => Send(reviewToken), true);
	                confirm.IsEnabled = false;
	                consent.Checked += (sender, args) => confirm.IsEnabled = true;
	                consent.Unchecked += (sender, args) => confirm.IsEnabled = false;
	            }
	        }

	        private void Send(string reviewToken) => WithWork(async token =>
	        {
	            string path = Path(record);
	            DayRow item = null;
	            string failure = null;
	            // A refused confirmation is kept as its message. Any other exception goes on to
	            // WithWork.
	            try { item = new DayRow(await view.api.DashboardWriteAsync(HttpMethod.Post, path + "/confirm", new { Confirmed = true, ListReviewed = true, ReviewToken = reviewToken }, token)).Child("item"); }
	            catch (InvalidOperationException error) { failure = error.Message; }
	            token.ThrowIfCancellationRequested();
	            // With no item from the confirm call, the record is read again. It counts as sent
	            // only if it exists, is no longer a draft and has a confirmed_at value.
	            if (item == null)
	            {
	                item = new DayRow(await view.api.DashboardReadAsync(path, token)).Child("item");
	                token.ThrowIfCancellationRequested();
	                if (item == null || item.Status == "draft" || item.Text("confirmed_at") == "")
	                {
	                    // Returns to the composer and shows the server's message, or a default one
	                    // when the confirm call threw nothing.
	                    Composer();
	                    view.PaneError.Text = failure ?? NativeLanguage.Text("L’envoi n’a pas été confirmé. Vérifiez de nouveau l’aperçu.");
	                    return;
	                }
	            }
	            Screen(NativeLanguage.Text("Message groupé"), ScheduledStatus(item));
	            Info(item.Text("name") + " · " + ChannelName(item.Text("channel")));
	            Button(Footer, NativeLanguage.Text("Brouillons et envois"), History);
	            Button(Footer, NativeLanguage.Text("Fermer"), view.CloseDrawer, true);
	        });

	        /// <summary>
	        /// Runs one pane operation at a time, disabling the body, footer and close button and
	        /// clearing the last error first.
	        /// </summary>
	        private async void WithWork(Func<CancellationToken, Task> work)
	        {
	            // Does nothing while another operation is saving or when no pane is open.
	            if (view.saving || view.pane == null)
	                return;
	            // The token is read once, so every later check refers to the pane that was open
	            // when the work started.
	            CancellationToken token = view.pane.Token;
	            view.saving = true;
	            view.PaneError.Text = "";
	            view.PaneBody.IsEnabled = view.PaneFooter.IsEnabled = view.ClosePane.IsEnabled = false;
	            try
	            {
	                await work(token);
	            }
	            catch (OperationCanceledException)
	            {
	            }
	            catch (UnauthorizedAccessException)
	            {
	                // A denied request expires the view's session, unless the pane was cancelled
	                // meanwhile.
	                if (!token.IsCancellationRequested)
	                    view.Expire();
	            }
	            catch (Exception error)
	            {
	                if (!token.IsCancellationRequested)
	                    view.PaneError.Text = DashboardView.Message(error);
	            }
	            finally
	            {
	                // The saving flag and the controls are restored only when the token was not
	                // cancelled. After a cancellation they are left as they are.
	                if (!token.IsCancellationRequested)
	                {
	                    view.saving = false;
	                    view.PaneBody.IsEnabled = view.PaneFooter.IsEnabled = view.ClosePane.IsEnabled = true;
	                }
	            }
	        }
	    }

	    /// <summary>
	    /// Holds a series name, its decimal values and the brush it is drawn with.
	    /// </summary>
	    private sealed class StatSeries
	    {
	        public string Name;
	        public decimal[] Values;
	        public Brush Color;
	    }

	    /// <summary>
	    /// Reads one section. A refused read becomes a Part carrying an error, prefixed with the
	    /// translated label, so one failed section does not throw. Other exceptions, including
	    /// cancellation, still propagate.
	    /// </summary>
	    private async Task<Part> Fetch(string path, string label, CancellationToken token)
	    {
	        try
	        {
	            var part = new Part { Name = path };
	            part.Json = await api.DashboardReadAsync(path, token);
	            return part;
	        }
	        catch (InvalidOperationException error)
	        {
	            return new Part { Name = path, Error = NativeLanguage.Text(label) + " · " + Message(error) };
	        }
	    }
}
}
