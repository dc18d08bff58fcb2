/*
 * Shows a loading label in place of a file preview and swaps in the loaded image once the cell is
 * near the visible part of its scroll area. On Loaded it finds the nearest ancestor ScrollViewer
 * and queues a first check at Loaded priority, and both scrolling and becoming visible run the
 * same check. Unloaded detaches the scroll handler and cancels any pending read. Each read runs
 * under a token linked to the owner's lifetime, waits for one of the static slots shared by all
 * thumbnails, and checks the viewport again before calling the loader. An image, a null result or
 * a failure marks the thumbnail finished, and no further loads start after that.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CyteRel.Native
{
    // Requests a rendition only while its cell is alive and materially visible.
    // Scrolling away cancels decoding/reading; resources remain bounded by a shared slot limit.
    internal sealed class PatientFileThumbnail : Grid
    {
        // Bound decoding and storage work independently from list length.
        private static readonly SemaphoreSlim slots = new SemaphoreSlim(2);
        private readonly Func<CancellationToken, Task<BitmapSource>> load;
        private readonly CancellationToken lifetime;
        private readonly Action expired;
        private readonly TextBlock label;
        private ScrollViewer scroll;
        /// <summary>
        /// Non-null while a load is waiting for a slot or reading, so scroll events arriving
        /// meanwhile do not start a second load.
        /// </summary>
        private CancellationTokenSource request;
        private bool finished;

        internal PatientFileThumbnail(
            Func<CancellationToken, Task<BitmapSource>> read,
            CancellationToken token,
            Action onExpired)
        {
            load = read;
            lifetime = token;
            expired = onExpired;
            label = PatientWorkspace.Text(NativeLanguage.Text("Chargement…"), 12, false);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.SetResourceReference(TextBlock.ForegroundProperty, "PatientMuted");
            Children.Add(label);
            Loaded += delegate
            {
                // A finished thumbnail that is loaded again neither subscribes to scrolling nor
                // reads again.
                if (finished)
                    return;
                for (DependencyObject item = VisualTreeHelper.GetParent(this);
                     item != null;
                     item = VisualTreeHelper.GetParent(item))
                {
                    scroll = item as ScrollViewer;
                    if (scroll != null)
                    {
                        scroll.ScrollChanged += Scrolled;
                        break;
                    }
                }
                ScheduleLoad();
            };
            Unloaded += delegate
            {
                Unsubscribe();
                // Cancelling makes a pending WaitAsync or loader end in the catch blocks without
                // marking the thumbnail finished, so a later Loaded can retry.
                if (request != null)
                    request.Cancel();
            };
            IsVisibleChanged += delegate { if (IsVisible) LoadIfVisible(); };
        }

        private void Unsubscribe()
        {
            if (scroll != null)
                scroll.ScrollChanged -= Scrolled;
            scroll = null;
        }

        private void ScheduleLoad()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                new Action(LoadIfVisible));
        }

        private void Scrolled(object sender, ScrollChangedEventArgs e)
        {
            LoadIfVisible();
        }

        // Counts as visible when within 100 pixels of the enclosing scroll viewport.
        private bool InViewport()
        {
            if (!IsLoaded || !IsVisible || lifetime.IsCancellationRequested ||
                ActualHeight <= 0)
                return false;
            if (scroll == null)
                return true;
            // This is the top edge in viewport coordinates. With a 600-pixel viewport and an
            // 80-pixel cell, a top of 650 loads (650 < 700) but 720 does not, and a top of -150
            // loads because its bottom at -70 is above -100. Only the vertical axis is tested.
            double visibleStart = TranslatePoint(new Point(), scroll).Y;
            return visibleStart < scroll.ActualHeight + 100 &&
                visibleStart + ActualHeight > -100;
        }

        private async void LoadIfVisible()
        {
            if (finished || request != null || !InViewport())
                return;
            CancellationTokenSource cancellation =
                CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            request = cancellation;
            try
            {
                // Availability is checked only when a bounded worker can be spent reading it.
                await slots.WaitAsync(cancellation.Token);
                try
                {
                    // The wait for a slot may have outlasted the scroll. Returning without
                    // finishing lets the next scroll retry, and the finally block still releases
                    // the slot.
                    if (!InViewport())
                        return;
                    BitmapSource image = await load(cancellation.Token);
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (image != null)
                    {
                        Children.Clear();
                        Children.Add(new Image { Source = image, Stretch = Stretch.Uniform });
                    }
                    else
                        label.Text = NativeLanguage.Text("Aperçu indisponible");
                    finished = true;
                }
                finally
                {
                    // This runs only after a slot was acquired, because a cancelled WaitAsync
                    // throws before this try is entered.
                    slots.Release();
                }
            }
            catch (UnauthorizedAccessException)
            {
                if (!cancellation.IsCancellationRequested)
                {
                    finished = true;
                    expired();
                }
            }
            catch (Exception)
            {
                if (!cancellation.IsCancellationRequested)
                {
                    label.Text = NativeLanguage.Text("Aperçu indisponible");
                    finished = true;
                }
            }
            finally
            {
                request = null;
                // A cancelled request is queued again only when the cell is still loaded, visible,
                // uncancelled and near the viewport.
                if (finished)
                    Unsubscribe();
                else if (cancellation.IsCancellationRequested && InViewport())
                    ScheduleLoad();
                cancellation.Dispose();
            }
        }
    }

}
