/*
 * Turns a snapshot of per-invoice master rows and payment detail rows into a ledger table for a
 * date range, then paints that table across printed pages. Build starts from the summed opening
 * balance and merges in-period invoice and payment events in a fixed order to carry a running
 * balance. It refuses to return a ledger whose end balance differs from the summed Sold_final.
 * Draw reads the table through a row offset and page counter that the caller passes back for each
 * page, and treats the table's first and last rows as Build's balance rows.
 */
namespace Plati;
using System.Data;
using System.Drawing.Printing;
#pragma warning disable CS8602,CS8603,CS8604
internal static class StatementLedger
{
    /// <summary>
    /// The opening balance sums Sold_initial over every master row whatever its date, while only
    /// events dated inside from..to, inclusive and compared by date alone, move the balance.
    /// </summary>
    internal static DataTable Build(ReportSnapshot snapshot,DateTime from,DateTime to)
    {
        var t=new DataTable();
        t.Columns.Add("Data_doc",typeof(DateTime));t.Columns.Add("Document");
        foreach(var c in new[]{"Facturat","Achitat"})t.Columns.Add(c,typeof(decimal));
        t.Columns.Add("Data_achitat",typeof(DateTime));
        foreach(var c in new[]{"Tip_doc","Numar_doc"})t.Columns.Add(c);
        t.Columns.Add("Sold",typeof(decimal));
        var balance=snapshot.Master.Rows.Cast<DataRow>().Sum(r=>(decimal)r["Sold_initial"]);
        t.Rows.Add(DBNull.Value,Dictionar.T("Sold_initial").Replace('_',' '),0m,0m,DBNull.Value,"","",balance);
        // ToDictionary throws if two master rows share a Cheie, and the lookup in the event loop
        // throws if a payment's Cheie has no master row.
        var docs=snapshot.Master.Rows.Cast<DataRow>().ToDictionary(r=>(long)r["Cheie"]);
        var events=new List<(DateTime Date,int Kind,long Key,string Type,string No,decimal Debit,decimal Credit)>();
        foreach(DataRow invoice in snapshot.Master.Rows){var key=(long)invoice["Cheie"];var dt=(DateTime)invoice["Data"];if(dt.Date<from.Date||dt.Date>to.Date)continue;events.Add((dt.Date,0,key,"","",(decimal)invoice["Facturat_perioada"],0));}
        foreach(DataRow r in snapshot.Details.Rows)
        {string Text(string key)=>r.Table.Columns.Contains(key)?Convert.ToString(r[key])??"":"";var dt=(DateTime)r["Data"];if(dt.Date<from.Date||dt.Date>to.Date)continue;
            events.Add((dt.Date,1,(long)r["Cheie"],Text("Tip") switch{"CHITANTA"=>"CH","ORDIN DE PLATA"=>"OP","BILET LA ORDIN"=>"BO","COMPENSARE"=>"COMP",var x=>x},(Text("Serie")+"/"+Text("Numar")).Trim('/'),0,(decimal)r["Valoare"]));}
        // Events sort by date, then invoices (Kind 0) before payments on the same day, then Cheie,
        // then number, so equal input always gives the same row order. With Sample and a February
        // period: 100 opening, +50 on 5 Feb gives 150, −40 gives 110, −30 gives 80.
        foreach(var e in events.OrderBy(e=>e.Date).ThenBy(e=>e.Kind).ThenBy(e=>e.Key).ThenBy(e=>e.No,StringComparer.Ordinal))
        {balance+=e.Debit-e.Credit;var doc=docs[e.Key];
            t.Rows.Add(doc["Data"],(Convert.ToString(doc["Serie"])+"/"+doc["Numar"]).Trim('/'),e.Debit,e.Credit,e.Kind==1?(object)e.Date:DBNull.Value,Dictionar.T(e.Type),e.No,balance);}
        // In the sample, Sold_final sums to 60+20 = 80, which equals the running balance, so the
        // check passes.
        var expected=snapshot.Master.Rows.Cast<DataRow>().Sum(r=>(decimal)r["Sold_final"]);if(balance!=expected)throw new Exception("Statement balance mismatch.");
        // The closing totals cover only in-period debits and credits, so they leave out the
        // opening balance that the Sold column carries.
        t.Rows.Add(DBNull.Value,Dictionar.T("Sold_final").Replace('_',' '),events.Sum(e=>e.Debit),events.Sum(e=>e.Credit),DBNull.Value,"","",balance);return t;
    }

    /// <summary>
    /// Each invoice reconciles: Sold_initial plus Facturat_perioada minus Achitat_perioada equals
    /// Sold_final (100+0−40 = 60, 0+50−30 = 20).
    /// </summary>
    internal static ReportSnapshot Sample()
    {
        var m=new DataTable();m.Columns.Add("Cheie",typeof(long));foreach(var c in new[]{"Serie","Numar"})m.Columns.Add(c);m.Columns.Add("Data",typeof(DateTime));
        foreach(var c in new[]{"Sold_initial","Facturat_perioada","Achitat_perioada","Sold_final"})m.Columns.Add(c,typeof(decimal));
        m.Rows.Add(1L,"FA","OLD",new DateTime(2026,1,1),100m,0m,40m,60m);
        m.Rows.Add(2L,"FA","NEW",new DateTime(2026,2,5),0m,50m,30m,20m);
        var d=new DataTable();d.Columns.Add("Cheie",typeof(long));d.Columns.Add("Data",typeof(DateTime));
        foreach(var c in new[]{"Tip","Serie","Numar","Factura"})d.Columns.Add(c);d.Columns.Add("Valoare",typeof(decimal));
        d.Rows.Add(1L,new DateTime(2026,2,10),"CHITANTA","CH","10","FA/OLD",40m);
        d.Rows.Add(2L,new DateTime(2026,2,12),"ORDIN DE PLATA","OP","12","FA/NEW",30m);
        return new(m,d,"Solduri pe facturi; numai alocari confirmate. Avansurile nealocate nu sunt incluse.");
    }
}

