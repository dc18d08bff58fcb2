/*
 * Timer handlers keep a waiting-room view current: one fetches rooms, appointments, the queue and
 * a recall count together, the other fetches only the queue. Bumping the revision counter when
 * fetching starts makes any reply from an earlier start get dropped. A cancellation token captured
 * before each await also stops replies from touching state. The polling and pollingQueue flags
 * stop each timer from overlapping itself, and a serialized fingerprint of rooms and appointments
 * decides when those lists are replaced.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace CyteRel.Native
{
    public sealed partial class WaitingRoomView : CabinetPage
    {
        /// <summary>
        /// Poll wraps its fetch in try/catch, so failures during the fetch do not escape this async
        /// void handler.
        /// </summary>
        async void OnRefreshTick(object sender, EventArgs e)
        {
            await Poll();
        }

        async void OnQueueRefreshTick(object sender, EventArgs e)
        {
            await PollQueue();
        }

        async Task LoadOverviewAsync()
        {
            ShowOverview("");
            SetNotice(NativeLanguage.Text("Chargement de la salle d’attente…"));
            // Time zone lookup needs the view permission; lookup or parsing failures keep the
            // current zone, while authorization and cancellation errors still propagate.
            if (Can("PRACTICE_VIEW"))
            {
                try
                {
                    DayRow summary = new DayRow(await Read("practices/me"));
                    string zoneId = summary.Text("timeZone");
                    if (zoneId.Length > 0)
                    {
                        this.zone = PracticeClock.Find(zoneId);
                    }
                }
                catch (UnauthorizedAccessException) { throw; }
                catch (OperationCanceledException) { throw; }
                catch (InvalidOperationException) { }
                catch (TimeZoneNotFoundException) { }
                catch (InvalidTimeZoneException) { }
            }
            await RefreshOverview();
        }

        async Task FetchPollAsync()
        {
            // Incrementing here makes any snapshot or queue poll already in flight see a different
            // revision and discard its result.
            revision++;
            refresh.Start();
            queueRefresh.Start();
            await FetchSnapshot(false);
            SetNotice("");
        }

        async Task FetchSnapshot(bool background = false)
        {
            int notPaused = revision;
            CancellationToken token = Token;
            Task<object> roomTask = Read("queue/rooms");
            // In background mode with a fingerprint already present, the queue read is skipped and
            // yields null, so queueChanged stays false and MarkQueueSynced is not called; the
            // separate queue timer covers it.
            Task<object> queueTask = background && fingerprint != null ? Task.FromResult<object>(null) : Read(Queue);
            Task<object> appointments = Read(AppointmentPath());
            Task<int?> recalls = overview ? ReadRecallCount() : Task.FromResult<int?>(null);
            // The reads run concurrently; if any one fails, the await throws and nothing below
            // runs.
            await Task.WhenAll(roomTask, queueTask, appointments, recalls);
            token.ThrowIfCancellationRequested();
            // A reply is discarded if fetching restarted meanwhile, or if a background poll finds
            // a foreground action in progress.
            if (notPaused != revision || (background && Busy))
            {
                return;
            }
            // Only rooms and appointments go into the fingerprint; queue changes are detected by
            // ReplaceEntries instead.
            String finger = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Object[] { roomTask.Result, appointments.Result });
            Boolean changed = finger != fingerprint;
            if (changed)
            {
                rooms = Rows(roomTask.Result, "rooms");
                this.appointments = Rows(appointments.Result, "appointments");
                fingerprint = finger;
            }
            Boolean queueChanged = queueTask.Result != null && ReplaceEntries(queueTask.Result);
            if (changed || queueChanged)
            {
                // The flag tells the renderer whether room and appointment data changed, not just
                // the queue.
                RenderQueueViews(changed);
            }
            if (overview)
            {
                // A null count, from a skipped or failed recall read, keeps the previously shown
                // count.
                if (recalls.Result.HasValue)
                {
                    recallCount = recalls.Result;
                }
                UpdateRecallButton();
                UpdateMetrics();
            }
            if (queueTask.Result != null)
            {
                MarkQueueSynced();
            }
        }

        async Task<int?> ReadRecallCount()
        {
            try
            {
                // Any failure other than authorization becomes null, so a recall error does not
                // fail the whole snapshot.
                return Rows(await Read("queue/recalls"), "recalls").Count;
            }
            catch (UnauthorizedAccessException) { throw; }
            catch (Exception) { return null; }
        }

        async Task Poll()
        {
            // Nothing is fetched while busy, while a previous poll is still running, or when
            // neither the overview nor a display is shown.
            if (Busy || polling || (!overview && !HasDisplay))
            {
                return;
            }
            CancellationToken token = Token;
            polling = true;
            try
            {
                await FetchSnapshot(true);
            }
            catch (UnauthorizedAccessException)
            {
                if (!token.IsCancellationRequested)
                {
                    Expire();
                }
            }
            catch (Exception)
            {
                if (!token.IsCancellationRequested)
                {
                    if (!Busy && overview && freshness != null)
                    {
                        freshness.Text = NativeLanguage.Text("Actualisation des salles interrompue.");
                    }
                }
            }
            finally
            {
                // The flag is cleared only for an uncancelled token; after cancellation it is left
                // as it is.
                if (!token.IsCancellationRequested)
                {
                    polling = false;
                }
            }
        }

        async Task PollQueue()
        {
            if (Busy || pollingQueue || (!overview && !HasDisplay))
            {
                return;
            }
            CancellationToken token = Token;
            int notPaused = revision;
            pollingQueue = true;
            try
            {
                Object answer = await Read(Queue);
                // The reply is ignored if the view was cancelled, fetching restarted, or a
                // foreground action began during the read.
                if (token.IsCancellationRequested || notPaused != revision || Busy)
                {
                    return;
                }
                Boolean changed = ReplaceEntries(answer);
                if (changed)
                {
                    RenderQueueViews(false);
                }
                MarkQueueSynced();
            }
            catch (UnauthorizedAccessException)
            {
                if (!token.IsCancellationRequested)
                {
                    Expire();
                }
            }
            catch (Exception)
            {
                // The connection is marked lost only when the failed request still belongs to the
                // current, uncancelled revision.
                if (!token.IsCancellationRequested && notPaused == revision && !Busy)
                {
                    SetDisplayConnection(false);
                    if (overview && freshness != null)
                    {
                        freshness.Text = NativeLanguage.Text("Connexion interrompue. La dernière file reçue reste affichée.");
                    }
                }
            }
            finally
            {
                if (!token.IsCancellationRequested)
                {
                    pollingQueue = false;
                }
            }
        }
    }
}
