/*
 * Turns a saved payment snapshot into the two parties and texts of a bank form: From reads the
 * header and company maps, picks payer and beneficiary by direction and sign, and prefers saved
 * accounts and banks to current ones, and Validate then checks the amount, currency and every
 * printed text.
 */
namespace Plati;

using System.Globalization;

/// <summary>
/// From leaves both places, both Bic values and Evidence empty and Urgent false.
/// </summary>
internal record BankPrintData(BankFormKind Kind, PaymentPrintSnapshot Snapshot, BankParty Payer, BankParty Beneficiary, string IssuePlace, string PayPlace, string HolderIban, string Reference, bool Urgent, string Evidence = "")
{
    /// <summary>
    /// Reads VALOARE with a dot as decimal separator and, unlike HeaderValue, without mapping the
    /// "&lt;null&gt;" marker.
    /// </summary>
    public decimal Signed => decimal.Parse(Snapshot.Header["VALOARE"], CultureInfo.InvariantCulture);
    public decimal Amount => Math.Abs(Signed);
    public string Title => Kind == BankFormKind.OP ? "ORDIN DE PLATA" : Kind == BankFormKind.CEC ? "CEC" : "BILET LA ORDIN";
    public string HeaderValue(string key) => Snapshot.Header.GetValueOrDefault(key, "") == "<null>" ? "" : Snapshot.Header.GetValueOrDefault(key, "");
    public static BankPrintData From(PaymentPrintSnapshot s)
    {
        string H(string k) => s.Header.GetValueOrDefault(k, "") == "<null>" ? "" : s.Header.GetValueOrDefault(k, "");
        string C(string k) => s.Company.GetValueOrDefault("FIRMA." + k, "");
        string First(string saved, string current) => string.IsNullOrWhiteSpace(saved) ? current : saved;
        // An account written as "<...>" counts as no account.
        string Account(string value) => value.Trim().StartsWith('<') && value.Trim().EndsWith('>') ? "" : value;
        // TIP_ACT must be 2, 3 or 4, and is cast straight to the form kind below.
        if (!int.TryParse(s.Header.GetValueOrDefault("TIP_ACT"), out int actType) || actType < 2 || actType > 4)
            throw new Exception("Model bancar disponibil pentru OP, CEC si BILET LA ORDIN.");
        // Blank parts are dropped and repeats removed ignoring case, so a town equal to its county
        // prints once.
        string address = string.Join(", ", new[] { H("PART_ADRESA"), H("PART_LOCALITATE"), H("PART_JUDET"), H("PART_COD_POSTAL") }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase));
        BankParty company = new(C("NUME"), C("COD_FISCAL"), C("ADRESA"), Account(First(H("CONT_FIRMA_SNAPSHOT"), C("CONT"))), First(H("BANCA_FIRMA_SNAPSHOT"), C("BANCA")), "");
        BankParty partner = new(H("PARTENER"), H("PART_COD_FISCAL"), address, Account(First(H("CONT_PART_SNAPSHOT"), H("PART_CONT_BO"))), First(H("BANCA_PART_SNAPSHOT"), H("PART_BANCA_BO")), "");
        decimal value = decimal.Parse(H("VALOARE"), CultureInfo.InvariantCulture);
        // With SENS "PLATA" a positive value means the company pays; with any other SENS a
        // negative one does, e.g. -100 makes the company the payer and the partner the holder.
        bool companyPays = H("SENS") == "PLATA" ? value > 0 : value < 0;
        return new((BankFormKind)actType, s, companyPays ? company : partner, companyPays ? partner : company, "", "", (companyPays ? partner : company).Iban, H("EXPLICATII"), false, "");
    }
    public void Validate()
    {
        if (Amount == 0 || HeaderValue("MONEDA") != "RON" || Kind is not BankFormKind.OP and not BankFormKind.CEC and not BankFormKind.BiletLaOrdin) throw new Exception("Modelul necesita o suma nenula in RON.");
        // Every printed text must be at most 1000 characters with no control characters other than
        // CR and LF.
        foreach (string value in new[] { Payer.Name, Payer.Fiscal, Payer.Address, Payer.Iban, Payer.Bank, Payer.Bic, Beneficiary.Name, Beneficiary.Fiscal, Beneficiary.Address, Beneficiary.Iban, Beneficiary.Bank, Beneficiary.Bic, IssuePlace, PayPlace, HolderIban, Reference, Evidence })
            if (value.Length > 1000 || value.Any(c => char.IsControl(c) && c != '\r' && c != '\n')) throw new Exception("Text invalid pentru listare.");
    }
}
