/*
 * Turns a raw snapshot of invoices and their payment rows into a per-invoice statement for a date
 * interval. Build groups payments up to the interval end by invoice key and splits each invoice's
 * payments into before and within the interval. It then derives the opening and closing balances
 * and copies the in-period payments, tagged with series and number. Test runs Build on sample data
 * and throws on a mismatch.
 */
namespace Plati;
using System;using System.Collections.Generic;using System.Data;using System.Linq;
internal static class PartnerStatementData{
/// <summary>
/// Only dates are compared, so times are ignored and start equal to end gives a one-day interval.
/// </summary>
internal static ReportSnapshot Build(ReportSnapshot raw,System.DateTime start,System.DateTime end){if(start.Date>end.Date)throw new Exception("Interval invalid.");
// Payments dated after end, or with a non-DateTime Data, are dropped here, so they never reach any
// balance.
var master=new DataTable();foreach(var c in new[]{"Cheie","Partener","Serie","Numar"}){master.Columns.Add(c,c=="Cheie"?typeof(long):typeof(string));}master.Columns.Add("Data",typeof(DateTime));foreach(var c in new[]{"Valoare","Sold_initial","Facturat_perioada","Achitat_perioada","Sold_final"}){master.Columns.Add(c,typeof(decimal));}master.Columns.Add("Moneda");var details=raw.Details.Clone();details.Columns.Add("Factura");var paymentsByKey=raw.Details.Rows.Cast<DataRow>().Where(r=>r["Data"] is DateTime dd&&dd.Date<=end.Date).ToLookup(r=>(long)r["Cheie"]);
// Invoices dated after end are skipped. Example: 100 invoiced before start, 30 paid before and 40
// in period gives opening 70 and closing 30. Older invoices with zero opening and no period
// payments are omitted.
foreach(DataRow r in raw.Master.Rows){if(r["Data"] is not DateTime dt||dt.Date>end.Date)continue;var key=(long)r["Cheie"];var value=(decimal)r["Valoare"];var before=paymentsByKey[key].Where(x=>((DateTime)x["Data"]).Date<start.Date).Sum(x=>(decimal)x["Valoare"]);var inPeriod=paymentsByKey[key].Where(x=>((DateTime)x["Data"]).Date>=start.Date).Sum(x=>(decimal)x["Valoare"]);var opening=(dt.Date<start.Date?value:0m)-before;var closing=value-before-inPeriod;var rows=paymentsByKey[key].Where(x=>((DateTime)x["Data"]).Date>=start.Date).ToList();if(dt.Date<start.Date&&opening==0m&&rows.Count==0)continue;master.Rows.Add(key,r["Partener"],r["Serie"],r["Numar"],dt,value,opening,dt.Date>=start.Date?value:0m,inPeriod,closing,r["Moneda"]);foreach(var item in rows){details.ImportRow(item);details.Rows[details.Rows.Count-1]["Factura"]=Convert.ToString(r["Serie"])+"/"+Convert.ToString(r["Numar"]);}}
return new ReportSnapshot(master,details,"Solduri pe facturi; numai alocari confirmate. Avansurile nealocate nu sunt incluse.");}
/// <summary>
/// Expected closings 30, 50 and -20 sum to 60, checking that credits stay negative and that the
/// March payment is excluded.
/// </summary>
internal static void Test(){var master=new DataTable();foreach(var c in new[]{"Cheie","Partener","Serie","Numar"}){master.Columns.Add(c,c=="Cheie"?typeof(long):typeof(string));}master.Columns.Add("Data",typeof(DateTime));master.Columns.Add("Valoare",typeof(decimal));master.Columns.Add("Moneda");master.Rows.Add(1L,"TEST","A","OLD",new DateTime(2026,1,1),100m,"RON");master.Rows.Add(2L,"TEST","A","NEW",new DateTime(2026,2,5),50m,"RON");master.Rows.Add(3L,"TEST","R","CREDIT",new DateTime(2026,2,5),-20m,"RON");var det=new DataTable();det.Columns.Add("Cheie",typeof(long));det.Columns.Add("Referinta");det.Columns.Add("Data",typeof(DateTime));det.Columns.Add("Valoare",typeof(decimal));det.Rows.Add(1L,"BEFORE",new DateTime(2026,1,20),30m);det.Rows.Add(1L,"IN",new DateTime(2026,2,10),40m);det.Rows.Add(1L,"AFTER",new DateTime(2026,3,1),30m);var r=Build(new ReportSnapshot(master,det,""),new DateTime(2026,2,1),new DateTime(2026,2,28));if(r.Master.Rows.Count!=3||r.Details.Rows.Count!=1||(decimal)r.Master.Rows[0]["Sold_initial"]!=70m||(decimal)r.Master.Rows[0]["Sold_final"]!=30m||r.Master.Rows.Cast<DataRow>().Sum(x=>(decimal)x["Sold_final"])!=60m)throw new Exception("Statement opening/period/closing or credit arithmetic failed.");Console.WriteLine("PASS partner statement prior invoices; period movements; future payments excluded; signed credit balance");}
}
