/*
 * The connection contract: every table the program's SQL reads or writes, with the columns it needs.
 * BoMap holds the back-office tables, Map the program's own PLATI_ tables. ConnectionPreflight checks a
 * database against both, so names are upper case and the two key sets are disjoint.
 */
namespace Plati;

/// <summary>
/// Holds data only: two static maps from a table name to the column names that table must contain,
/// and nothing in this class changes them at run time.
/// </summary>
internal static class ConnectionContract
{
    /// <summary>
    /// Seven back-office tables. Keys use the default ordinal, case-sensitive comparer, so a lookup
    /// must use the exact upper-case name; "parteneri" finds no entry. A table or column that the
    /// SQL begins to read has to be added here in upper case, or the check will not look for it.
    /// </summary>
    internal static readonly Dictionary<string, string[]> BoMap = new()
    {
        ["PARTENERI"] = ["ID_PARTENER", "COD", "NUME", "CNP_COD_FISC", "IS_FURNIZOR", "IS_CLIENT", "IS_ACTIV", "JUDET", "LOCALITATE", "ADRESA", "COD_POSTAL", "EMAIL", "TELEFON", "PERS_CONT", "CONT", "BANCA", "ZILE_SCADENTA", "IS_BLOCAT_INTRARE", "IS_BLOCAT_IESIRE", "OBS", "UPD_DATE"],
        ["PARAMETRI"] = ["COD", "VALOARE"],
        ["TIPURI_DOCUMENT"] = ["ID_TIPDOC", "TIP", "SUBTIP"],
        ["VALUTE"] = ["ID_VALUTA", "PRESCURTARE"],
        ["INTRARI_GEN"] = ["ID_INTRGEN", "ID_PARTENER", "ID_TIPDOC", "ID_GESTIUNE", "ID_VALUTA", "SERIE_DOC", "NUMAR_DOC", "DATA_DOC", "DATA", "SCADENTA_DOC", "VALOARE_PINT_TOT", "TVA_PINT_TOT", "IS_VALID", "UPD_DATE"],
        ["IESIRI_GEN"] = ["ID_IESGEN", "ID_PARTENER", "ID_TIPDOC", "ID_GESTIUNE", "SERIE_DOC", "NUMAR_DOC", "DATA_DOC", "DATA", "SCADENTA_DOC", "VALOARE_PIES_TOT", "IS_VALID", "UPD_DATE"],
        ["CHITANTE"] = ["ID_CHITANTA", "ID_IESGEN", "SERIE", "NUMAR", "DATA", "VALOARE"],
    };
    /// <summary>
    /// Twelve of the program's own tables. readonly fixes only the field reference, so the
    /// dictionary and its column arrays can still be modified and callers have to treat them as
    /// read-only. The same exact upper-case lookup applies here, and a table added here must not
    /// reuse a key from BoMap.
    /// </summary>
    internal static readonly Dictionary<string, string[]> Map = new()
    {
        ["PLATI_ACTE"] = ["ID", "SENS", "BO_PARTENER_ID", "TIP_ACT", "SERIE", "NUMAR", "DATA_ACT", "DATA_SCAD", "MONEDA", "CURS", "VALOARE", "STARE", "EXPLICATII", "CONT_PART_SNAPSHOT", "BANCA_PART_SNAPSHOT", "CONT_FIRMA_SNAPSHOT", "BANCA_FIRMA_SNAPSHOT", "CONT_FIRMA_ID", "CONT_PART_ID", "REVIZIE", "ARHIVAT", "UPDATED_AT"],
        ["PLATI_DOCUMENTE"] = ["ID", "SURSA", "BO_INTRGEN_ID", "BO_IESGEN_ID", "BO_PARTENER_ID", "BO_GESTIUNE_ID", "TIP", "SUBTIP", "SERIE", "NUMAR", "DATA_DOC", "DATA_REC", "DATA_SCAD", "MONEDA", "BAZA", "TVA", "VALOARE_SNAPSHOT", "FORMULA_VALOARE", "BO_UPD_DATE", "OBS", "EXCLUS", "ARHIVAT", "REVIZIE"],
        ["PLATI_ALOCARI"] = ["ID", "ACT_ID", "DOCUMENT_ID", "VALOARE", "VALOARE_ACT"],
        ["PLATI_AVIZ_FACTURA"] = ["ID", "AVIZ_ID", "FACTURA_ID", "VALOARE"],
        ["PLATI_AUDIT"] = ["ID", "DATA_ACT", "UTILIZATOR", "OBIECT", "OBIECT_ID", "ACTIUNE", "DETALII"],
        ["PLATI_SETARI"] = ["CHEIE", "VALOARE"],
        ["PLATI_CONTURI"] = ["ID", "BO_PARTENER_ID", "ESTE_FIRMA", "CONT", "BANCA", "TIP_CONT", "MONEDA", "SOLD_INITIAL", "DATA_SOLD", "ACTIV", "REVIZIE"],
        ["PLATI_DISPOZITII"] = ["ID", "DATA_ACT", "NUMAR", "SENS", "NUME_PERSOANA", "VALOARE", "CONT_ID", "EXPLICATII", "ANULAT", "REVIZIE"],
        ["PLATI_PARTENER_CFG"] = ["ID", "BO_PARTENER_ID", "BLOCAT", "ZILE_CREDIT", "TIP_ACT", "OBS"],
        ["PLATI_TIP_ACT"] = ["ID", "DENUMIRE"],
        ["PLATI_LOCKS"] = ["ID", "REVIZIE"],
        ["PLATI_SCHEMA_VERSION"] = ["VERSION_NO"],
    };
}
