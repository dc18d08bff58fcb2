/*
 * Loads the team page: it shows a loading notice, reads the current account and the staff list,
 * and reads invitations when the user has the staff-management right. It then opens either
 * payroll, once when flagged, or the directory. When the owner account has no staff record, a
 * placeholder owner row is added, and opening that row first asks the server to create the record.
 * Member photos are fetched once per member id, kept as shared tasks, and painted into avatar
 * borders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteRel.Native
{
    public sealed partial class TeamView : CabinetPage
    {
        public async Task TheShow()
        {
            Screen(TitleText, null, "Retour");
            Button(Actions, NativeLanguage.Text("Actualiser"), RefreshTeam);
            SetNotice(NativeLanguage.Text("Chargement de l’équipe…"));
            // me must be set before RefreshMembers, which reads it to build the owner placeholder.
            me = new DayRow(await Read("me"));
            await RefreshMembers();
            if (Can("STAFF_MANAGE"))
            {
                // An InvalidOperationException from the invitation read sets pendingInvitations to
                // null instead of stopping the page load.
                try { await ReadInvitations(); }
                catch (InvalidOperationException) { pendingInvitations = null; }
            }
            // The flag is cleared before payroll opens, so a later refresh shows the directory.
            if (openPayroll) { openPayroll = false; await Payroll(null); }
            else Directory();
        }

        private void RefreshTeam() => Run(TheShow);

        public async Task RefreshMembers()
        {
            members = DayRow.List(await Read("staff-members"));
            if (OwnerAccount && !members.Any(IsSelf))
            {
                // Splits into at most two parts, so "Ana Maria Lopez" gives "Ana" and "Maria
                // Lopez". These are passed to First after the account's own name fields.
                string[] parts = me.Text("name").Split(
                        new[] { ' ' }, 2,
                        StringSplitOptions.RemoveEmptyEntries);
                // The row goes at index 0 so it heads the list, and its fixed id "owner-account"
                // is what Ensure checks for.
                members.Insert(0, new DayRow(new Dictionary<string, object>
                {
                    { "id", "owner-account" }, { "userId", me.Id },
                    { "role", "practice_owner" },
                    { "email", me.Text("email") },
                    { "firstName", First(me.Text("firstName"),
                        parts.FirstOrDefault(), Roles[0].Value) },
                    { "lastName", First(me.Text("lastName"),
                        parts.Skip(1).FirstOrDefault()) }
                }));
            }
        }

        private async Task Ensure(DayRow m)
        {
            if (m.Id == "owner-account")
            {
                var result = new DayRow(await Write(HttpMethod.Post,
                        "staff-members/me/ensure", new { }));
                await RefreshMembers();
                // Replaces the placeholder with the reloaded row whose id the server returned;
                // First throws if the reloaded list lacks it.
                m = members.First(row => row.Id == result.Id);
            }
            Profile(m);
        }


        // Profile photos are member API resources, so the directory fetches
        // them and renders the image directly in the avatar placeholder.
        private async void FillPhoto(Border avatar, DayRow m,
            CancellationToken token)
        {
            // The task itself is cached, so avatars for the same member share one download.
            if (!photos.TryGetValue(m.Id, out Task<BitmapSource> pending))
            {
                pending = FetchPhoto(m, token);
                photos.Add(m.Id, pending);
            }
            try
            {
                BitmapSource image = await pending;
                // Leaves the avatar untouched when the view was cancelled while the fetch ran.
                if (token.IsCancellationRequested) return;
                avatar.Child = null;
                avatar.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            }
            catch (Exception)
            {
                // Dropping the entry lets a later call fetch the photo again.
                if (!token.IsCancellationRequested) photos.Remove(m.Id);
            }
        }

        private async Task<BitmapSource> FetchPhoto(DayRow m,
            CancellationToken token)
        {
            byte[] bytes = await Api.ReadPhotoAsync(
                    "api/" + MemberPath(m) + "/photo", token);
            using (var stream = new System.IO.MemoryStream(bytes))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads all bytes during EndInit, so the stream may be disposed afterwards.
                // Freeze lets the cached image be shared across threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 160;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
