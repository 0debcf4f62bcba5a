/*
 * Runs Firebird's isql tool as a child process and sends it a fixed read-only script that lists
 * open RON supplier invoices and returns, both back-office and manual, each with the amount
 * already paid. It then turns the printed rows into Document records. Load starts the process,
 * writes the script to standard input, waits up to 60 seconds and treats a non-zero exit code or
 * "Statement failed" text as an error. It then hands standard output to Parse, which groups the
 * list-mode lines into one dictionary per row. Num and Text convert single field values.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Plati;

internal sealed class BoReader
{
    private readonly string database;
    private readonly string user;
    private readonly string password;
    public BoReader(string database, string user, string password) { this.database = database; this.user = user; this.password = password; }
    /// <summary>
    /// SET LIST ON prints each row as a block of "COLUMN   value" lines, with a blank line after
    /// each block. For example, "SQL&gt; DOC_ID   42" loses its prompt and yields key DOC_ID with
    /// value "42".
    /// </summary>
    public static List<Dictionary<string, string>> Parse(string text)
    {
        var rows = new List<Dictionary<string, string>>(); Dictionary<string, string>? row = null;
        foreach (var line in text.Split('\n')) {
            // Removes any run of leading "SQL>" prompts so a field line that follows a prompt
            // still matches.
            string clean = Regex.Replace(line.TrimEnd('\r'), @"^(SQL>\s*)+", "");
            // A row is stored only if it holds at least one field, so several blank lines in a row
            // never produce empty dictionaries.
            if (string.IsNullOrWhiteSpace(clean)) { if (row?.Count > 0) { rows.Add(row); row = null; } continue; }
            // The name must start with an uppercase letter and be followed by at least two spaces.
            // The value takes the rest of the line, so single spaces inside it are kept. Lines in
            // any other shape are skipped without ending the current row.
            var match = Regex.Match(clean, @"^([A-Z][A-Z0-9_]*)\s{2,}(.*)$");
            if (!match.Success) continue;
            row ??= new();
            // If a name repeats within one block, the later value overwrites the earlier one.
            row[match.Groups[1].Value] = match.Groups[2].Value.Trim();
        }
        // Adds the last row when the output does not end with a blank line.
        if (row?.Count > 0) rows.Add(row);
        return rows;
    }
    public async Task<List<Document>> Load()
    {
        // The PLATI_ISQL environment variable, when set, replaces the default tool path.
        string tool = Environment.GetEnvironmentVariable("PLATI_ISQL") ?? @"C:\Program Files\Firebird\Firebird_2_1\bin\isql.exe";
        if (!File.Exists(tool)) throw new Exception("Firebird isql nu a fost gasit. Setati PLATI_ISQL.");
        var info = new ProcessStartInfo(tool) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The isql options are -b to stop on error, -q for quiet mode and -ch UTF8 for the
        // connection character set. The database goes last.
        info.ArgumentList.Add("-b"); info.ArgumentList.Add("-q"); info.ArgumentList.Add("-ch"); info.ArgumentList.Add("UTF8"); info.ArgumentList.Add(database);
        // The user and password reach isql through the child's ISC_USER and ISC_PASSWORD
        // environment variables, not through its argument list.
        info.Environment["ISC_USER"] = user; info.Environment["ISC_PASSWORD"] = password;
        info.StandardOutputEncoding = Encoding.UTF8; info.StandardErrorEncoding = Encoding.UTF8; // isql process
        using var process = Process.Start(info) ?? throw new Exception("Nu se poate porni isql.");
        // The script rolls back any open transaction, starts a read-only one and runs two queries.
        // The first lists valid back-office invoices and returns in RON that are not archived,
        // summing confirmed payment allocations. The second lists manual, non-excluded,
        // non-archived documents and returns -D.ID as DOC_ID.
        string sql = """
SET BAIL ON;
SET LIST ON;
ROLLBACK;
SET TRANSACTION READ ONLY;
SELECT IG.ID_INTRGEN AS DOC_ID, IG.ID_PARTENER AS PART_ID,
 P.NUME AS PART_NAME, TD.TIP AS DOC_TYPE,
 IG.SERIE_DOC AS SERIE, IG.NUMAR_DOC AS NR,
 IG.DATA_DOC AS DOC_DATE, IG.DATA AS REC_DATE, IG.SCADENTA_DOC AS DUE_DATE,
 IG.VALOARE_PINT_TOT + IG.TVA_PINT_TOT AS DOC_VALUE,
 COALESCE((SELECT SUM(A.VALOARE) FROM PLATI_DOCUMENTE D
 JOIN PLATI_ALOCARI A ON A.DOCUMENT_ID=D.ID
 JOIN PLATI_ACTE G ON G.ID=A.ACT_ID
 WHERE D.BO_INTRGEN_ID=IG.ID_INTRGEN AND G.STARE='CONFIRMAT'
 AND G.SENS='PLATA' AND G.MONEDA='RON' AND D.MONEDA='RON'),0) AS PAID_VALUE
FROM INTRARI_GEN IG
JOIN PARTENERI P ON P.ID_PARTENER=IG.ID_PARTENER
JOIN TIPURI_DOCUMENT TD ON TD.ID_TIPDOC=IG.ID_TIPDOC
WHERE IG.IS_VALID='da' AND (IG.ID_VALUTA IS NULL OR EXISTS(SELECT 1 FROM VALUTE V WHERE V.ID_VALUTA=IG.ID_VALUTA AND V.PRESCURTARE='RON')) AND TD.TIP IN ('intrare','retur')
AND TD.SUBTIP='factura'
AND NOT EXISTS(SELECT 1 FROM PLATI_DOCUMENTE D WHERE D.BO_INTRGEN_ID=IG.ID_INTRGEN AND D.ARHIVAT=1)
ORDER BY P.NUME,IG.DATA,IG.ID_INTRGEN;
SELECT -D.ID AS DOC_ID,D.BO_PARTENER_ID AS PART_ID,P.NUME AS PART_NAME,D.TIP AS DOC_TYPE,D.SERIE,D.NUMAR AS NR,D.DATA_DOC AS DOC_DATE,D.DATA_REC AS REC_DATE,D.DATA_SCAD AS DUE_DATE,D.VALOARE_SNAPSHOT AS DOC_VALUE,
COALESCE((SELECT SUM(A.VALOARE) FROM PLATI_ALOCARI A JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE A.DOCUMENT_ID=D.ID AND G.SENS='PLATA' AND G.STARE='CONFIRMAT'),0) AS PAID_VALUE
FROM PLATI_DOCUMENTE D JOIN PARTENERI P ON P.ID_PARTENER=D.BO_PARTENER_ID WHERE D.SURSA='MANUAL' AND D.TIP IN('intrare','retur') AND D.MONEDA='RON' AND D.EXCLUS=0 AND D.ARHIVAT=0 ORDER BY P.NUME,D.DATA_DOC,D.ID;
ROLLBACK;
QUIT;
""";
        // Both output streams are read before the script is written, so neither pipe buffer can
        // fill up and block isql while it runs.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        // Closing standard input marks the end of the script.
        await process.StandardInput.WriteAsync(sql); process.StandardInput.Close();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // On timeout the whole process tree is killed, and a failure while killing is ignored
        // before the timeout error is thrown.
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) { try { process.Kill(entireProcessTree: true); } catch { } throw new Exception("Conexiunea a depasit 60 de secunde."); }
        string output = await outputTask; string error = await errorTask;
        // The error message puts standard error first and standard output after it.
        if (process.ExitCode != 0 || output.Contains("Statement failed") || error.Contains("Statement failed")) throw new Exception((error + "\n" + output).Trim());
        // Only blocks that contain DOC_ID become documents. long.Parse and int.Parse throw on
        // non-numeric IDs, and the currency is always "RON".
        return Parse(output).Where(x => x.ContainsKey("DOC_ID")).Select(x => new Document(long.Parse(x["DOC_ID"]), int.Parse(x["PART_ID"]), Text(x,
            "PART_NAME"), Text(x, "DOC_TYPE"), Text(x, "SERIE"), Text(x, "NR"), Text(x, "DOC_DATE"),
            Text(x, "REC_DATE"), Text(x, "DUE_DATE"), Num(x, "DOC_VALUE"), Num(x, "PAID_VALUE"), "RON")).ToList();
    }
    /// <summary>
    /// Parses with the invariant culture, and NumberStyles.Number allows a sign, thousands
    /// separators and a decimal point, so "1234.50" becomes 1234.50m. A missing key throws.
    /// </summary>
    internal static decimal Num(Dictionary<string, string> x, string k) => decimal.Parse(x[k], NumberStyles.Number, CultureInfo.InvariantCulture);
    /// <summary>
    /// Both a missing key and the literal "&lt;null&gt;" become an empty string.
    /// </summary>
    internal static string Text(Dictionary<string, string> x, string k) => x.GetValueOrDefault(k, "") == "<null>" ? "" : x.GetValueOrDefault(k, "");
}
