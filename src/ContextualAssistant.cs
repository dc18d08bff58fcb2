/*
 * Shows a chat window in which typed questions, or questions picked from preset buttons, are sent
 * through ClinicApi.AskAssistantAsync along with the path, the selected start and a conversation
 * id, and each answered pair is added to a scrolling transcript. Ask handles every question: it
 * locks input while a request is in flight and keeps the conversation id from each answer so later
 * questions continue it. It reuses the request id when the same question is retried after a
 * failure. Closing the window cancels the pending request and stops any late result from touching
 * controls, and an UnauthorizedAccessException closes the window and calls expired.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyteRel.Native {
    internal sealed class ContextualAssistant : Window {
        readonly ClinicApi api; readonly string path, selectedStart; readonly Action expired;
        /// <summary>
        /// Shared by every request; cancelled and disposed when the window closes, so an answer
        /// still in flight is abandoned.
        /// </summary>
        readonly CancellationTokenSource pending = new CancellationTokenSource();
        readonly StackPanel messages = new StackPanel(), prompts = new StackPanel { Orientation = Orientation.Horizontal };
        readonly ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        readonly TextBox input = new TextBox { MaxLength = 2000, MinHeight = 56, MaxHeight = 100, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        readonly Button send = new Button { Content = NativeLanguage.Text("Envoyer"), MinWidth = 100, IsEnabled = false,
            Margin = new Thickness(10, 0, 0, 0) };
        /// <summary>
        /// conversation stays null until the first answer supplies a conversationId; requestId is
        /// cleared after each success and kept after a failure.
        /// </summary>
        string conversation, previousQuestion, requestId;
        /// <summary>
        /// busy blocks overlapping questions; closed stops code resuming after an await from
        /// touching controls of a closed window.
        /// </summary>
        bool busy, closed;
        internal ContextualAssistant(ClinicApi api, string path, string context, string selectedStart, string[] questions, Action expired) {
            this.api = api; this.path = path; this.selectedStart = selectedStart; this.expired = expired;
            Title = NativeLanguage.Text("Assistant ChatGPT"); WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Width = 640; Height = 560; MinWidth = 420; MinHeight = 360;
            SetResourceReference(BackgroundProperty, "PatientSurface"); SetResourceReference(ForegroundProperty, "PatientText");
            var root = new DockPanel { Margin = new Thickness(24) }; Content = root;
            var top = new StackPanel { Margin = new Thickness(0, 0, 0, 12) }; DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
            var header = new TextBlock { Text = Title, FontSize = 23, FontWeight = FontWeights.SemiBold }; top.Children.Add(header);
            var scope = new TextBlock { Text = context, Margin = new Thickness(0, 4, 0, 12) };
            scope.SetResourceReference(TextBlock.ForegroundProperty, "PatientMuted"); top.Children.Add(scope);
            top.Children.Add(prompts);
            foreach (var question in questions) {
                var button = new Button { Content = question, Margin = new Thickness(0, 0, 6, 0) };
                // Each preset button sends its own text through the same Ask path as typed
                // questions.
                button.Click += (_, __) => Ask(question); prompts.Children.Add(button);
            }
            var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
            // A polite live region lets screen readers announce progress and error text without
            // interrupting.
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite); bottom.Children.Add(status);
            var questionLabel = new Label { Content = NativeLanguage.Text("Votre question"), Target = input,
                Padding = new Thickness(0, 3, 0, 4) };
            bottom.Children.Add(questionLabel);
            var entry = new DockPanel(); bottom.Children.Add(entry);
            DockPanel.SetDock(send, Dock.Right); entry.Children.Add(send);
            entry.Children.Add(input);
            input.TextChanged += (_, __) => send.IsEnabled = !busy && !string.IsNullOrWhiteSpace(input.Text);
            // Plain Return inserts a line break because the box accepts returns, so Ctrl+Return
            // sends; marking the key handled keeps that line break out of the text.
            input.PreviewKeyDown += (sender, args) => { if (args.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control) { args.Handled = true; Ask(input.Text); } };
            send.Click += (_, __) => Ask(input.Text);
            // Added last so the DockPanel gives the transcript all the space left between the top
            // and bottom panels.
            scroll.Content = messages; root.Children.Add(scroll);
            Closed += (_, __) => { closed = true; pending.Cancel(); pending.Dispose(); };
            Loaded += (_, __) => input.Focus();
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        }
        void AddMessage(string author, string text) {
            var box = new StackPanel { Margin = new Thickness(0, 4, 0, 12) };
            var label = new TextBlock { Text = author, FontWeight = FontWeights.SemiBold }; label.SetResourceReference(TextBlock.ForegroundProperty, "PatientAccent"); box.Children.Add(label);
            var body = new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent, Padding = new Thickness(0, 3, 0, 0) };
            // Naming each read-only body after its author lets assistive tools say who wrote the
            // message, and a read-only TextBox keeps the text selectable.
            AutomationProperties.SetName(body, author); box.Children.Add(body); messages.Children.Add(box);
        }
        async void Ask(string value) {
            var question = value.Trim(); if (busy || closed || question.Length == 0) return;
            // Example: asking A makes a new id; if it fails, asking A again reuses that id; after
            // a success requestId is null, so asking A once more makes a fresh one.
            if (requestId == null || question != previousQuestion) requestId = Guid.NewGuid().ToString("N");
            previousQuestion = question;
            // Writing the question into the box keeps a preset question visible and ready to
            // resend on failure; the controls are disabled after this write, so the TextChanged
            // handler cannot leave send enabled.
            input.Text = question; busy = true; input.IsEnabled = send.IsEnabled = prompts.IsEnabled = false;
            status.Text = NativeLanguage.Text("ChatGPT prépare sa réponse…");
            // On failure the question stays in the box and the status shows the exception message;
            // finally re-enables input unless closed, enabling send only for nonblank text.
            try {
                var result = await api.AskAssistantAsync(path, question, conversation, selectedStart, requestId, pending.Token);
                // The window may have closed during the await, so its controls are left alone.
                if (closed) return;
                // The transcript gains the question and its answer only once the answer arrives.
                conversation = result.Text("conversationId"); requestId = null; AddMessage("Vous", question); AddMessage("ChatGPT", result.Text("answer"));
                input.Clear(); status.Text = ""; scroll.ScrollToEnd();
            } catch (UnauthorizedAccessException) { if (!closed) { Close(); expired(); } }
            catch (Exception ex) { if (!closed) status.Text = ex.Message; }
            finally { if (!closed) { busy = false; input.IsEnabled = prompts.IsEnabled = true; send.IsEnabled = input.Text.Trim().Length > 0; input.Focus(); } }
        }
    }
}