internal static class StatementPrint
{
    /// <summary>
    /// Returns zero to three lines: the name, the CIF and Reg. com. parts joined by " | " with
    /// empty parts left out, and the address; blank lines are dropped.
    /// </summary>
    internal static string[] CompanyLines(Dictionary<string,string> values)
    {
        string Get(string key)=>values.GetValueOrDefault("FIRMA."+key,"").Trim();
        var rows=new[]{Get("NUME"),
            string.Join(" | ",new[]{string.IsNullOrWhiteSpace(Get("COD_FISCAL"))?"":"CIF: "+Get("COD_FISCAL"),
                                    string.IsNullOrWhiteSpace(Get("REG_COM"))?"":"Reg. com.: "+Get("REG_COM")}.Where(x=>x.Length>0)),
            Get("ADRESA")};
        return rows.Where(x=>!string.IsNullOrWhiteSpace(x)).ToArray();
    }

    /// <summary>
    /// Paints one page and returns true while rows remain. The caller keeps offset and page between
    /// calls, with page starting at 0, because page is incremented first and the company block is
    /// drawn only when it reaches 1.
    /// </summary>
    internal static bool Draw(Graphics g,Rectangle bounds,DataTable table,string title,string partner,string period,string currency,ref int offset,ref int page,IReadOnlyList<string>? company=null)
    {
        page++;using var title16=new Font("Arial",16,FontStyle.Bold);using var font=new Font("Arial",9);using var bold=new Font("Arial",9,FontStyle.Bold);
        using var headBrush=new SolidBrush(Color.FromArgb(232,236,240));using var evenBrush=new SolidBrush(Color.FromArgb(245,247,249));using var format=new StringFormat{Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap,LineAlignment=StringAlignment.Center};
        float y=bounds.Top;
        if(page==1&&company!=null)
        {
            foreach(var line in company){g.DrawString(line,bold,Brushes.Black,new RectangleF(bounds.Left,y,bounds.Width,22),format);y+=22;}
            y+=10;
        }
        g.DrawString(title,title16,Brushes.Black,new RectangleF(bounds.Left,y,bounds.Width,30),new StringFormat{Alignment=StringAlignment.Center});y+=38;
        g.DrawString(Dictionar.T("Partener")+": "+partner,bold,Brushes.Black,bounds.Left,y);y+=22;
        g.DrawString(period+" | "+currency,font,Brushes.Black,bounds.Left,y);y+=30;
        // The fractions sum to 1, so the eight columns fill the width; their order must match
        // names.
        var widths=new[]{.09f,.20f,.12f,.12f,.09f,.10f,.16f,.12f}.Select(f=>f*bounds.Width).ToArray();
        float x=bounds.Left;format.Alignment=StringAlignment.Near;var names=new[]{"Data_doc","Document","Facturat","Achitat","Data_achitat","Tip_doc","Numar_doc","Sold"};
        for(int i=0;i<names.Length;i++)
        {var r=new RectangleF(x,y,widths[i],28);g.FillRectangle(headBrush,r);g.DrawRectangle(Pens.Gray,r.X,r.Y,r.Width,r.Height);g.DrawString(Dictionar.T(names[i]).Replace('_',' '),bold,Brushes.Black,new RectangleF(x+4,y,widths[i]-8,28),format);x+=widths[i];}
        y+=28;
        // A row is drawn only if it ends more than 55 units above the bottom, which leaves room
        // for the page number and the closing note.
        while(offset<table.Rows.Count&&y+28<bounds.Bottom-55)
        {var row=table.Rows[offset];bool balanceRow=offset==0||offset==table.Rows.Count-1;x=bounds.Left;
            // Dates print as dd.MM.yyyy and decimals as N2, right-aligned; everything else prints
            // as left-aligned text.
            for(int i=0;i<names.Length;i++){var r=new RectangleF(x,y,widths[i],26);if(balanceRow)g.FillRectangle(headBrush,r);else if(offset%2==0)g.FillRectangle(evenBrush,r);g.DrawRectangle(Pens.Gray,r.X,r.Y,r.Width,r.Height);var value=row[names[i]];var text=value is DateTime d?d.ToString("dd.MM.yyyy"):value is decimal m?m.ToString("N2"):Convert.ToString(value)??"";format.Alignment=value is decimal?StringAlignment.Far:StringAlignment.Near;g.DrawString(text,balanceRow?bold:font,Brushes.Black,new RectangleF(x+4,y,widths[i]-8,26),format);x+=widths[i];}y+=26;offset++;
        }
        g.DrawString(Dictionar.T("Pagina")+" "+page,font,Brushes.Gray,bounds.Left,bounds.Bottom-20);
        // The note is drawn only on the final page, below the last row.
        bool more=offset<table.Rows.Count;if(!more)g.DrawString(Dictionar.T("Numai alocari confirmate; avansurile nealocate nu sunt incluse."),font,Brushes.Gray,new RectangleF(bounds.Left,y+14,bounds.Width,40));return more;
    }
}
