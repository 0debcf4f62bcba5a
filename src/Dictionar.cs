/*
 * Translates the program's Romanian texts into Hungarian or English and shows its messages. The
 * table below is keyed by the Romanian source text; in RO, or for a text with no entry, T returns
 * the text unchanged, so data codes such as CH, OP, BO and COMP pass through as they are. Apply and
 * Refresh walk a window and translate only captions: titles, labels, buttons, group boxes, panels
 * and tab pages, menu and tool strip items, and grid header texts. Each object's Romanian source is
 * remembered, so switching languages back and forth works; names, cells, text boxes, combo boxes,
 * dates and numbers are never touched.
 */
using System.Runtime.CompilerServices;

namespace Plati;

internal static class Dictionar
{
    static readonly Dictionary<string, (string Hu, string En)> Table = new()
    {
        ["PLATI - Conectare"] = ("PLATI - Bejelentkezés", "PLATI - Sign in"),
        [LoginFailure.AuthenticationMessage] = ("Hibás felhasználónév vagy jelszó.\nEllenőrizze a bejelentkezési adatokat, és próbálja újra. A jelszóban a kis- és nagybetűk különböznek.", "Incorrect user name or password.\nCheck the sign-in details and try again. The password is case-sensitive."),
        ["Conectare nereusita"] = ("Sikertelen bejelentkezés", "Sign-in failed"),
        ["Baza de date"] = ("Adatbázis", "Database"),
        ["Utilizator"] = ("Felhasználó", "User"),
        ["Parola"] = ("Jelszó", "Password"),
        ["Limba"] = ("Nyelv", "Language"),
        ["Conectare"] = ("Bejelentkezés", "Sign in"),
        ["Renunta"] = ("Mégse", "Cancel"),
        ["Administrare"] = ("Adminisztráció", "Administration"),
        ["Operatii"] = ("Műveletek", "Operations"),
        ["Rapoarte"] = ("Jelentések", "Reports"),
        ["Iesire din program"] = ("Kilépés a programból", "Exit program"),
        ["Manual de utilizare (F1)"] = ("Felhasználói kézikönyv (F1)", "User manual (F1)"),
        ["Manual de utilizare"] = ("Felhasználói kézikönyv", "User manual"),
        ["Plati"] = ("Kifizetések", "Payments"),
        ["Incasari"] = ("Befizetések", "Receipts"),
        ["Plata Facturi"] = ("Számlák kifizetése", "Pay invoices"),
        ["Incasare Facturi"] = ("Számlák befizetése", "Collect invoices"),
        ["Ciorne operate"] = ("Rögzített piszkozatok", "Saved drafts"),
        ["Registre"] = ("Nyilvántartások", "Registers"),
        ["Fisa Furnizor"] = ("Szállítói karton", "Supplier statement"),
        ["Fisa Client"] = ("Vevői karton", "Customer statement"),
        ["Arhivare"] = ("Archiválás", "Archiving"),
        ["Administrare Meniuri"] = ("Menük adminisztrációja", "Menu administration"),
        ["Ferestre coloane"] = ("Ablakok oszlopai", "Window columns"),
        ["Limite numerar"] = ("Készpénzkorlátok", "Cash limits"),
        ["Actualizare"] = ("Frissítés", "Update"),
        ["Actualizare din supermarket-bo"] = ("Frissítés a supermarket-bo-ból", "Update from supermarket-bo"),
        ["Verificari"] = ("Ellenőrzések", "Checks"),
        ["Coerenta bazei de date"] = ("Adatbázis konzisztenciája", "Database consistency"),
        ["Verificare conexiune BO / PLATI"] = ("BO / PLATI kapcsolat ellenőrzése", "BO / PLATI connection check"),
        ["Verificare documente incarcate"] = ("Betöltött dokumentumok ellenőrzése", "Loaded documents check"),
        ["Sold initial - clienti / furnizori"] = ("Nyitó egyenleg - vevők / szállítók", "Opening balance - customers / suppliers"),
        ["Parteneri BO - date curente"] = ("BO partnerek - aktuális adatok", "BO partners - current data"),
        ["Firma"] = ("Cég", "Company"),
        ["Conturi proprii - casa / banca"] = ("Saját számlák - pénztár / bank", "Own accounts - cash / bank"),
        ["Parteneri - setari PLATI"] = ("Partnerek - PLATI beállítások", "Partners - PLATI settings"),
        ["Parteneri - centralizator"] = ("Partnerek - összesítő", "Partners - summary"),
        ["Conturi partener PLATI"] = ("PLATI partnerszámlák", "PLATI partner accounts"),
        ["Facturi BO de intrare / manuale si acte"] = ("BO bejövő / kézi számlák és bizonylatok", "BO incoming / manual invoices and acts"),
        ["Facturi / storno BO de iesire"] = ("BO kimenő számlák / stornók", "BO outgoing invoices / reversals"),
        ["Documente de intrari"] = ("Bejövő dokumentumok", "Incoming documents"),
        ["Documente de iesiri"] = ("Kimenő dokumentumok", "Outgoing documents"),
        ["Facturi manuale PLATI"] = ("PLATI kézi számlák", "PLATI manual invoices"),
        ["EUR - facturi / plati / incasari"] = ("EUR - számlák / kifizetések / befizetések", "EUR - invoices / payments / receipts"),
        ["Chitante BO - vizualizare"] = ("BO nyugták - megtekintés", "BO receipts - view"),
        ["Inchidere avize cu facturi"] = ("Szállítólevelek lezárása számlákkal", "Close delivery notes with invoices"),
        ["Dispozitii"] = ("Pénztári rendelkezések", "Cash orders"),
        ["Dispozitii de plata"] = ("Kifizetési rendelkezések", "Payment orders"),
        ["Dispozitii de incasare"] = ("Bevételi rendelkezések", "Receipt orders"),
        ["Registru de casa"] = ("Pénztárnapló", "Cash register"),
        ["Registru de casa RON"] = ("Pénztárnapló RON", "Cash register RON"),
        ["Registru de casa EUR"] = ("Pénztárnapló EUR", "Cash register EUR"),
        ["Registru de banca"] = ("Banknapló", "Bank register"),
        ["Registru de banca RON"] = ("Banknapló RON", "Bank register RON"),
        ["Registru de banca EUR"] = ("Banknapló EUR", "Bank register EUR"),
        ["Centralizator"] = ("Összesítő", "Summary"),
        ["Centralizator pe parteneri"] = ("Partnerenkénti összesítő", "Summary by partner"),
        ["Documente cu detalii acte"] = ("Dokumentumok bizonylatrészletekkel", "Documents with act details"),
        ["Acte cu detalii documente"] = ("Bizonylatok dokumentumrészletekkel", "Acts with document details"),
        ["CEC / BO scadente"] = ("Esedékes CEC / BO", "Due CEC / BO"),
        ["Dispozitii de incasare - plata"] = ("Bevételi / kifizetési rendelkezések", "Receipt / payment orders"),
        ["Avansuri - perioada / toti partenerii"] = ("Előlegek - időszak / minden partner", "Advances - period / all partners"),
        ["Avansuri - partenerul selectat"] = ("Előlegek - kiválasztott partner", "Advances - selected partner"),
        ["Avize inchise / neinchise in perioada"] = ("Lezárt / nyitott szállítólevelek az időszakban", "Closed / open delivery notes in the period"),
        ["Facturi care au inchis avize"] = ("Szállítóleveleket lezáró számlák", "Invoices that closed delivery notes"),
        ["Avize si facturi asociate"] = ("Szállítólevelek és kapcsolódó számlák", "Delivery notes and linked invoices"),
        ["Export CSV (Excel)"] = ("CSV export (Excel)", "CSV export (Excel)"),
        ["Listare - previzualizare"] = ("Nyomtatás - előnézet", "Print - preview"),
        ["Confirmare"] = ("Megerősítés", "Confirmation"),
        ["Iesiti din program?"] = ("Kilép a programból?", "Exit the program?"),
        ["Coloane afisate"] = ("Megjelenített oszlopok", "Visible columns"),
        ["Lipsa date"] = ("Nincs adat", "No data"),
        ["Pagina"] = ("Oldal", "Page"),
    };

