/*
 * Reads, shows and records a patient's satisfaction feedback inside the workspace. LoadFeedback
 * and OpenFeedback both read through ReadFeedback and stamp the shared feedbackRevision counter,
 * so only the newest request may update the badge through SetFeedbackBadge. ShowFeedback and
 * ShowFeedbackInvitations open a sheet and rebuild it from scratch for every page change.
 * OpenFeedbackWindow builds a questionnaire whose controls and flags live in a FeedbackForm. Its
 * Save posts through SaveFeedback, and once the window closes after a successful save,
 * LoadFeedback refreshes the badge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;

namespace CyteRel.Native
{
    public partial class PatientWorkspace : UserControl
    {
        /// <summary>
        /// Refreshes the badge from the newest answered feedback, one item on page 1. Being async
        /// void, callers cannot await it, so staleness is handled inside through the revision stamp
        /// and the token.
        /// </summary>
        async void LoadFeedback(string id, CancellationToken token)
        {
            // Only NPS_MANAGE reads the patient's feedback for the badge.
            if (!access.Can("NPS_MANAGE")) return;
            // The stamp is taken before the await. Any later load or sheet bumps the counter, so
            // this call's result fails the comparison and is dropped.
            var revision = ++feedbackRevision;
            try
            {
                var result = await ReadFeedback(id, 1, 1, true, token);
                if (token.IsCancellationRequested || feedbackRevision != revision) return;
                SetFeedbackBadge(DayRow.List(result.Get("items")).FirstOrDefault());
            }
            catch (UnauthorizedAccessException failure)
            {
                // Authorization failures are reported only while this load is still current. Every
                // other failure is swallowed, so a badge read never interrupts the user.
                if (!token.IsCancellationRequested && feedbackRevision == revision) Fail(failure);
            }
            catch { }
        }
        /// <summary>
        /// Builds the query from FeedbackPath. For example, page 2, size 20 and answers true give
        /// "?feedback=responded&amp;includeCabinet=1&amp;page=2&amp;pageSize=20". Answers false
        /// sends feedback with an empty value. The decoded reply is wrapped in a DayRow.
        /// </summary>
        async Task<DayRow> ReadFeedback(string id, int page, int pageSize, bool answers = false, CancellationToken token = default(CancellationToken))
        {
            return new DayRow(await api.DashboardReadAsync(FeedbackPath(id) + (answers ? "?feedback=responded&includeCabinet=1" : "?feedback=") + "&page=" + page + "&pageSize=" + pageSize, token));
        }
        async Task SaveFeedback(string id, int chosen, string comment, string requestId, CancellationToken token)
        {
            // Comment must not be null, since it is trimmed here. The same requestId is sent on
            // every retry from one questionnaire window.
            var result = new DayRow(await api.DashboardWriteAsync(HttpMethod.Post, FeedbackPath(id), new { score = chosen, comment = comment.Trim(), request_id = requestId }, token));
            // object.Equals against a boxed true passes only when "recorded" is the boolean true.
            // A missing field, a string or a number all count as not recorded.
            if (!object.Equals(result.Get("recorded"), true)) throw new InvalidOperationException(NativeLanguage.Text("Le retour n’a pas été enregistré."));
        }
        async Task OpenFeedback(string id, int page, StackPanel body, CancellationToken token)
        {
            // Bumping the counter here makes any LoadFeedback still in flight discard its result
            // in favour of this sheet's.
            var revision = ++feedbackRevision;
            var result = await ReadFeedback(id, page, 20, true, token);
            var rows = DayRow.List(result.Get("items"));
            var latest = rows.FirstOrDefault();
            // Beyond page 1 the newest answer is not among the rows. For page 3 with size 20 the
            // rows are items 41 to 60, so a separate one-item read of page 1 supplies it.
            if (page != 1) latest = DayRow.List((await ReadFeedback(id, 1, 1, true, token)).Get("items")).FirstOrDefault();
            // Throws rather than returning, so a cancelled sheet stops before touching the body
            // and the caller receives the cancellation.
            token.ThrowIfCancellationRequested();
            if (feedbackRevision == revision) SetFeedbackBadge(latest);
            body.Children.Add(latest == null ? Text(NativeLanguage.Text("Aucun retour de satisfaction enregistré."), 14, false) : FeedbackSummary(latest));
            if (access.Can("PATIENT_MANAGE"))
            {
                var actions = new WrapPanel{Margin=new Thickness(0,0,0,9)};
                // The sheet is dismissed first so the questionnaire window does not open behind
                // it.
                actions.Children.Add(ActionButton(NativeLanguage.Text("Ajouter un retour"), delegate{Dismiss();OpenFeedbackForm();}));
                actions.Children.Add(ActionButton(NativeLanguage.Text("Ouvrir l’écran patient"), OpenPatientFeedbackScreen));
                body.Children.Add(actions);
            }
            // The history heading appears only when this page has rows. The summary above still
            // shows the latest answer or the empty message.
            if (rows.Count > 0)
            {
                body.Children.Add(Text(NativeLanguage.Text("Historique des retours"), 18, true));
                ShowFeedbackRows(body, rows);
            }
            // Page buttons call ShowFeedback, which reopens the whole sheet for the new page.
            AddFeedbackPagination(body, result, ShowFeedback);
            var summary = result.Get("summary") as IDictionary<string, object>;
            // Each summary group except "cabinet_feedback" is read as a DayRow. The button appears
            // when any group has more invitations than responses, for example 5 against 3. It
            // always opens the invitations at page 1.
            if (summary != null && summary.Where(
            (KeyValuePair<string, object> group) => group.Key != "cabinet_feedback").Select((KeyValuePair<string, object> group) => new DayRow(group.Value)).Any(
            (DayRow group) => group.Number("invitations") > group.Number("responses"))) body.Children.Add(ActionButton(NativeLanguage.Text("Voir les invitations"), delegate{ShowFeedbackInvitations(1);}));
        }
        async Task OpenFeedbackInvitations(string id, int page, StackPanel body, CancellationToken token)
        {
            // Invitations are read with answers false and never touch the badge or the revision
            // counter.
            var result = await ReadFeedback(id, page, 20, false, token);
            token.ThrowIfCancellationRequested();
            var rows = DayRow.List(result.Get("items"));
            if (rows.Count == 0) body.Children.Add(Text(NativeLanguage.Text("Aucune invitation enregistrée."), 14, false));
            ShowFeedbackRows(body, rows);
            AddFeedbackPagination(body, result, ShowFeedbackInvitations);
        }
        void ShowFeedback(int page)
        {
            // The id is copied now, so the sheet and its lambda stay on this patient even if
            // patientId changes before RunSheet runs it.
            var id = patientId;
            RunSheet(NativeLanguage.Text("Satisfaction du patient"), (body, token) => OpenFeedback(id, page, body, token));
        }
        void ShowFeedbackInvitations(int page)
        {
            var id = patientId;
            RunSheet(NativeLanguage.Text("Invitations de satisfaction"), (body, token) => OpenFeedbackInvitations(id, page, body, token));
        }
        /// <summary>
        /// One line per answer or invitation: its date, its answer or delivery state and its
        /// channel, then the comment when there is one.
        /// </summary>
        static void ShowFeedbackRows(StackPanel body, List<DayRow> rows)
        {
            foreach (var row in rows)
            {
                var response = row.Child("response");
                // A row without a response is an invitation and shows its status label. An
                // answered row shows the label of the tone derived from its score.
                var state = response == null ? FeedbackLabel(row.Status) : FeedbackChoiceLabel(FeedbackTone(response));
                var when = FeedbackDate(response == null ? row.Text("createdAt") : response.Text("submittedAt"));
                var entry = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
                // Blank parts are dropped before joining, so no doubled or trailing " · "
                // separators appear when a label is empty.
                entry.Children.Add(Text(string.Join(" · ", new[] { when, state, FeedbackLabel(row.Text("source")), FeedbackLabel(row.Text("channel")) }.Where(v => !string.IsNullOrWhiteSpace(v))), 14, true));
                var comment = response == null ? "" : response.Text("comment");
                // The comment line is added only for an answered row with a non-empty comment.
                if (comment.Length > 0) entry.Children.Add(Text(comment, 14, false));
                body.Children.Add(entry);
            }
        }
        /// <summary>
        /// Previous and next page buttons from the page's number, size and total; none when the
        /// list fits on one page.
        /// </summary>
        static void AddFeedbackPagination(StackPanel body, DayRow result, Action<int> show)
        {
            // A missing page counts as 1. For example, page 2, size 20 and total 45 show both
            // buttons because 40 < 45, while page 3 shows only the previous button because 60 ≥
            // 45.
            int page = result.Get("page") == null ? 1 : (int)result.Number("page"), size = (int)result.Number("pageSize"), total = (int)result.Number("total");
            var pages = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            if (page > 1) pages.Children.Add(ActionButton(NativeLanguage.Text("Page précédente"), () => show(page - 1)));
            // The size check keeps a zero page size from offering a next button on every page,
            // since 0 < total would always hold.
            if (size > 0 && page * size < total) pages.Children.Add(ActionButton(NativeLanguage.Text("Page suivante"), () => show(page + 1)));
            // An empty button row is not added, so a single page leaves no blank gap.
            if (pages.Children.Count > 0) body.Children.Add(pages);
        }
        /// <summary>The latest answer: its face, its label and date, and the comment.</summary>
        static UIElement FeedbackSummary(DayRow latest)
        {
            // An empty tone marks a latest row that has no response.
            var response = latest.Child("response"); var tone = response == null ? "" : FeedbackTone(response);
            var summary = new DockPanel { Margin = new Thickness(0, 4, 0, 12) };
            var face = new System.Windows.Shapes.Path { Data = FeedbackMark(tone), Width = 36, Height = 36, Stretch = System.Windows.Media.Stretch.Uniform, StrokeThickness = 1.8, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
            // The resource reference follows theme changes. The key is built from the tone, with a
            // muted brush when there is no tone.
            face.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, tone == "" ? "PatientMuted" : "Feedback" + tone + "Text");
            summary.Children.Add(face);
            var text = new StackPanel();
            text.Children.Add(Text(FeedbackChoiceLabel(tone) + " · " + FeedbackDate(response == null ? latest.Text("createdAt") : response.Text("submittedAt")), 16, true));
            if (response != null && response.Text("comment").Length > 0) text.Children.Add(Text(response.Text("comment"), 14, false));
            summary.Children.Add(text);
            return summary;
        }
        /// <summary>The chosen answer's score; choosing none is refused before anything is sent.</summary>
        static int SelectedFeedback(RadioButton[] options)
        {
            // IsChecked is nullable; comparing with true skips both unchecked and undetermined
            // buttons.
            var chosen = options.FirstOrDefault(option => option.IsChecked == true);
            if (chosen == null) throw new InvalidOperationException(NativeLanguage.Text("Choisissez une réponse."));
            // The cast relies on OpenFeedbackWindow storing an int score in each option's Tag.
            return (int)chosen.Tag;
        }
        void OpenFeedbackForm() { OpenFeedbackWindow(false); }
        void OpenPatientFeedbackScreen() { OpenFeedbackWindow(true); }
        /// <summary>
        /// The satisfaction questionnaire in its own window: for staff beside the record, or full
        /// screen for the patient. The badge is read again once an answer was saved.
        /// </summary>
        void OpenFeedbackWindow(bool patientScreen)
        {
            // One request id per window, so retries after a failure in the same window resend the
            // same id. Closing and reopening the window creates a new one.
            var feedback = new FeedbackForm { id = patientId, requestId = Guid.NewGuid().ToString(), token = lifetime.Token, workspace = this };
            feedback.window = new Window { Title = NativeLanguage.Text("Votre avis sur la visite"), Owner = Window.GetWindow(this), Width = 640, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, WindowState = patientScreen ? WindowState.Maximized : WindowState.Normal };
            feedback.window.SetResourceReference(Window.BackgroundProperty, "PatientSurface");
            var choices = new WrapPanel { Margin = new Thickness(0, 12, 0, 12) };
            // Each answer is sent as a 0–10 score, the top of the band that FeedbackTone reads back
            // as its tone.
            feedback.options = new[] { "positive", "neutral", "negative" }.Select(tone => new RadioButton { Content = FeedbackLabel(tone), Tag = tone == "positive" ? 10 : tone == "neutral" ? 8 : 6, FontSize = patientScreen ? 28 : 18, Margin = new Thickness(0, 0, 24, 8), VerticalContentAlignment = VerticalAlignment.Center }).ToArray();
            foreach (var option in feedback.options) choices.Children.Add(option);
            // The text box caps the comment at 2000 characters before it is sent.
            feedback.comment = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MaxLength = 2000, FontSize = patientScreen ? 20 : 14 };
            // The notice starts empty and shows a send failure under the button.
            feedback.notice = Text("", 14, false); feedback.notice.SetResourceReference(TextBlock.ForegroundProperty, "PatientDanger");
            var send = ActionButton(NativeLanguage.Text("Envoyer"), feedback.Save); send.MinHeight = 40;
            feedback.form = new StackPanel();
            feedback.form.Children.Add(Text(NativeLanguage.Text("Comment s’est passée votre visite ?"), patientScreen ? 34 : 22, true));
            feedback.form.Children.Add(choices);
            feedback.form.Children.Add(new Label { Content = NativeLanguage.Text("Commentaire (facultatif)"), Target = feedback.comment, Padding = new Thickness(0, 6, 0, 3) });
            feedback.form.Children.Add(feedback.comment); feedback.form.Children.Add(send); feedback.form.Children.Add(feedback.notice);
            feedback.host = new Border { Child = feedback.form, Padding = new Thickness(28) };
            feedback.close = new Button { Content = NativeLanguage.Text("Fermer"), MinHeight = 36, Margin = new Thickness(28, 0, 28, 20), HorizontalAlignment = HorizontalAlignment.Right };
            feedback.close.Click += (sender, args) => feedback.window.Close();
            var layout = new DockPanel(); DockPanel.SetDock(feedback.close, Dock.Bottom); layout.Children.Add(feedback.close); layout.Children.Add(feedback.host);
            feedback.window.Content = layout;
            // Closing is vetoed while a send is in flight.
            feedback.window.Closing += feedback.KeepOpenWhileSending;
            // Leaving the record closes the questionnaire, unless an answer is being sent.
            var leaving = feedback.token.Register(feedback.CloseWhenSafe);
            var id = patientId;
            // Disposing the registration stops a later cancellation from reaching a closed window.
            // The badge is reloaded only after a recorded answer and while the workspace is still
            // alive.
            feedback.window.Closed += (sender, args) => { leaving.Dispose(); if (feedback.saved && !feedback.token.IsCancellationRequested) LoadFeedback(id, feedback.token); };
            feedback.window.Show();
        }
        /// <summary>
        /// Shared state for one questionnaire window, used by Save, the Closing veto and the
        /// cancellation callback.
        /// </summary>
        sealed class FeedbackForm
        {
            public string id;
            public string requestId;
            public CancellationToken token;
            public Window window;
            public Button close;
            public Border host;
            public StackPanel form;
            public TextBox comment;
            public RadioButton[] options;
            public TextBlock notice;
            /// <summary>
            /// True from the start of Save until its finally block. It blocks double sends and
            /// window closing.
            /// </summary>
            public bool sending;
            /// <summary>
            /// Set once the server confirms the answer; the Closed handler reads it to decide on a
            /// badge reload.
            /// </summary>
            public bool saved;
            public PatientWorkspace workspace;

            public async void Save()
            {
                // Ignores repeated clicks and sends after cancellation, then disables the form and
                // the close button while posting.
                if (sending || token.IsCancellationRequested) return;sending = true;form.IsEnabled = close.IsEnabled = false;notice.Text = "";
                try
                {
                    // With no option chosen, SelectedFeedback throws before any request and lands
                    // in the general catch below.
                    await workspace.SaveFeedback(id, SelectedFeedback(options), comment.Text, requestId, token);
                    // When cancelled during the post, the thank-you view is skipped and the
                    // finally block closes the window.
                    if (token.IsCancellationRequested) return;
                    saved = true;
                    var thanks = Text(NativeLanguage.Text("Merci pour votre retour"), 34, true); var received = Text(NativeLanguage.Text("Votre réponse a été transmise au cabinet."), 18, false);
                    // The form is replaced by the thank-you text and the close button is
                    // relabelled and focused.
                    thanks.TextAlignment = received.TextAlignment = TextAlignment.Center;host.Child = new StackPanel{Margin=new Thickness(0,24,0,24),Children={thanks,received}};close.Content = NativeLanguage.Text("Terminer");close.Focus();
                }
                catch (UnauthorizedAccessException failure){if(!token.IsCancellationRequested)workspace.Fail(failure);}catch{if(!token.IsCancellationRequested)notice.Text=NativeLanguage.Text("Votre retour n’a pas pu être envoyé. Réessayez.");}
                finally { sending=false;close.IsEnabled=form.IsEnabled=true;if(token.IsCancellationRequested&&window.IsVisible)window.Close(); }
            }
            public void KeepOpenWhileSending(object sender, CancelEventArgs args)
            {
                // Closing is allowed again as soon as sending is false.
                args.Cancel = sending;
            }
            public void CloseWhenSafe()
            {
                // The cancellation callback may run off the UI thread, so the close is posted to
                // the window's dispatcher. While sending, it does nothing and Save's finally block
                // closes the window instead.
                window.Dispatcher.BeginInvoke((System.Action)delegate{if(window.IsVisible&&!sending)window.Close();});
            }
        }
    }
}
