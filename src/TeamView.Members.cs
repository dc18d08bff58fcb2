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
    async Task Payroll(DayRow target) {
      var create = target == null;
      var staff = create ? DayRow.List(await Read("staff")).Where(r => Flag(r, "isActive")).ToList() : null;
      if (create && staff.Count == 0) { SetNotice(NativeLanguage.Text("Aucun membre actif de l’équipe.")); return; }
      var current = create ? null : new DayRow(Obj(await Parse(await Api.GetAsync("api/" + SlipsPath(target) + "/" + target.Id))));
      // Only draft and validated slips open in this form; a slip in any other status sends the
      // user back to the directory.
      if (current != null && current.Status != "draft" && current.Status != "validated") { Directory(); return; }
      Screen(create ? NativeLanguage.Text("Établir la paie") : NativeLanguage.Text("Fiche de paie"), () => Profile(target), target.Name);
      var panel = Card(Body, NativeLanguage.Text("Fiche de paie"));
      var employee = create ? Select(panel, NativeLanguage.Text("Personne de l’équipe"), staff.Select(r => CabinetPage.Pair(r.Id, CabinetPage.Name(r)))) : null;
      if (current != null) panel.Children.Add(Text(target.Name, bold: true));
      var start = Date(panel, NativeLanguage.Text("Début de la paie"), current == null ? "" : current.Text("periodStart"));
      var end = Date(panel, NativeLanguage.Text("Fin de la paie"), current == null ? "" : current.Text("periodEnd"));
      // The gross basis is preselected only when the loaded slip has a positive grossSalary.
      var basis = Select(panel, NativeLanguage.Text("Salaire saisi"), new[] {
        CabinetPage.Pair("net", NativeLanguage.Text("Net à payer (salaire imposable)")),
        CabinetPage.Pair("gross", NativeLanguage.Text("Brut (montant avant cotisations)"))
      }, current != null && current.Money("grossSalary") > 0 ? "gross" : "net");
      var salary = Field(panel, NativeLanguage.Text("Salaire du mois") + "  (" + Currency + ")", current == null ? "" : MoneyText(current.Money("netSalary")));
      if (create) employee.SelectionChanged += (_, __) => {
        // Changing the employee refills the salary only on the net basis, and switching to gross
        // clears it, because monthlySalary is a net figure.
        if (CabinetPage.Choice(basis) == "net") salary.Text = staff.First(m => m.Id == CabinetPage.Choice(employee)).Text("monthlySalary");
      };
      if (create) basis.SelectionChanged += (_, __) => salary.Text = CabinetPage.Choice(basis) == "net"
        ? staff.First(m => m.Id == CabinetPage.Choice(employee)).Text("monthlySalary") : "";
      var bonus = Field(panel, NativeLanguage.Text("Prime exceptionnelle"), current == null ? "0" : MoneyText(current.Money("bonus")));
      var deduct = Field(panel, NativeLanguage.Text("Autre retenue"), current == null ? "0" : MoneyText(current.Money("deductions")));
      var states = new[] {
        CabinetPage.Pair("draft", NativeLanguage.Text("Provisoire — modifiable")), CabinetPage.Pair("validated", NativeLanguage.Text("Validée — figée"))
      };
      var state = Select(panel, NativeLanguage.Text("Etat de la fiche"),
        current == null ? states : states.Where(k => current.Status != "validated" || k.Key == "validated"),
        current == null ? "draft" : current.Status);
      var preview = Text(""); panel.Children.Add(preview);
      // The preview is net = salary + bonus - deduction, for example 2000 + 150 - 50 = 2100. If
      // the computation throws InvalidOperationException, the preview is blanked instead.
      Action total = () => { try {
        preview.Text = NativeLanguage.Text("Net à payer") + "    " + DayLabels.Money(Amount(salary.Text) + Amount(bonus.Text) - Amount(deduct.Text), Currency);
      } catch (InvalidOperationException) { preview.Text = ""; } };
      salary.TextChanged += (_, __) => total(); bonus.TextChanged += (_, __) => total(); deduct.TextChanged += (_, __) => total(); total();
      Button(panel, create ? NativeLanguage.Text("Enregistrer la fiche") : NativeLanguage.Text("Enregistrer les modifications"), () => Run(async () => {
        Require(start.SelectedDate != null && end.SelectedDate != null && end.SelectedDate >= start.SelectedDate,
          NativeLanguage.Text("Vérifiez la période de paie."));
        var net = Amount(salary.Text);
        var extra = Amount(bonus.Text);
        var retained = Amount(deduct.Text);
        // Deductions may not exceed salary plus bonus. For example, 1000 + 0 - 1200 is rejected.
        Require(net + extra - retained >= 0, NativeLanguage.Text("Les retenues dépassent le montant à payer."));
        // The entered amount always goes in netSalary, and it is copied into grossSalary only on
        // the gross basis.
        var data = new {
          periodStart = CabinetPage.Iso(start), periodEnd = CabinetPage.Iso(end),
          // Le salaire saisi est conservé avec sa base : net (imposable) ou brut (avant charges)
          netSalary = MoneyText(net),
          grossSalary = CabinetPage.Choice(basis) == "gross" ? MoneyText(net) : null,
          bonus = MoneyText(extra),
          deductions = MoneyText(retained), status = CabinetPage.Choice(state), currency = Currency,
          version = current == null ? null : current.Text("version")
        };
        var person = staff.First(m => m.Id == CabinetPage.Choice(employee));
        await Write(create ? HttpMethod.Post : HttpMethod.Put, SlipsPath(person) + (create ? "" : "/" + current.Id), data);
        // Reloading the form shows the slip as stored after the save, including its new version.
        await Payroll(target);
        SetNotice(NativeLanguage.Text("Fiche de paie enregistrée."));
      }), true);
    }
    void PickPhoto(DayRow m) {
      var dialog = new OpenFileDialog { Filter = NativeLanguage.Text("Photo d’identité") + "|*.jpg;*.jpeg;*.png", Title = NativeLanguage.Text("Photo d’identité de l’équipe") };
      if (dialog.ShowDialog() != true) return;
      Run(async () => {
        var token = Token;
        await Api.SavePhotoAsync("api/" + MemberPath(m) + "/photo", dialog.FileName, token);
        // If the token was cancelled during the upload, the cache and screen are left untouched.
        token.ThrowIfCancellationRequested();
        // The cached photo is dropped so the refresh loads the new image.
        photos.Remove(m.Id);
        await AfterMember(m.Id);
      });
    }
    async Task EditAccess(DayRow m) {
      var roles = DayRow.List(await Read("rbac-roles"));
      Screen(NativeLanguage.Text("Droits d’accès"), () => Profile(m), m.Name);
      // Inactive roles are still listed when they are the member's current role, so the select can
      // show the actual assignment.
      var options = roles.Where(r => Flag(r, "isActive") || r.Id == m.Text("rbacRoleId"))
        .Select(r => CabinetPage.Pair(r.Id, r.Text("name"))).ToList();
      var current = m.Text("rbacRoleId");
      // A member with a role in accessRole but no rbacRoleId gets an "existing" entry, so the
      // select can show that access.
      if (current == "" && m.Text("accessRole") != "") {
        current = "existing";
        options.Insert(0, CabinetPage.Pair(current, AccessLabel(m)));
      }
      // The empty id means no access and is sent as null on save.
      options.Insert(0, CabinetPage.Pair("", "Aucun accès à l’application"));
      var panel = Card(Body, m.Name);
      var select = Select(panel, NativeLanguage.Text("Rôle d’accès"), options, current);
      var save = Button(panel, NativeLanguage.Text("Enregistrer"), () => Run(async () => {
        // accessRole is always sent as null, so saving moves the member onto rbacRoleId alone.
        await Write(HttpMethod.Put, MemberPath(m) + "/access", new {
          rbacRoleId = CabinetPage.Choice(select) == "" ? null : CabinetPage.Choice(select),
          accessRole = (string)null
        });
        await AfterMember(m.Id);
      }), true);
      // Save stays disabled until the selection differs from the loaded value, and goes back to
      // disabled if the user re-selects it.
      save.IsEnabled = false;
      select.SelectionChanged += (_, __) => { Dirty = CabinetPage.Choice(select) != current; save.IsEnabled = Dirty; };
    }
    async Task OpenMember(string id) {
      Screen(TitleText, null, "Retour");
      Button(Actions, NativeLanguage.Text("Actualiser"), () => Run(() => AfterMember(id)));
      await RefreshMembers();
      var member = members.FirstOrDefault(r => r.Id == id);
      // If the member is no longer in the refreshed list, the view falls back to the directory.
      if (member == null) Directory();
      else Profile(member);
    }
  }
}
