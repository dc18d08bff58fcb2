/*
 * Handles the member screens of the team page: uploading an identity photo, choosing an access
 * role and opening a member's profile. Each saving action runs through Run and ends with
 * AfterMember so the member is shown again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CyteRel.Native {
  public sealed partial class TeamView : CabinetPage {
    void PickPhoto(DayRow m) {
      var dialog = new OpenFileDialog { Filter = NativeLanguage.Text("Photo d’identité") + "|*.jpg;*.jpeg;*.png", Title = NativeLanguage.Text("Photo d’identité de l’équipe") };
      // Cancelling the dialog returns before anything is sent.
      if (dialog.ShowDialog() != true) return;
      Run(async () => {
        var token = Token;
        await Api.SavePhotoAsync("api/" + MemberPath(m) + "/photo", dialog.FileName, token);
        // If the token was cancelled during the upload, this throws, so the cached photo and the
        // screen are left as they were.
        token.ThrowIfCancellationRequested();
        // Dropping the cached photo makes the next display load the new one.
        photos.Remove(m.Id);
        await AfterMember(m.Id);
      });
    }
    async Task EditAccess(DayRow m) {
      var roles = DayRow.List(await Read("rbac-roles"));
      Screen(NativeLanguage.Text("Droits d’accès"), () => Profile(m), m.Name);
      // Inactive roles are left out unless the member already holds one.
      var options = roles.Where(r => Flag(r, "isActive") || r.Id == m.Text("rbacRoleId"))
        .Select(r => CabinetPage.Pair(r.Id, r.Text("name"))).ToList();
      var current = m.Text("rbacRoleId");
      // A member with an accessRole but no rbacRoleId gets an "existing" entry, so the select
      // shows their current access.
      if (current == "" && m.Text("accessRole") != "") {
        current = "existing";
        options.Insert(0, CabinetPage.Pair(current, AccessLabel(m)));
      }
      options.Insert(0, CabinetPage.Pair("", "Aucun accès à l’application"));
      var panel = Card(Body, m.Name);
      var select = Select(panel, NativeLanguage.Text("Rôle d’accès"), options, current);
      var save = Button(panel, NativeLanguage.Text("Enregistrer"), () => Run(async () => {
        // An empty choice is sent as a null rbacRoleId, and accessRole is always cleared.
        await Write(HttpMethod.Put, MemberPath(m) + "/access", new {
          rbacRoleId = CabinetPage.Choice(select) == "" ? null : CabinetPage.Choice(select),
          accessRole = (string)null
        });
        await AfterMember(m.Id);
      }), true);
      // Save stays disabled until the selection differs from the starting value.
      save.IsEnabled = false;
      select.SelectionChanged += (_, __) => { Dirty = CabinetPage.Choice(select) != current; save.IsEnabled = Dirty; };
    }
    async Task OpenMember(string id) {
      Screen(TitleText, null, "Retour");
      Button(Actions, NativeLanguage.Text("Actualiser"), () => Run(() => AfterMember(id)));
      await RefreshMembers();
      // If the refreshed list has no member with this id, the directory is shown instead.
      var member = members.FirstOrDefault(r => r.Id == id);
      if (member == null) Directory();
      else Profile(member);
    }
  }
}
