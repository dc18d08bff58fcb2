/*
 * Builds three settings screens: the dental act catalogue editor, the user's own profile form and
 * the practice subscription panel. Acts loads the catalogue into an editor state whose commit,
 * sync and add delegates let every handler share the same drafts and original records. ActsSave
 * compares those drafts with the originals and rechecks the server copy before posting the whole
 * list and reloading. MyProfile sends only the changed name fields and keeps a Dirty flag;
 * ShowSubscription redraws billing details and offers checkout when no usable subscription exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native {
  public sealed partial class SettingsView : CabinetPage {
    private async Task Acts() {
      // Originals are keyed by id, so a catalogue holding two acts with the same id makes
      // ToDictionary throw.
      var original = DayRow.List(await Read("dental-acts")).ToDictionary(act => act.Id);
      Heading(null);
      Body.Children.Add(Label(NativeLanguage.Text("Configurez les actes, leur disponibilité et leurs tarifs."), 14, false, true));
      var panel = new StackPanel();
      var card = new Border { Style = (Style)FindResource("DashCard"), Child = panel, Margin = new Thickness(0, 12, 0, 0) };
      Body.Children.Add(card);
      var grid = ActGrid();
      string[] titles = { "Acte", "Code", "Couleur", "Actif", "Durée", "Tarif" };
      for (int i = 0; i < titles.Length; i++) {
        var label = Label(NativeLanguage.Text(titles[i]), 12, true, true);
        // Columns from index 2 (Couleur onward) are centred, while the act name and code stay
        // left-aligned.
        if (i >= 2) label.TextAlignment = TextAlignment.Center;
        Grid.SetColumn(label, i);
        grid.Children.Add(label);
      }
      var header = new Border { Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(10, 10, 0, 0), Child = grid };
      header.SetResourceReference(Border.BackgroundProperty, "PatientSubtle");
      panel.Children.Add(header);
      var records = new StackPanel();
      panel.Children.Add(records);
      var empty = Label(NativeLanguage.Text("Aucun acte dans le catalogue."), 14, false, true);
      empty.Margin = new Thickness(12);
      panel.Children.Add(empty);
      var drafts = new List<ActLine>();
      // The editor's state is shared by its handlers: a new act is a line without a record,
      // put first; stored acts follow in load order.
      var state = new ActivityEditor { original = original, records = records, empty = empty, drafts = drafts };
      // Commit is assigned before the Save button is created because Button receives the
      // delegate's value at that moment; assigning it later would give the button a null action.
      state.commit = () => CommitActivities(state);
      state.save = Button(Actions, NativeLanguage.Text("Enregistrer"), state.commit, true);
      state.sync = () => SyncActivities(state);
      state.add = record => AddActivity(state, record);
      Button(Actions, NativeLanguage.Text("+ Ajouter un acte"), () => NewActivity(state), true);
      // Stored acts are added in dictionary enumeration order, then synced once rather than after
      // each one.
      foreach (var act in original.Values) state.add(act);
      state.sync();
    }

    private async Task ActsSave(Dictionary<string, DayRow> original, List<ActLine> drafts) {
      // Kept lines are keyed by the id of the record they came from; two drafts from one record
      // would throw here.
      var existing = drafts.Where(HasOriginal).ToDictionary(OriginalId);
      // Any loaded id with no matching draft counts as deleted; for example, originals {a, b, c}
      // with drafts for a and c give removed = {b}.
      var removed = new HashSet<string>(original.Keys.Where(id => !existing.ContainsKey(id)));
      var edited = existing.Where(IsChanged)
        .ToDictionary(KeyOf, item => item.Value.Value());
      var added = drafts.Where(line => !HasOriginal(line))
        .Select(line => line.Value()).ToList();
      // Confirmation is asked only when something is deleted, and cancelling returns before any
      // network call.
      if (removed.Count > 0 && !Confirm(NativeLanguage.Text("Supprimer ") + removed.Count + " acte(s) du catalogue ?")) return;
      // The cast with as yields null for anything that is not an array, and Require then stops the
      // save.
      var acts = await Read("dental-acts") as object[];
      Require(acts != null, "Le catalogue du cabinet est illisible.");
      var cloud = acts.ToDictionary(act => new DayRow(act).Text("id"));
      // Each removed or edited act must still exist on the server with every ActFields value equal
      // to what was loaded; otherwise the save stops. Added and unchanged acts are not checked.
      foreach (var key in removed.Concat(edited.Keys)) Require(cloud.TryGetValue(key, out var current) && ActFields.All(field => new DayRow(current).Text(field) == original[key].Text(field)), "Un des actes a changé sur un autre poste. Actualisez le catalogue avant de le modifier.");
      var profiles = new List<object>(added);
      // New acts come first, then server acts in server order, with edited ones replaced and
      // removed ones skipped. Server acts this editor never loaded are kept.
      foreach (var item in cloud) if (!removed.Contains(item.Key)) profiles.Add(edited.TryGetValue(item.Key, out var row) ? row : item.Value);
      await Write(HttpMethod.Post, "dental-acts", new { dentalAct = acts, profiles });
      Dirty = false;
      Heading(null);
      Button(Actions, NativeLanguage.Text("Actualiser"), async () => await Acts(), false);
      SetNotice(NativeLanguage.Text("Actes médicaux enregistrés."));
      await Acts();
      // The notice is set again after Acts has redrawn the page.
      SetNotice(NativeLanguage.Text("Actes médicaux enregistrés."));
    }

    private async Task MyProfile() {
      var raw = await Read("me");
      var profile = new DayRow(raw);
      // The page is drawn without a new screen, so the loading notice is cleared here.
      SetNotice("");
      var card = Card(Body, NativeLanguage.Text("Mes informations"));
      var first = Input(card, NativeLanguage.Text("Prénom"), profile.Text("firstName"));
      var last = Input(card, NativeLanguage.Text("Nom"), profile.Text("lastName"));
      first.MaxLength = last.MaxLength = 255;
      Fact(card, NativeLanguage.Text("E-mail"), profile.Text("email"));
      // Baselines keep the untrimmed loaded values, while each comparison trims only the current
      // text.
      string savedFirst = first.Text, savedLast = last.Text;
      Action changed = () => Dirty = first.Text.Trim() != savedFirst || last.Text.Trim() != savedLast;
      first.TextChanged += (_, __) => changed();
      last.TextChanged += (_, __) => changed();
      Save(card, async () => {
        var patch = new Dictionary<string, object>();
        if (first.Text.Trim() != savedFirst) patch["firstName"] = first.Text.Trim();
        if (last.Text.Trim() != savedLast) patch["lastName"] = last.Text.Trim();
        // An empty patch sends no request.
        if (patch.Count == 0) { SetNotice(NativeLanguage.Text("Aucune modification.")); return; }
        var updated = new DayRow(await Write(new HttpMethod("PATCH"), "me", patch));
        // Baselines come from the server's reply, not from the typed text. Setting Text fires
        // TextChanged, so Dirty is cleared only after both fields are updated.
        savedFirst = updated.Text("firstName");
        savedLast = updated.Text("lastName");
        first.Text = savedFirst;
        last.Text = savedLast;
        Dirty = false;
        SetNotice(NativeLanguage.Text("Modifications enregistrées."));
      });
      if (Can("BILLING_MANAGE")) {
        var panel = Card(Body, NativeLanguage.Text("Abonnement du cabinet"));
        var details = new StackPanel();
        panel.Children.Add(details);
        Button(panel, NativeLanguage.Text("Actualiser l’abonnement"), () => Run(() => ShowSubscription(details)), false, true);
        await ShowSubscription(details);
      }
    }

    private async Task ShowSubscription(StackPanel panel) {
      var row = new DayRow(await Read("billing/subscription"));
      var child = row.Child("subscription");
      // The panel is cleared only after the read succeeds, so a refresh replaces the earlier
      // content.
      panel.Children.Clear();
      if (child == null) {
        panel.Children.Add(Label(NativeLanguage.Text("Aucun abonnement enregistré."), 14, false, false));
      } else {
        Fact(panel, NativeLanguage.Text("Formule"), PlanName(child.Text("plan")));
        Fact(panel, NativeLanguage.Text("Statut"), SubscriptionStatus(child.Text("status")));
        var frequency = child.Text("interval");
        // Interval values other than month or year get no row.
        if (frequency == "month" || frequency == "year") {
          Fact(panel, NativeLanguage.Text("Périodicité"), NativeLanguage.Text(frequency == "month" ? "Mensuelle" : "Annuelle"));
        }
        if (child.Text("currentPeriodEnd") != "")
          Fact(panel, NativeLanguage.Text(Flag(child, "cancelAtPeriodEnd") ? "Fin de l’abonnement" : "Fin de la période"), PatientPaneControls.Date(child.Text("currentPeriodEnd"), NativeLanguage.Culture));
        if (Flag(child, "hasCustomer")) Button(panel, NativeLanguage.Text("Gérer mon abonnement"), () => Run(() => OpenBilling("portal")), true);
      }
      // A usable subscription ends here; a missing or unusable one gets a plan chooser defaulting
      // to starter and monthly.
      if (child != null && Flag(child, "usable")) return;
      var plans = Select(panel, NativeLanguage.Text("Choisir une formule"), new[] { Pair("starter", "Starter"), Pair("pro", "Pro"), Pair("scale", "Scale") }, "starter");
      var intervals = Select(panel, NativeLanguage.Text("Périodicité"), new[] { Pair("month", NativeLanguage.Text("Mensuelle")), Pair("year", NativeLanguage.Text("Annuelle")) }, "month");
      // The plan and interval are read when the button is clicked, not when it is built.
      Button(panel, NativeLanguage.Text("Continuer vers le paiement"), () => Run(() => OpenBilling("checkout", new { plan = Choice(plans), interval = Choice(intervals), locale = NativeLanguage.Code })), true);
    }

  }
}
