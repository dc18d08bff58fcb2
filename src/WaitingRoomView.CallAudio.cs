/*
 * Runs a queue action for the waiting room page and reports its outcome, and provides two helpers
 * that announce queue calls and display the queue message. RunActionAsync sends the write, updates
 * the drawer, overview and notice, then refreshes the snapshot, letting sign-in and cancellation
 * errors escape to the caller. QueueCallAudio speaks a call in the current interface language and
 * falls back to a packaged chime when no matching voice exists or speech fails. QueueMessageTicker
 * scrolls a one-line message across its width, or shows it wrapped and still when the system turns
 * client-area animation off or uses high contrast.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Timers;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CyteRel.Native
{
    public sealed partial class WaitingRoomView : CabinetPage
    {
        private async Task RunActionAsync(HttpMethod method, string path, object payload, string message,
            bool keepOverview = false)
        {
            revision++;
            try
            {
                // The write must succeed before any interface change; if it throws, the drawer
                // stays open and the outer handler reports the failure.
                var result = await Write(method, path, payload);
                CloseActionDrawer();
                if (!keepOverview) ShowOverview(message);
                ApplyEntryChange(result);
                SetNotice(message);
                // The action has already been applied at this point, so a failed refresh only
                // extends the notice with a hint to reload the queue rather than reporting the
                // action as failed.
                try
                {
                    await FetchSnapshot(false);
                }
                catch (UnauthorizedAccessException)
                {
                    throw;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    SetNotice(message + NativeLanguage.Text(" Actualisez la file pour voir les nouvelles données."));
                }
            }
            catch (Exception error) when (!(error is UnauthorizedAccessException) && !(error is OperationCanceledException))
            {
                SetStatus(Failure(error, NativeLanguage.Text("Action impossible")), true);
            }
        }

        /// <summary>
        /// Shows the outcome in the open drawer, or else as the page notice; an error is kept as
        /// Error so that RunQueueAction leaves the drawer and its input in place.
        /// </summary>
        private void SetStatus(string message, bool error)
        {
            Error = error ? message : null;
            if (drawerNotice != null) ShowDrawerError(message);
            else SetNotice(message, error);
        }

        /// <summary>
        /// Only refusals (InvalidOperationException) carry text meant for the user; any other
        /// failure gets the generic message.
        /// </summary>
        private static string Failure(Exception error, string title)
        {
            // For example, an InvalidOperationException with message "X" and title "Action
            // impossible" gives "Action impossible : X".
            return title + " : " + (error is InvalidOperationException ? error.Message : NativeLanguage.Text("Impossible de terminer cette opération. Réessayez dans un instant."));
        }
    }

    /// <summary>
    /// At most one announcement plays at a time, because Play stops the previous one first; members
    /// are meant to be used from the dispatcher's thread, where speech completions are marshalled
    /// back.
    /// </summary>
    internal sealed class QueueCallAudio : IDisposable
    {
        private readonly Dispatcher dispatcher;
        private SpeechSynthesizer voice;
        /// <summary>
        /// The prompt whose completion still matters; Stop clears it, so completions of cancelled
        /// or replaced prompts are ignored.
        /// </summary>
        private Prompt pending;
        /// <summary>
        /// Kept open for as long as the player that reads from it and released in Dispose.
        /// </summary>
        private Stream chimeStream;
        private SoundPlayer chime;
        private bool disposed;
        internal event Action PlaybackFailed;

        internal QueueCallAudio(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        internal void Play(string message)
        {
            // Any speech failure, including a missing voice, is swallowed so that the chime plays
            // instead.
            Stop();
            try
            {
                if (OpenVoice())
                {
                    pending = voice.SpeakAsync(message);
                    return;
                }
            }
            catch (Exception)
            {
            }
            PlayChime();
        }

        private bool OpenVoice()
        {
            var language = NativeLanguage.Code;
            // The synthesizer is reused while its voice matches the language code; a language
            // change disposes it and builds a new one.
            if (voice != null && voice.Voice.Culture.TwoLetterISOLanguageName == language) return true;
            if (voice != null)
            {
                voice.SpeakCompleted -= OnSpeakCompleted;
                voice.Dispose();
                voice = null;
            }
            var candidate = new SpeechSynthesizer();
            try
            {
                // For example, with code "fr" and enabled voices for en-US and fr-FR, the fr-FR
                // voice is chosen; with none matching, false sends Play to the chime.
                var installed = candidate.GetInstalledVoices()
                    .FirstOrDefault(item => item.Enabled
                        && item.VoiceInfo.Culture.TwoLetterISOLanguageName == language);
                if (installed == null) return false;
                candidate.SelectVoice(installed.VoiceInfo.Name);
                candidate.SetOutputToDefaultAudioDevice();
                candidate.SpeakCompleted += OnSpeakCompleted;
                voice = candidate;
                return true;
            }
            finally
            {
                // Disposes the candidate on every path where it was not adopted, including the
                // false return and any exception from selection or output setup.
                if (voice != candidate) candidate.Dispose();
            }
        }

        private void OnSpeakCompleted(object sender, SpeakCompletedEventArgs result)
        {
            dispatcher.BeginInvoke(new Action(() =>
            {
                // The disposed flag covers callbacks queued before Dispose; the prompt check drops
                // completions of prompts that are no longer current.
                if (disposed || !ReferenceEquals(pending, result.Prompt)) return;
                pending = null;
                // Cancellation comes from Stop and needs no fallback; only a speech error replaces
                // the voice with the chime.
                if (!result.Cancelled && result.Error != null) PlayChime();
            }));
        }

        private void PlayChime()
        {
            try
            {
                // The resource is loaded once and reused; if loading throws before the player is
                // assigned, the next call tries again.
                if (chime == null)
                {
                    chimeStream = Application.GetResourceStream(
                        new Uri("pack://application:,,,/Assets/WaitingRoom/call-chime.wav")).Stream;
                    chime = new SoundPlayer(chimeStream);
                    chime.Load();
                }
                chime.Play();
            }
            catch (Exception)
            {
                if (PlaybackFailed != null) PlaybackFailed();
            }
        }

        internal void Stop()
        {
            pending = null;
            if (voice != null)
            {
                try
                {
                    voice.SpeakAsyncCancelAll();
                }
                catch (InvalidOperationException)
                {
                }
                catch (COMException)
                {
                }
            }
            if (chime != null) chime.Stop();
        }

        public void Dispose()
        {
            disposed = true;
            // Unhooking before Stop keeps the completions of the cancelled prompts from being
            // queued to the dispatcher.
            if (voice != null) voice.SpeakCompleted -= OnSpeakCompleted;
            Stop();
            if (voice != null) voice.Dispose();
            if (chime != null) chime.Dispose();
            if (chimeStream != null) chimeStream.Dispose();
        }
    }

    /// <summary>
    /// The scrolling copy sits in a clipped canvas and the wrapped copy is shown instead whenever
    /// animation is off; only one of the two is visible.
    /// </summary>
    internal sealed class QueueMessageTicker : Grid
    {
        /// <summary>
        /// Speed in device-independent units per second, shared by both scrolling phases.
        /// </summary>
        private const double ScrollSpeed = 56;
        private readonly Canvas lane;
        private readonly TextBlock scrolling;
        private readonly TextBlock stationary;
        private readonly TranslateTransform position;
        /// <summary>
        /// Bumped by every Stop, so a Completed handler from an earlier animation can tell it is
        /// stale.
        /// </summary>
        private int animationVersion;

        internal QueueMessageTicker()
        {
            lane = new Canvas { ClipToBounds = true };
            scrolling = new TextBlock
            {
                FontSize = 17,
                TextWrapping = TextWrapping.NoWrap,
            };
            stationary = new TextBlock
            {
                FontSize = 17,
                TextWrapping = TextWrapping.Wrap,
            };
            position = new TranslateTransform();
            scrolling.RenderTransform = position;
            lane.Children.Add(scrolling);
            Children.Add(lane);
            Children.Add(stationary);
            // The static system event is subscribed only while loaded, so the static event does
            // not keep an unloaded ticker alive.
            Loaded += delegate
            {
                SystemParameters.StaticPropertyChanged += MotionPreferenceChanged;
                Restart();
            };
            Unloaded += delegate
            {
                SystemParameters.StaticPropertyChanged -= MotionPreferenceChanged;
                Stop();
            };
            IsVisibleChanged += delegate { Restart(); };
            SizeChanged += delegate(object sender, SizeChangedEventArgs change)
            {
                if (change.WidthChanged) Restart();
            };
        }

        internal void SetMessage(string value, Brush color)
        {
            scrolling.Foreground = stationary.Foreground = color;
            const string separator = "   ·   ";
            // Lines are trimmed and empty ones dropped, so "A\r\n  B \n" becomes "A   ·   B".
            var lines = (value ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var message = string.Join(separator, lines.Select(line => line.Trim()).Where(line => line.Length > 0));
            // An unchanged text keeps the current scroll running; only the colour is updated.
            if (scrolling.Text == message) return;
            scrolling.Text = stationary.Text = message;
            Restart();
        }

        private void MotionPreferenceChanged(object sender, PropertyChangedEventArgs change)
        {
            if (change.PropertyName == "ClientAreaAnimation" || change.PropertyName == "HighContrast") Restart();
        }

        private void Restart()
        {
            Stop();
            var animate = IsLoaded && IsVisible && ActualWidth > 0 && scrolling.Text.Length > 0
                && SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;
            lane.Visibility = animate ? Visibility.Visible : Visibility.Collapsed;
            stationary.Visibility = animate ? Visibility.Collapsed : Visibility.Visible;
            if (!animate) return;
            // Measuring with unlimited width gives the full single-line width, and the lane height
            // is set because a Canvas does not size itself to its children.
            scrolling.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            lane.Height = scrolling.DesiredSize.Height;
            var textWidth = scrolling.DesiredSize.Width;
            if (textWidth <= 0) return;
            var version = animationVersion;
            // The first pass starts with the text at the left edge; the loop then enters from the
            // right edge. For a 280-wide text in a 560-wide ticker, the first pass lasts 280 / 56
            // = 5 s and each loop 840 / 56 = 15 s.
            var first = Move(0, -textWidth);
            first.Completed += delegate
            {
                if (version != animationVersion) return;
                var looping = Move(ActualWidth, -textWidth);
                looping.RepeatBehavior = RepeatBehavior.Forever;
                position.BeginAnimation(TranslateTransform.XProperty, looping);
            };
            position.BeginAnimation(TranslateTransform.XProperty, first);
        }

        private static DoubleAnimation Move(double from, double to)
        {
            return new DoubleAnimation(from, to, TimeSpan.FromSeconds(Math.Abs(from - to) / ScrollSpeed));
        }

        private void Stop()
        {
            animationVersion++;
            // Passing null removes the running animation, so setting X afterwards takes effect.
            position.BeginAnimation(TranslateTransform.XProperty, null);
            position.X = 0;
        }
    }
}
