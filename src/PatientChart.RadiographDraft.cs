/*
 * Lets the user attach a radiograph to one tooth, either by picking one of the patient record's
 * files or by staging a local image or DICOM file, and feeds that image to a radiograph review.
 * The fields selected, localFile and imported hold the current choice; each action changes them,
 * then calls UpdateSelection to refresh the summary and invoke SelectionListeners. ArchiveIfNeeded
 * saves a staged local file through Save, Link builds the association payload for a selected
 * record file, and Restore reloads an earlier association from the chart history. ReadImage gives
 * the review a decoded bitmap, either from the local file or from a temporary copy of the record
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CyteRel.Native
{
    internal sealed partial class PatientChart : StackPanel
    {
        sealed partial class RadiographDraft : StackPanel
        {
            /// <summary>
            /// Holds transient content below the buttons: the loading text, the file list, an error
            /// message or the retry button.
            /// </summary>
            readonly StackPanel choices = new StackPanel();
            /// <summary>
            /// Shows FileName; it is announced politely to assistive technology when it changes.
            /// </summary>
            readonly TextBlock summary = PatientWorkspace.Text(String.Empty, 13);

            internal RadiographDraft(PatientChart owner,string key)
            {
                chart=owner;
                tooth=key;
                Margin=new Thickness(0,0,0,12);
                Children.Add(PatientWorkspace.Text(NativeLanguage.Text("Radiographie associée"),15,true));
                // DocumentId is passed as a lambda, so the review reads the current value at each
                // call rather than the value at construction.
                Review=new PatientChartRadioReview(chart.historical,chart.token,ReadImage,()=>DocumentId,(jpeg,ct)=>chart.api.AnalyseToothRadio(chart.id,DocumentId,key,jpeg,ct));
                var actions=new WrapPanel();
                choose=PatientChart.Button(NativeLanguage.Text("Choisir dans le dossier"),async()=>await ChooseExisting());
                actions.Children.Add(choose);
                actions.Children.Add(PatientChart.Button(NativeLanguage.Text("Importer une radio…"),ChooseLocal));
                // Clears both the record selection and the staged local file, and resets the
                // review before refreshing the display.
                remove=PatientChart.Button(NativeLanguage.Text("Retirer"),()=>{ResetReview();selected=null;localFile=null;imported=false;UpdateSelection();});
                actions.Children.Add(remove);
                Children.Add(actions);
                Children.Add(summary);
                AutomationProperties.SetLiveSetting(summary,AutomationLiveSetting.Polite);
                Children.Add(choices);
                // With no selection yet, this hides the summary and the remove button.
                UpdateSelection();
            }

            void UpdateSelection()
            {
                choices.Children.Clear();
                summary.Text=FileName;
                summary.Visibility=FileName.Length==0?Visibility.Collapsed:Visibility.Visible;
                // The remove button is visible only when there is a file name to show.
                remove.Visibility=summary.Visibility;
                if(SelectionListeners!=null)SelectionListeners();
            }

            async Task ChooseExisting()
            {
                // Blocks re-entry while a load is running, because the button stays disabled until
                // the finally block.
                if(!choose.IsEnabled||chart.token.IsCancellationRequested)return;
                // A second click while the file list is open just closes it; an earlier error or
                // empty-list message is not a ScrollViewer, so a click after one of those loads
                // again.
                if(System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<ScrollViewer>(choices.Children))){choices.Children.Clear();return;}
                choices.Children.Clear();choose.IsEnabled=false;
                var loading=PatientWorkspace.Text(NativeLanguage.Text("Chargement…"),14);
                choices.Children.Add(loading);
                try
                {
                    // ConfigureAwait(true) keeps the continuation on the UI thread, which the
                    // control updates below need.
                    var files=await chart.api.RecordFilesAsync(chart.id,chart.token).ConfigureAwait(true);
                    // If the loading text is gone, something else has cleared choices in the
                    // meantime, so this result is out of date and is dropped.
                    if(chart.token.IsCancellationRequested||!IsLoaded||!choices.Children.Contains(loading))return;
                    choices.Children.Clear();
                    var list=new StackPanel();
                    foreach(var file in System.Linq.Enumerable.Where(files,PatientChart.IsRadiograph))
                    {
                        // Copies the loop variable so each button's lambda captures its own file.
                        var item=file;
                        var label=item.Text("name");
                        var date=PatientPaneControls.Date(item.Text("createdAt"),NativeLanguage.Culture);
                        // The date is added only when it formats to a non-empty string, for
                        // example "pano.jpg · " followed by the date.
                        if(date.Length!=0)label+=" · "+date;
                        var button=PatientChart.Button(label,()=>SelectDocument(item));
                        button.HorizontalContentAlignment=HorizontalAlignment.Left;
                        list.Children.Add(button);
                    }
                    if(list.Children.Count==0)choices.Children.Add(PatientWorkspace.Text(NativeLanguage.Text("Aucune radio dans ce dossier."),14));
                    else {var scroll=new ScrollViewer{Content=list,MaxHeight=200,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};scroll.SetResourceReference(FrameworkElement.StyleProperty,"ChartScrollViewer");choices.Children.Add(scroll);}
                }
                catch(Exception exception)
                {
                    if(chart.token.IsCancellationRequested||!IsLoaded)return;
                    choices.Children.Clear();
                    // Authorization failures go to the workspace's Fail handler; any other error
                    // shows a message asking the user to try again.
                    if(exception is UnauthorizedAccessException)PatientWorkspace.Owner(this)?.Fail(exception);
                    else choices.Children.Add(PatientWorkspace.Text(NativeLanguage.Text("Les radios du dossier sont indisponibles. Réessayez."),14));
                }
                finally
                {
                    // Runs on the early returns too, so the button never stays disabled.
                    choices.Children.Remove(loading);
                    choose.IsEnabled=true;
                }
            }

            void SelectDocument(DayRow file)
            {
                // The review is kept when the same document is chosen again and reset only when
                // the id changes.
                if(selected==null||selected.Id!=file.Id)ResetReview();
                selected=file;localFile=null;imported=false;UpdateSelection();
            }

            void ChooseLocal()
            {
                var dialog=new Microsoft.Win32.OpenFileDialog{Title=NativeLanguage.Text("Associer une radiographie"),Filter=NativeLanguage.Text("Images et DICOM")+"|*.dcm;*.dicom;*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.webp;*.gif|"+NativeLanguage.Text("Tous les fichiers")+"|*.*",CheckFileExists=true};
                if(dialog.ShowDialog(Window.GetWindow(this))!=true)return;
                // Messages from ValidateLocal are shown as they are; any other read error gets a
                // generic message.
                try{StageLocal(dialog.FileName);}
                catch(Exception exception)
                {
                    choices.Children.Clear();
                    choices.Children.Add(PatientWorkspace.Text(exception is InvalidOperationException?exception.Message:NativeLanguage.Text("Impossible de lire ce fichier."),14));
                }
            }

            void StageLocal(string path)
            {
                var file=new FileInfo(path);
                // Validation comes before any state change, so a rejected file leaves the current
                // selection untouched.
                using(var input=file.OpenRead())ValidateLocal(input);
                ResetReview();
                // A staged local file replaces any record selection; its length and write time are
                // recorded.
                localFile=file;fileLength=file.Length;fileStamp=file.LastWriteTimeUtc;selected=null;imported=false;
                UpdateSelection();
            }

            static void ValidateLocal(Stream stream)
            {
                // 209715200 is 200 × 1024 × 1024 bytes. Empty files are rejected too.
                if(stream.Length==0||stream.Length>209715200L)throw new InvalidOperationException(NativeLanguage.Text("Choisissez un document entre 1 octet et 200 Mo."));
                using(var reader=new BinaryReader(stream,Encoding.ASCII,true))
                {
                    // Files shorter than 132 bytes give a shorter array, so each check below
                    // guards its own length.
                    var start=reader.ReadBytes(132);
                    var text=Encoding.ASCII.GetString(start);
                    // DICOM files have a 128-byte preamble followed by "DICM".
                    var dicom=start.Length==132&&text.Substring(128)=="DICM";
                    var png=start.Take(8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10});
                    var jpeg=start.Length>=3&&start[0]==0xff&&start[1]==0xd8&&start[2]==0xff;
                    var gif=text.StartsWith("GIF87a",StringComparison.Ordinal)||text.StartsWith("GIF89a",StringComparison.Ordinal);
                    // Covers little-endian and big-endian TIFF, in both the classic form and the
                    // BigTIFF form.
                    var tiff=text.StartsWith("II*\0",StringComparison.Ordinal)||text.StartsWith("MM\0*",StringComparison.Ordinal)||text.StartsWith("II+\0",StringComparison.Ordinal)||text.StartsWith("MM\0+",StringComparison.Ordinal);
                    // WebP is a RIFF container with "WEBP" at offset 8.
                    var webp=text.StartsWith("RIFF",StringComparison.Ordinal)&&text.Length>=12&&text.Substring(8,4)=="WEBP";
                    if(!(dicom||png||jpeg||gif||tiff||webp))throw new InvalidOperationException(NativeLanguage.Text("Choisissez une image ou un fichier DICOM."));
                }
                // The reader leaves the stream open, and rewinding lets the caller decode the same
                // stream from the start.
                stream.Position=0;
            }

            internal async Task<bool> ArchiveIfNeeded()
            {
                // With nothing staged there is nothing to archive, so this counts as success.
                if(localFile==null)return true;
                // The file is checked again because it may have changed on disk since it was
                // staged.
                var file=localFile;using(var input=file.OpenRead())ValidateLocal(input);
                var workspace=PatientWorkspace.Owner(chart);
                if(!await Save().ConfigureAwait(true))return false;
                // For a historical chart the patient is reopened, and false is returned even
                // though the save succeeded.
                if(chart.historical){workspace?.OpenPatient(chart.id);return false;}
                UpdateSelection();
                return workspace==null||workspace.IsCurrent(chart);
            }

            /// <summary>
            /// Returns null unless a record file is selected. Each call creates a new eventId of 32
            /// hex digits.
            /// </summary>
            internal object Link()=>selected!=null?new Dictionary<string,object>{{"eventId",Guid.NewGuid().ToString("N")},{"patientId",chart.id},{"tooth",tooth},{"review",Review.Snapshot()},{"document",new Dictionary<string,object>{{"id",selected.Id},{"name",selected.Text("name")},{"mimeType",selected.Text("mimeType")},{"size",selected.Number("size")}}}}:null;

            async void RetryRestore()
            {
                await Restore();
            }

            internal async Task Restore()
            {
                try
                {
                    var value=await chart.FindRadioInHistory(tooth,chart.token).ConfigureAwait(true);
                    // A history result that arrives after the user has changed the selection is
                    // ignored.
                    if(value==null||selectionChanged||chart.token.IsCancellationRequested)return;
                    selected=new DayRow(PatientChart.Get(value,"document"));
                    Review.Restore(PatientChart.Get(value,"review")as System.Collections.Generic.IDictionary<string,object>);
                    UpdateSelection();
                }
                catch(OperationCanceledException){}
                catch(UnauthorizedAccessException exception){PatientWorkspace.Owner(chart)?.Fail(exception);}
                catch(Exception)
                {
                    if(selectionChanged||chart.token.IsCancellationRequested)return;
                    // Offers a retry unless the user has already chosen something else.
                    var retry=PatientChart.Button(NativeLanguage.Text("Recharger la radio associée"),RetryRestore);
                    choices.Children.Clear();
                    choices.Children.Add(retry);
                }
            }

            async Task<BitmapSource> ReadImage(CancellationToken cancellation)
            {
                if(localFile!=null)
                {
                    var local=localFile;
                    // Decoding runs off the UI thread, and the file is validated again first.
                    return await Task.Run(()=>{using(var input=local.OpenRead()){ValidateLocal(input);return Decode(input);}},cancellation);
                }
                var document=selected;
                if(document==null)throw new InvalidOperationException();
                // The temporary file has a random name and is deleted when the stream is disposed.
                using(var temp=new FileStream(System.IO.Path.Combine(System.IO.Path.GetTempPath(),Guid.NewGuid().ToString("N")+".tmp"),FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read|FileShare.Delete,81920,FileOptions.Asynchronous|FileOptions.DeleteOnClose))
                {
                    await chart.api.CopyRecordFileAsync(chart.id,document.Id,temp,cancellation);
                    // Rewinds after the copy so decoding starts at the first byte.
                    temp.Position=0;
                    return await Task.Run(()=>Decode(temp),cancellation);
                }
            }
        }
    }
}
