using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
namespace CyteRel.Native
{
    public sealed partial class SettingsView : CabinetPage
    {
        private sealed partial class PaperThemeEditor
        {
            public SettingsView owner;

            /// <summary>
            /// Validates the form, checks the stored template against the chosen values, then
            /// writes the template and rebuilds the page. Every check runs before the PUT, so a
            /// failed check writes nothing.
            /// </summary>
            public async Task Save()
            {
                Dictionary<string,object> chosen=Settings();
                Require(TitleBox.Text.Trim().Length>0,"Saisissez un titre.");
                Require(PrescriptionPresentation.ValidColor(ColorBox.Text.Trim()),NativeLanguage.Text("Saisissez une couleur comme #003C57."));
                // Child can yield null, as the null test shows. So latest is null when either the
                // stored value or its prescriptionTemplate entry is absent.
                DayRow stored=new DayRow(await owner.Read("practice-configurations/document-defaults")).Child("value");
                DayRow latest=stored==null?null:stored.Child("prescriptionTemplate");
                // Each key of chosen is passed to Same along with the freshly read template. If
                // any call returns false, Require gets false and the save stops with the "changed"
                // message before anything is written.
                Require(chosen.Keys.All(key=>Same(latest,key)),"Ce modèle a changé. Rouvrez-le avant de l’enregistrer.");
                // The body holds only prescriptionTemplate under value, built from the same chosen
                // dictionary that was just checked.
                await owner.Write(HttpMethod.Put,"practice-configurations/document-defaults",
                    new{value=new Dictionary<string,object>{{"prescriptionTemplate",chosen}}});
                // Reloading through PrescriptionTemplate rebuilds every control from what the
                // server now stores, rather than keeping the edited controls.
                await owner.PrescriptionTemplate();
                owner.SetNotice(NativeLanguage.Text("Modèle d’ordonnance enregistré."));
            }
        }

