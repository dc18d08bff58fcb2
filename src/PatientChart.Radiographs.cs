using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace CyteRel.Native {
    internal sealed partial class PatientChart : StackPanel {
        // The radiograph card last opened and its file, previewed by PreviewFile.
        private Button card;
        private DayRow file;
        private async void PreviewFile() { await PatientFilesPane.PreviewRecordFile(card, api, id, file, token, status); }

        /// <summary>
        /// Images and DICOM files count as radiographs; a .dcm name counts whatever type the
        /// service gave it.
        /// </summary>
        internal static bool IsRadiograph(DayRow document) {
            var mime=document.Text("mimeType"); var name=document.Text("name").ToLowerInvariant();
            return mime.StartsWith("image/",StringComparison.OrdinalIgnoreCase) || mime=="application/dicom" || name.EndsWith(".dcm",StringComparison.Ordinal) || name.EndsWith(".dicom",StringComparison.Ordinal);
        }

        private FrameworkElement RadiographCard(DayRow radiograph) {
            var holder=new FileCard{chart=this,file=radiograph};
            var preview=new Image{Stretch=System.Windows.Media.Stretch.Uniform};
            holder.card=PatientFilesPane.DocumentCard(radiograph.Text("name"),PatientPaneControls.Date(radiograph.Text("createdAt")),preview,()=>{card=holder.card;file=radiograph;PreviewFile();});
            holder.card.Loaded+=async(sender,args)=>{
                if(preview.Source!=null) return;
                try { preview.Source=await holder.Preview(token); }
                catch(UnauthorizedAccessException) { holder.Fail(); }
                catch(Exception) { }
            };
            return holder.card;
        }

        /// <summary>
        /// Finds the radiograph link of a tooth in one chart version. True when the version says
        /// something about that tooth, also when its radiograph was removed (radio is then null),
        /// so older versions do not bring a removed radiograph back.
        /// </summary>
        private bool FindRadio(IDictionary<string, object> snapshot, string tooth, out IDictionary<string, object> radio) {
            var extensions=Map(Get(Map(Get(Map(snapshot),"chartData")),"extensions"));
            object linked;
            if(Map(Get(extensions,radioIndex)).TryGetValue(tooth,out linked)) { radio=linked as IDictionary<string,object>; return true; }
            var last=Get(extensions,radiographKey) as IDictionary<string,object>;
            // The single link of a version counts only for this patient and this tooth.
            radio=last!=null && Str(last,"patientId","")==id && Str(last,"tooth","")==tooth ? last : null;
            return radio!=null;
        }

        /// <summary>
        /// Writes the tooth's radiograph into the draft when it was changed: as the link of the
        /// version and in the index of all teeth, where a removal stays as an empty entry.
        /// </summary>
        private void SaveRadioLinks(IDictionary<string, object> draft, RadiographDraft radiograph) {
            if(radiograph==null || !radiograph.Changed) return;
            var link=radiograph.Link();
            var extensions=new Dictionary<string,object>(Map(Get(draft,"extensions")));
            var index=new Dictionary<string,object>(Map(Get(extensions,radioIndex)));
            index[radiograph.Tooth]=link; extensions[radioIndex]=index;
            if(link!=null) extensions[radiographKey]=link;
            else if(Get(extensions,radiographKey) is IDictionary<string,object> last && Str(last,"tooth","")==radiograph.Tooth) extensions.Remove(radiographKey);
            draft["extensions"]=extensions;
        }
        
        private async Task<IDictionary<string, object>> FindRadioInHistory(string tooth, CancellationToken cancellation) {
            var source = this.source;
            IDictionary<string,object> radio;
            if (FindRadio(source,tooth,out radio)) return radio;
            string current=Str(source,"id",""); var newestVersion=Str(source,"version","");
            // A chart at version "1" has no earlier versions to search.
            if(current=="" || newestVersion=="1") return null;
            var foundCurrent=false; var seen=new HashSet<string>();
            for(int page=1; ; page++) {
                var listed=Map(await api.DashboardReadAsync(this.Path+"versions?page="+page,cancellation));
                var items=Get(listed,"items") as object[];
                // A page with no items that still claims more would make the loop request pages
                // forever, so it throws instead; a missing items array also throws.
                if(items==null || items.Length==0 && Flag(listed,"hasMore",false)) throw new InvalidOperationException();
                foreach(var row in items.Select(Map)) {
                    // Paging can repeat rows across pages; each version id is handled once.
                    var version=Str(row,"id",""); if(!seen.Add(version)) continue;
                    // Rows up to and including the current version are skipped, so only versions
                    // listed after it are searched.
                    if(!foundCurrent) { foundCurrent=version==current; continue; }
                    var snapshot=await ReadVersionSnapshot(row,cancellation);
                    if(FindRadio(snapshot,tooth,out radio)) return radio;
                }
                if(!Flag(listed,"hasMore",false)) break;
            }
            // If the listing never contained the current version, the search result would mean
            // nothing, so this fails rather than returning null.
            if(!foundCurrent) throw new InvalidOperationException();
            return null;
        }
        
        private async Task<IDictionary<string, object>> ReadVersionSnapshot(IDictionary<string, object> header, CancellationToken cancellation) {
            var id=Str(header,"id",""); var version=Str(header,"version",""); var key=id+"/"+version;
            IDictionary<string,object> snapshot;
            if(recentVersions.TryGetValue(key,out snapshot)) return snapshot;
            snapshot=Map(await api.DashboardReadAsync(this.Path+Uri.EscapeDataString(id), cancellation));
            cancellation.ThrowIfCancellationRequested();
            // The snapshot must match the requested id and version and carry chart data, or it is
            // neither cached nor returned.
            if(Str(snapshot,"id","")!=id || Str(snapshot,"version","")!=version || Get(snapshot,"chartData")==null) throw new InvalidOperationException();
            // Another call may have cached this key while the read was awaited.
            if(!recentVersions.ContainsKey(key)) {
                // The cache holds at most 12 snapshots; the oldest added is evicted first.
                if(versionOrder.Count==12) recentVersions.Remove(versionOrder.Dequeue());
                versionOrder.Enqueue(key); recentVersions.Add(key,snapshot);
            }
            return snapshot;
        }
        
    }
}
