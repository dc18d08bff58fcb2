/*
 * Shows the stock products used in a care context. When the context is open and the user is
 * allowed, it also lets them search for a product and record a usage. Stock builds its usage query
 * from the patient id and the context keys that have values. After a successful usage write, Stock
 * clears the panel and calls itself again to redraw it. AppointmentForm loads staff, fills the
 * practitioner choices, checks the form input and writes the appointment with a UTC start time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace CyteRel.Native {
    internal sealed partial class PatientCarePane : StackPanel {
        async Task Stock(StackPanel p, IDictionary<string, object> ctx, bool closed){
            // Context keys with empty values are left out. For example, a ctx holding only stepId
            // "s1" gives "patientId=…&stepId=s1".
            string q="patientId="+Uri.EscapeDataString(patientId)+string.Concat(new[]{"clinicalEntryId","interventionId","stepId","appointmentId"}.Where(k=>Str(ctx,k).Length>0).Select(k=>"&"+k+"="+Uri.EscapeDataString(Str(ctx,k))));
            var rows=Rows(Get(Map(await Read("stock/usage/care?"+q)),"items"));
            // After the await, the pane's lifetime may have been cancelled, so it returns before
            // touching any controls.
            if(lifetime.IsCancellationRequested) return;
            if(rows.Count==0) Text(p,NativeLanguage.Text("Aucun produit enregistré."),false);
            foreach(var r in rows) Text(p,Str(r,"productName")+" · "+Str(r,"quantity")+" "+Str(r,"unit"),false);
            // The search and record controls are added only when the context is not closed and
            // access grants STOCK_VIEW.
            if(closed||!access.Can("STOCK_VIEW")) return;
            TextBox term=Input(p,NativeLanguage.Text("Rechercher un produit"),""); ComboBox picker=new ComboBox{MinHeight=32}; Themed(picker); p.Children.Add(picker);
            Func<Task> search=async()=>{
                var products=Rows(Get(Map(await Read("stock/usage/products?q="+Uri.EscapeDataString(term.Text.Trim()))),"items"));
                if(lifetime.IsCancellationRequested) return;
                // Blocked products are skipped, and the first remaining choice is preselected.
                picker.Items.Clear(); foreach(var r in products.Where(row=>!Flag(row,"blocked"))) AddChoice(picker,Str(r,"name")+" · "+Str(r,"availableQuantity")+" "+Str(r,"unit"),r); if(picker.Items.Count>0)picker.SelectedIndex=0;
            };
            ActionButton(p,NativeLanguage.Text("Rechercher"),search);
            // The key is kept between attempts with the same product and quantity, so a retry
            // sends the same key again.
            TextBox qty=Input(p,NativeLanguage.Text("Quantité utilisée"),"1"); Guid key=Guid.NewGuid(); string attempted=null;
            ActionButton(p,NativeLanguage.Text("Enregistrer la sortie"),async()=>{
                var selected=Choice(picker); Require(!(selected==null),NativeLanguage.Text("Choisissez un produit.")); int count; Require(int.TryParse(qty.Text,out count)&&count>0,NativeLanguage.Text("Renseignez une quantité entière positive."));
                // The signature joins product id and quantity. Going from "p1/2" to "p1/3" makes a
                // new key, while pressing again with "p1/2" keeps the old one.
                var signature=Str(selected,"id")+"/"+count; if(attempted!=signature){attempted=signature;key=Guid.NewGuid();}
                await api.UseCareStockAsync(new{productId=Str(selected,"id"),quantity=count,patientId,context=ctx},key,lifetime);
                if(lifetime.IsCancellationRequested) return;
                // Clearing the panel and calling Stock again reloads the usage list and rebuilds
                // the form.
                p.Children.Clear(); await Stock(p,ctx,closed);
            });
            // The first search runs with an empty term so the picker is filled straight away.
            await search();
        }
        async Task AppointmentForm(string title,object source){
            StackPanel p=Drawer(NativeLanguage.Text("Programmer un rendez-vous")); object staff=await Read("staff-members"); lifetime.ThrowIfCancellationRequested();
            // The staff response can be a bare array, or an object that holds the list under
            // "data" or "items".
            var practicians=Rows(staff is object[]?staff:Get(Map(staff),"data")??Get(Map(staff),"items"));
            Text(p,NativeLanguage.Text("Praticien"),false); ComboBox doctor=new ComboBox{MinHeight=34}; Themed(doctor); p.Children.Add(doctor);
            var active=practicians.Where(s=>Str(s,"status")=="active"||Str(s,"status")=="").ToList();
            // Roles match by case-insensitive substring. If no one matches, every active staff
            // member is listed.
            var eligible=active.Where(s=>new[]{"dentist","doctor","hygien","practitioner","médecin","medecin"}.Any(role=>Str(s,"role").IndexOf(role,StringComparison.OrdinalIgnoreCase)>=0)).ToList();
            foreach(var s in eligible.Count>0?eligible:active) AddChoice(doctor,First(Str(s,"name"),(Str(s,"firstName")+" "+Str(s,"lastName")).Trim()),s);
            if(doctor.Items.Count==1)doctor.SelectedIndex=0;
            Text(p,NativeLanguage.Text("Date"),false); DatePicker date=new DatePicker(); p.Children.Add(date);
            TextBox hour=Input(p,NativeLanguage.Text("Heure locale du poste (HH:mm)"),""); hour.FlowDirection=System.Windows.FlowDirection.LeftToRight;
            TextBox minutes=Input(p,NativeLanguage.Text("Durée en minutes"),"30"); TextBox reason=Input(p,NativeLanguage.Text("Motif"),title);
            // The date plus the HH:mm time gives a local DateTime. It must be valid, not ambiguous
            // around clock changes, and in the future. It is then converted to UTC in ISO "o"
            // form. The duration must be between 1 and 1440 minutes, and careSource is sent only
            // when source is not null.
            ActionButton(p,NativeLanguage.Text("Réserver le rendez-vous"),async()=>{var d=Choice(doctor);int m;TimeSpan t;Require(d!=null&&date.SelectedDate!=null,NativeLanguage.Text("Choisissez le praticien et la date."));Require(TimeSpan.TryParseExact(hour.Text,"hh\\:mm",CultureInfo.InvariantCulture,out t),NativeLanguage.Text("Indiquez une heure au format HH:mm."));Require(int.TryParse(minutes.Text,out m)&&m>0&&m<=1440,NativeLanguage.Text("Vérifiez la durée du rendez-vous."));var local=date.SelectedDate.Value.Date.Add(t);Require(!TimeZoneInfo.Local.IsInvalidTime(local)&&!TimeZoneInfo.Local.IsAmbiguousTime(local)&&local>DateTime.Now,NativeLanguage.Text("Choisissez un créneau futur valide."));var body=new Dictionary<string,object>{{"patientId",patientId},{"staffMemberId",Str(d,"id")},{"startAt",TimeZoneInfo.ConvertTimeToUtc(local).ToString("o")},{"durationMinutes",m},{"operationType",reason.Text.Trim()},{"consultationType","on_site"}};if(source!=null)body["careSource"]=source;await Change(()=>Write("appointments",body));});
        }
    }
}