    /// <summary>
    /// The Romanian source and the text last written for one control, menu item or grid column.
    /// </summary>
    sealed class Source { internal string Ro = "", Shown = ""; }
    static readonly ConditionalWeakTable<object, Source> Sources = new();
    static readonly HashSet<Form> Seen = new();
    static bool initialized;

    internal static string Language { get; private set; } = "RO";
    internal static string ManualFileName => "Plati_kezikonyv_" + Language + ".pdf";
    internal static Func<IWin32Window?, bool>? ExitConfirmationForTest { get; set; }

    internal static void SetLanguage(string code)
    {
        code = (code ?? "").Trim().ToUpperInvariant();
        Language = code is "HU" or "EN" ? code : "RO";
    }

    internal static string T(string text) =>
        Language == "RO" || text == null || !Table.TryGetValue(text, out var t) ? text : Language == "HU" ? t.Hu : t.En;

    internal static DialogResult Show(string text, string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None) =>
        MessageBox.Show(T(text), T(caption), buttons, icon);

    internal static DialogResult Show(IWin32Window owner, string text, string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None) =>
        MessageBox.Show(owner, T(text), T(caption), buttons, icon);

    internal static bool ConfirmExit(IWin32Window owner) =>
        ExitConfirmationForTest != null ? ExitConfirmationForTest(owner) : Show(owner, "Iesiti din program?", "PLATI", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>
    /// Windows opened from now on are translated when the first message after their opening passes
    /// through the loop, before they are painted. Enter/Shift+Enter navigation starts here, and each
    /// new window gets its saved column choices (before Refresh, while titles are still Romanian).
    /// </summary>
    internal static void Initialize()
    {
        if (initialized) return;
        initialized = true;
        Application.AddMessageFilter(new NewWindows());
        InputNavigation.Initialize();
    }

    sealed class NewWindows : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            foreach (Form form in Application.OpenForms)
                if (Seen.Add(form))
                {
                    form.Disposed += (_, _) => Seen.Remove(form);
                    ColumnVisibility.Observe(form);
                    Refresh(form);
                }
            return false;
        }
    }

    internal static void Apply(Control root) => Refresh(root);

    internal static void Refresh(Control root)
    {
        // Data controls are left whole, together with their inner parts.
        if (root is TextBoxBase or ListControl or UpDownBase or DateTimePicker) return;
        // Panel covers TabPage, FlowLayoutPanel and TableLayoutPanel.
        if (root is Form or Label or ButtonBase or GroupBox or Panel) root.Text = Translate(root, root.Text);
        if (root is ToolStrip strip) Refresh(strip.Items);
        if (root is DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns) column.HeaderText = Translate(column, column.HeaderText);
            return;
        }
        foreach (Control child in root.Controls) Refresh(child);
    }

    static void Refresh(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            if (item is ToolStripControlHost host) { Refresh(host.Control); continue; }
            item.Text = Translate(item, item.Text);
            if (item is ToolStripDropDownItem menu) Refresh(menu.DropDownItems);
        }
    }

    /// <summary>
    /// A text that differs from the one last written was set by the program, so it becomes the
    /// new source; the result is always T(source), so repeated passes change nothing.
    /// </summary>
    static string Translate(object owner, string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var source = Sources.GetValue(owner, _ => new Source { Ro = text, Shown = text });
        if (text != source.Shown) source.Ro = text;
        return source.Shown = T(source.Ro);
    }
}