        /// <summary>
        /// Builds the prescription template editor. It reads the document defaults, lays out a
        /// 340-pixel form column beside a stretching preview column, wires every control to the
        /// editor, and draws the first preview. The Save action is added only for users with
        /// PRACTICE_MANAGE.
        /// </summary>
        private async Task PrescriptionTemplate()
        {
            PaperThemeEditor editor=new PaperThemeEditor();
            editor.owner=this;
            // Defaults is the stored value object and Current is its prescriptionTemplate entry.
            // Either can be null, and the later fallbacks rely on that.
            editor.Defaults=new DayRow(await Read("practice-configurations/document-defaults")).Child("value");
            editor.Current=editor.Defaults==null?null:editor.Defaults.Child("prescriptionTemplate");
            Screen(NativeLanguage.Text("Modèle d’ordonnance"),Documents,NativeLanguage.Text("Centre de documents"),null);
            editor.Layout=new Grid();
            editor.Layout.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(340)});
            editor.Layout.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
            editor.Layout.RowDefinitions.Add(new RowDefinition());
            editor.Layout.RowDefinitions.Add(new RowDefinition());
            Body.Children.Add(editor.Layout);
            StackPanel form=Card(editor.Layout,NativeLanguage.Text("Présentation"));
            // With nothing stored, the inherited theme falls back to "modern". A missing template
            // gives an empty OwnTheme.
            editor.Inherited=editor.Defaults==null?"modern":editor.Defaults.Text("template");
            editor.OwnTheme=editor.Current==null?"":editor.Current.Text("template");
            // The toggle starts on whenever OwnTheme is not a Layouts key. For example, an empty
            // OwnTheme from an unsaved template makes follows true.
            bool follows=!DocumentPaperTheme.Layouts.ContainsKey(editor.OwnTheme);
            editor.Follow=Toggle(form,NativeLanguage.Text("Utiliser le thème du cabinet"),follows);
            StackPanel themes=new StackPanel();
            form.Children.Add(themes);
            editor.TitleBox=TextField(form,NativeLanguage.Text("Titre du document"),PrescriptionPresentation.Title(editor.Current),false);
            editor.TitleBox.MaxLength=80;
            editor.ColorBox=TextField(form,NativeLanguage.Text("Couleur du titre"),PrescriptionPresentation.Color(editor.Current,editor.Defaults),false);
            // Seven characters fit a hash plus six hex digits, as in #003C57.
            editor.ColorBox.MaxLength=7;
            form.Children.Add(Label(NativeLanguage.Text("Code hexadécimal, par exemple #003C57."),12,false,true));
            // The as cast gives null for a missing or non-boolean value, so the logo toggle then
            // starts checked through ?? true.
            bool? showLogo=(editor.Current==null?null:editor.Current.Get("showLogo")) as bool?;
            editor.Logo=Toggle(form,NativeLanguage.Text("Afficher le logo du cabinet"),showLogo??true);
            editor.FooterBox=TextField(form,NativeLanguage.Text("Pied de page"),PrescriptionPresentation.Footer(editor.Current,editor.Defaults),true);
            editor.FooterBox.MaxLength=240;
            // Without PRACTICE_MANAGE the form is disabled but still fills in, so the preview can
            // be viewed read-only.
            form.IsEnabled=Can("PRACTICE_MANAGE");
            StackPanel preview=Card(editor.Layout,NativeLanguage.Text("Aperçu de l’ordonnance"));
            // PreviewFrame holds the card's container (the preview panel's parent), not the inner
            // panel; the cast requires that parent to be a FrameworkElement.
            editor.PreviewFrame=(FrameworkElement)preview.Parent;
            editor.Page=new DocumentPageView();
            editor.Page.FlowDirection=System.Windows.FlowDirection.LeftToRight;
            // 794 by 1123 pixels is an A4 page at 96 DPI. The DownOnly Viewbox shrinks it to fit
            // and never enlarges it.
            editor.Page.Width=794;
            editor.Page.Height=1123;
            editor.Page.PageNumber=0;
            AutomationProperties.SetName(editor.Page,NativeLanguage.Text("Aperçu du modèle sur une ordonnance de démonstration"));
            Viewbox frame=new Viewbox();
            frame.Child=editor.Page;
            frame.StretchDirection=StretchDirection.DownOnly;
            frame.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;
            preview.Children.Add(frame);
            editor.Layout.SizeChanged+=editor.Arrange;
            // Refresh is assigned before the gallery is built because choosing a theme calls it.
            editor.Refresh=editor.ShowPage;
            // Built after Refresh is set, with the current selection from Selected(). Choose and
            // Example are passed as callbacks.
            editor.Gallery=new DocumentThemeGallery(editor.Selected(),editor.Choose,editor.Example,false);
            themes.Children.Add(editor.Gallery);
            editor.Gallery.Draw();
            RoutedEventHandler followChanged=editor.FollowChanged;
            editor.Follow.Checked+=followChanged;
            editor.Follow.Unchecked+=followChanged;
            form.LostKeyboardFocus+=editor.FocusLeft;
            editor.TitleBox.TextChanged+=editor.TextEdited;
            editor.ColorBox.TextChanged+=editor.TextEdited;
            editor.FooterBox.TextChanged+=editor.TextEdited;
            editor.Logo.Checked+=editor.Toggled;
            editor.Logo.Unchecked+=editor.Toggled;
            // The first render runs only after every handler is attached and all fields are
            // filled.
            editor.Refresh();
            if(Can("PRACTICE_MANAGE"))
            {
                Save(Actions,editor.Save);
            }
        }

        /// <summary>
        /// Builds either the digital settings page or the advanced settings page from one
        /// settings/get read. Each editable key gets a getter in values. After the controls exist,
        /// original snapshots those getters, so save can post only the keys that actually changed.
        /// </summary>
        private async Task General()
        {
            DayRow initial=new DayRow(await Read("settings/get"));
            Heading(null);
            StackPanel form=Card(Body,section.Title);
            Dictionary<string,Func<object>> values=new Dictionary<string,Func<object>>();
            Dictionary<string,object> original=new Dictionary<string,object>();
            string endpoint=null;
            Action<string,string> add=delegate(string key,string title)
            {
                // Address, billing address, description and footer text get multi-line boxes.
                TextBox box=TextField(form,title,initial.Text(key),new[]{"address","billingAddress","description","footerText"}.Contains(key));
                // These keys hold Latin-script data, so they stay left-to-right even when the
                // interface reads right-to-left.
                if(new[]{"email","billingEmail","phone","taxId","website","year"}.Contains(key))
                {
                    box.FlowDirection=System.Windows.FlowDirection.LeftToRight;
                }
                // The getter trims, and original is filled through this same getter. So
                // whitespace-only edits compare equal and are never posted.
                values[key]=delegate{return box.Text.Trim();};
            };
            Action<string,string,IEnumerable<KeyValuePair<string,string>>> choose=
                delegate(string key,string title,IEnumerable<KeyValuePair<string,string>> options)
            {
                ComboBox box=Option(form,title,options,initial.Text(key));
                values[key]=delegate{return Choice(box);};
            };
            Func<Task> save=async delegate
            {
                // The settings are read again so that each changed key can be checked against its
                // value at page load.
                DayRow fresh=new DayRow(await Read("settings/get"));
                Dictionary<string,object> changed=new Dictionary<string,object>();
                foreach(KeyValuePair<string,Func<object>> item in values)
                {
                    object value=item.Value();
                    if(!Equals(value,original[item.Key]))
                    {
                        // Only edited keys are checked. If the user changed phone and phone also
                        // changed on the server since load, Require stops the save. A server
                        // change to website that the user did not touch is neither checked nor
                        // sent.
                        Require(Equals(initial.Get(item.Key),fresh.Get(item.Key)),
                            "Ce réglage a changé. Actualisez la page avant de le modifier.");
                        changed[item.Key]=value;
                    }
                }
                // With nothing changed, the save can still adopt a practice language that differs
                // from the running one. That happens only on the advanced page, where
                // interfaceLanguage is in values.
                if(changed.Count==0)
                {
                    string chosen=fresh.Text("interfaceLanguage");
                    if(values.ContainsKey("interfaceLanguage")
                        && !string.IsNullOrWhiteSpace(chosen) && chosen!=NativeLanguage.Code)
                    {
                        NativeLanguage.UsePracticeLanguage(chosen);
                        await Saved();
                    }
                    else
                    {
                        Dirty=false;
                        SetNotice(NativeLanguage.Text("Aucune modification."));
                    }
                    return;
                }
                // endpoint is always set by one of the branches below before Save registers this
                // delegate, so it is never null when this runs.
                await Write(HttpMethod.Post,endpoint,changed);
                if(changed.ContainsKey("interfaceLanguage"))
                {
                    // The new language is applied locally only after the write has returned.
                    NativeLanguage.UsePracticeLanguage((string)changed["interfaceLanguage"]);
                }
                await Saved();
            };
            Panel actions=Actions;
            if(section.Page==WorkspacePage.Digital)
            {
                endpoint="digital-settings/save";
                foreach(KeyValuePair<string,string> social in new[]
                {
                    Pair("website",NativeLanguage.Text("Site internet")),
                    Pair("facebook",NativeLanguage.Text("Facebook")),
                    Pair("youtube",NativeLanguage.Text("YouTube")),
                    Pair("x",NativeLanguage.Text("X")),
                    Pair("linkedin",NativeLanguage.Text("LinkedIn")),
                    Pair("instagram",NativeLanguage.Text("Instagram"))
                })
                {
                    add(social.Key,social.Value);
                }
                form=Card(Body,NativeLanguage.Text("Notifications"));
                foreach(KeyValuePair<string,string> flag in new[]
                {
                    Pair("notificationsSMS",NativeLanguage.Text("Notifications SMS")),
                    Pair("notificationsEmail",NativeLanguage.Text("Notifications par e-mail")),
                    Pair("notificationsPush",NativeLanguage.Text("Notifications push"))
                })
                {
                    CheckBox option=Toggle(form,flag.Value,Flag(initial,flag.Key));
                    // The getter yields a bool, and Equals compares boxed bools by value. So
                    // toggling a box on and then off again counts as unchanged.
                    values[flag.Key]=delegate{return option.IsChecked==true;};
                }
                Button(form,NativeLanguage.Text("Configurer la messagerie"),VisitMessaging,false,true);
                Button(Actions,NativeLanguage.Text("Site publié"),ShowPublished,false,false);
            }
            else
            {
                endpoint="advanced-settings/save";
                // Only the first five Languages entries are offered.
                choose("interfaceLanguage",NativeLanguage.Text("Langue du cabinet"),Languages.Take(5));
                // Currency is shown as a fact and is never added to values, so it is never posted.
                Fact(form,NativeLanguage.Text("Devise du cabinet"),initial.Text("currency"));
                DockPanel links=new DockPanel();
                links.FlowDirection=System.Windows.FlowDirection.LeftToRight;
                links.Margin=new Thickness(0,4,0,0);
                form.Children.Add(links);
                Button details=Button(links,NativeLanguage.Text("Connexions aux services"),ShowConnections,false,true);
                details.SetResourceReference(FrameworkElement.FlowDirectionProperty,"NativeUiDirection");
                // Here the Save button goes into a new right-aligned panel inside the links row,
                // beside the connections button. The digital page keeps using the page's Actions.
                actions=new StackPanel();
                actions.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;
                actions.SetResourceReference(FrameworkElement.FlowDirectionProperty,"NativeUiDirection");
                links.Children.Add(actions);
            }
            // The snapshot must come after every control is built. A key added later would be
            // missing from original, and the indexer in save would fail on it.
            foreach(KeyValuePair<string,Func<object>> value in values)
            {
                original[value.Key]=value.Value();
            }
            Save(actions,save);
        }

        /// <summary>
        /// Holds the state shared by the activity methods. AddActivity and NewActivity call back
        /// through sync, add and commit instead of calling the methods directly.
        /// </summary>
        private sealed class ActivityEditor
        {
            public Dictionary<string,DayRow> original;
            public StackPanel records;
            public TextBlock empty;
            public List<ActLine> drafts;
            public Action commit;
            public Button save;
            public Action sync;
            public Action<DayRow> add;
        }

        private void CommitActivities(ActivityEditor state)
        {
            // The save task is handed to Run rather than awaited here.
            Run(delegate{return SaveActivities(state);});
        }

        private void SyncActivities(ActivityEditor state)
        {
            // The empty-list text shows only when there are no drafts. The save button follows
            // Dirty.
            state.empty.Visibility=DashboardView.Show(state.drafts.Count==0);
            state.save.IsEnabled=Dirty;
        }

        private void AddActivity(ActivityEditor state,DayRow act)
        {
            // Editing a line marks the page dirty and resyncs. The removal callback only takes the
            // line out of drafts.
            ActLine draft=ActEditor(state.records,act,state.drafts.Count,
                delegate{Dirty=true;state.sync();},
                delegate(ActLine removed){state.drafts.Remove(removed);},
                state.commit);
            // A null act means a new line. It goes to the top, marks the page dirty and takes
            // focus. Loaded lines are appended and leave Dirty as it was.
            if(act==null)
            {
                state.drafts.Insert(0,draft);
                Dirty=true;
                draft.Name.Focus();
            }
            else
            {
                state.drafts.Add(draft);
            }
            state.sync();
        }

        private void NewActivity(ActivityEditor state)
        {
            state.add(null);
        }

        private Task SaveActivities(ActivityEditor state)
        {
            // original is keyed as loaded, so ActsSave can tell new, edited and removed lines
            // apart from the drafts.
            return ActsSave(state.original,state.drafts);
        }
    }
}
