/*
 * Loads the dashboard statistics and rebuilds the staff and metric selectors, and counts a
 * practitioner team's free booking time. LoadStats cancels any earlier read, checks the server's
 * answer and restores the previous metric choice before drawing. DashboardTilePanel sets its
 * column count from the width it is given. AgendaCapacity walks each day of the weekly schedule
 * and, for each practitioner, counts 30-minute slots inside working hours that no visit, request,
 * absence or break overlaps.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Collections.ObjectModel;using System.Diagnostics;using System.Globalization;using System.IO;using System.Linq;using System.Net;using System.Runtime.CompilerServices;using System.Speech.Recognition;using System.Text;using System.Threading;using System.Threading.Tasks;using System.Web;using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Data;using System.Windows.Input;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Threading;using Microsoft.Web.WebView2.Wpf;
namespace CyteRel.Native{public partial class DashboardView:UserControl{
/// <summary>
/// Each call replaces the stored cancellation source, so only the most recent call can still write
/// to the view.
/// </summary>
async void LoadStats(){Cancel(ref statsRead);statsRead=new CancellationTokenSource();var token=statsRead.Token;chart=null;ResetChart();StatsNote.Text=NativeLanguage.Text("Chargement des statistiques…");var period=Choice(StatsPeriod);
  try{try{var result=await api.DashboardReadAsync("dashboard/statistics-chart?period="+Uri.EscapeDataString(period),token);if(token.IsCancellationRequested)return;
    // Rejects an answer whose period differs from the one requested, or whose buckets field is not
    // an array.
    var loaded=new DayRow(result);if(loaded.Text("period")!=period||!(loaded.Get("buckets") is object[]))throw new InvalidOperationException(NativeLanguage.Text("Les périodes statistiques sont indisponibles."));
    changingStats=true;chart=loaded;FillFilter(StatsStaff,NativeLanguage.Text("Tous les praticiens"),DayRow.List(chart.Get("staff")).Select(member=>Pair(member.Id,member.Text("name"))));
    var previous=Choice(StatsMetric);StatsMetric.Items.Clear();
    // Revenue is offered only when the profile allows finances and both revenue series are arrays.
    if(profile.Finances&&chart.Get("revenue") is object[]&&chart.Get("revenueExpected") is object[])StatsMetric.Items.Add(new ComboBoxItem{Tag="revenue",Content=NativeLanguage.Text("Recettes")});
    var metrics=new[]{Pair("appointments","Rendez-vous"),Pair("noShows",NativeLanguage.Text("Absences")),Pair("treatments",NativeLanguage.Text("Soins réalisés")),Pair("newPatients",NativeLanguage.Text("Nouveaux patients"))};
    foreach(var metric in metrics)StatsMetric.Items.Add(new ComboBoxItem{Tag=metric.Key,Content=metric.Value});
    // Keeps the previous metric if its tag still exists; otherwise selects the first item, which
    // is revenue when it was added.
    StatsMetric.SelectedItem=StatsMetric.Items.Cast<ComboBoxItem>().FirstOrDefault(item=>(string)item.Tag==previous)??StatsMetric.Items[0];changingStats=false;DrawStats();}
  catch(OperationCanceledException){}catch(UnauthorizedAccessException){if(!token.IsCancellationRequested)Expire();}catch(Exception error){if(!token.IsCancellationRequested){chart=null;StatsNote.Text=Message(error);StatsRetry.Visibility=Visibility.Visible;}}}
  finally{if(!token.IsCancellationRequested)changingStats=false;}}}
/// <summary>
/// Columns are capped by the child count and by the width divided by 165. With 500 wide and 5
/// tiles, 500/165 gives 3 columns. An unbounded width puts all tiles in one row.
/// </summary>
public sealed class DashboardTilePanel:UniformGrid{protected override Size MeasureOverride(Size availableSize){var count=Math.Max(1,InternalChildren.Count);var maximum=double.IsInfinity(availableSize.Width)?count:Math.Max(1,(int)(availableSize.Width/165));Columns=Math.Min(count,maximum);return base.MeasureOverride(availableSize);}}
internal static class AgendaCapacity{
  /// <summary>
  /// The overlap test is half-open, so 09:00–09:30 does not block 09:30–10:00.
  /// </summary>
  private sealed class Interval{internal readonly DateTime Start,End;internal Interval(DateTime start,DateTime end){Start=start;End=end;}internal bool Blocks(DateTime start,DateTime end){return Start<end&&End>start;}}const int SlotMinutes=30;
  internal static int FreeMinutes(DateTime start,DateTime end,TimeZoneInfo zone,string[] practitioners,DayRow config,DayRow blocks,List<AgendaVisit> visits){
    // The weekly schedule is read either under a "value" dictionary or directly from the config.
    var value=config.Get("value") as System.Collections.Generic.IDictionary<string,object>;var schedule=value==null?config.Get("weeklySchedule"):new DayRow(value).Get("weeklySchedule");
    // Lookups return an empty sequence for a practitioner with no entries.
    var bookings=visits.Where(visit=>!DayLabels.Cancelled(visit.Data.Status)).ToLookup(visit=>visit.Data.Text("staffMemberId"),visit=>new AgendaCapacity.Interval(visit.LocalStart,VisitEnd(visit,zone)));
    var staffRequests=Rows(blocks,"requests").ToLookup(row=>row.Text("staffMemberId"),row=>TimedBlock(row,zone));
    var leaves=Rows(blocks,"absences").ToLookup(row=>row.Text("staffMemberId"),LeaveBlock);
    var count=0;
    // Whole days from start's date up to, but not including, end are counted. Start's time of day
    // is ignored.
    for(var day=start.Date;day<end;day=day.AddDays(1)){
      var scheduleDay=ScheduleDay(schedule,(int)day.DayOfWeek);if(scheduleDay==null)continue;
      // Breaks are not merged, because they only serve as blockers.
      var availability=Merge(Ranges(scheduleDay.Get("hours"),day));if(availability.Count==0)continue;
      var breakRanges=Ranges(scheduleDay.Get("breaks"),day);
      foreach(var practitioner in practitioners){
        var blocked=bookings[practitioner].Concat(staffRequests[practitioner]).Concat(leaves[practitioner]);
        // Null blocks come from unparsable requests or absences and are dropped here.
        var busy=blocked.Where(block=>block!=null&&block.Blocks(day,day.AddDays(1))).Concat(breakRanges).ToArray();
        // A slot must fit wholly inside a range. For 08:00–10:45 this gives 08:00 through 10:00,
        // five slots. Slots whose start or end falls in a daylight-saving gap are skipped.
        foreach(var available in availability)for(var slot=available.Start;slot.AddMinutes(SlotMinutes)<=available.End;slot=slot.AddMinutes(SlotMinutes)){var slotEnd=slot.AddMinutes(SlotMinutes);if(zone.IsInvalidTime(slot)||zone.IsInvalidTime(slotEnd))continue;if(!busy.Any(block=>block.Blocks(slot,slotEnd)))count++;}
      }
    }
    return count*SlotMinutes;
  }
  /// <summary>
  /// endAt is used only when it parses and lies after the local start; otherwise the end is the
  /// start plus the visit's duration.
  /// </summary>
  static DateTime VisitEnd(AgendaVisit visit,TimeZoneInfo zone){DateTimeOffset instant;if(TryInstant(visit.Data.Text("endAt"),out instant)){var end=TimeZoneInfo.ConvertTime(instant,zone).DateTime;if(end>visit.LocalStart)return end;}return visit.LocalStart.AddMinutes(visit.DurationMinutes);}
  /// <summary>
  /// A request blocks just one slot, beginning at its startAt.
  /// </summary>
  static Interval TimedBlock(DayRow row,TimeZoneInfo zone){DateTimeOffset instant;if(!TryInstant(row.Text("startAt"),out instant))return null;var start=TimeZoneInfo.ConvertTime(instant,zone).DateTime;return new Interval(start,start.AddMinutes(SlotMinutes));}
  /// <summary>
  /// Text without an offset is read as UTC.
  /// </summary>
  static bool TryInstant(string text,out DateTimeOffset instant){return DateTimeOffset.TryParse(text,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out instant);}
  /// <summary>
  /// The end date is inclusive, so the block runs to the following midnight. Unparsable or reversed
  /// dates yield null.
  /// </summary>
  static Interval LeaveBlock(DayRow row){DateTime start,end;if(!DateTime.TryParseExact(row.Text("startDate"),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out start)||!DateTime.TryParseExact(row.Text("endDate"),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out end)||end<start)return null;return new Interval(start,end.AddDays(1));}
  /// <summary>
  /// Accepts an array indexed by weekday (Sunday is 0) or a dictionary keyed "0" to "6". Any entry
  /// that is not a dictionary means no work that day.
  /// </summary>
  static DayRow ScheduleDay(object schedule,int weekday){object value=null;var array=schedule as object[];var dictionary=schedule as System.Collections.Generic.IDictionary<string,object>;if(array!=null&&weekday<array.Length)value=array[weekday];else if(dictionary!=null)dictionary.TryGetValue(weekday.ToString(CultureInfo.InvariantCulture),out value);return (value as System.Collections.Generic.IDictionary<string,object>)==null?null:new DayRow(value);}
  /// <summary>
  /// Bad entries are skipped. Ranges with start ≥ end, including ones crossing midnight, are
  /// dropped.
  /// </summary>
  static IEnumerable<Interval> Ranges(object values,DateTime date){foreach(var raw in (values as object[]??new object[0]).OfType<System.Collections.Generic.IDictionary<string,object>>()){var row=new DayRow(raw);DateTime start,end;if(DateTime.TryParseExact(row.Text("start"),"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out start)&&DateTime.TryParseExact(row.Text("end"),"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out end)&&start<end)yield return new Interval(date.Add(start.TimeOfDay),date.Add(end.TimeOfDay));}}
  /// <summary>
  /// Ranges are sorted by start. Touching or overlapping ranges are joined, so 09:00–12:00 and
  /// 12:00–14:00 become 09:00–14:00.
  /// </summary>
  static List<Interval> Merge(IEnumerable<Interval> ranges){var merged=new List<Interval>();foreach(var range in ranges.OrderBy(range=>range.Start)){if(merged.Count==0||merged[merged.Count-1].End<range.Start)merged.Add(range);else if(merged[merged.Count-1].End<range.End)merged[merged.Count-1]=new Interval(merged[merged.Count-1].Start,range.End);}return merged;}
  /// <summary>
  /// A missing field gives an empty list.
  /// </summary>
  static List<DayRow> Rows(DayRow row,string field){return DayRow.List(row.Get(field)??new object[0]);}
}}
