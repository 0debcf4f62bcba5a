/*
 * Keeps a catalog of known table columns and hides or shows the columns of each bound DataGridView
 * according to saved preferences keyed "tableKey/columnName". The static constructor seeds the
 * catalog, and Register or Observe binds grids to catalog keys; Observe also makes keys for
 * unbound grids from the form type, the caption and the grid's position. Apply records each
 * column's own first visibility as a baseline and hides a column when its preference says so.
 * Commit checks that every catalogued table keeps a visible column, then saves the preferences,
 * replaces the live copy and re-applies them to all open forms.
 */
using System.Runtime.CompilerServices;
using WinFormsApplication = System.Windows.Forms.Application;

namespace Plati;

static class ColumnVisibility
{
   /// <summary>
   /// Holding the grids weakly keeps a binding from keeping a closed grid alive; the entry goes
   /// away when its grid is collected.
   /// </summary>
   static readonly ConditionalWeakTable<DataGridView, Binding> Bindings = new();
   /// <summary>
   /// Maps a table key to its definition, whose Columns map each column name to its display label.
   /// </summary>
   internal static readonly Dictionary<string, GridColumns> Catalog = [];
   /// <summary>
   /// Loaded once when the type initialises; after that only Commit replaces it, and Test swaps it
   /// for a while.
   /// </summary>
   static ColumnPreferences preferences = ColumnPreferences.Load();
   /// <summary>
   /// Set while Apply runs, so that a nested call to Apply, on any grid, returns without doing
   /// anything.
   /// </summary>
   static bool applying;
   /// <summary>
   /// Baseline is the visibility each column object had the first time Apply saw it. A column
   /// hidden at baseline stays hidden whatever the preferences say.
   /// </summary>
   sealed class Binding(string key)
   {
      internal string Key = key;
      internal Dictionary<DataGridViewColumn, bool> Baseline = [];
   }

   /// <summary>
   /// The path argument is a menu-like location and the caption names the table; for example the
   /// first loop gives key "statement.ledger.PLATA" with path "Rapoarte / Fisa Furnizor".
   /// </summary>
   static ColumnVisibility() {
      foreach (var direction in new[] { "PLATA", "INCASARE" })
         Define("statement.ledger." + direction, "Rapoarte / " + (direction == "PLATA" ? "Fisa Furnizor" : "Fisa Client"),
           "Operatii cronologice",
           "Data_doc|Document|Facturat|Achitat|Data_achitat|Tip_doc|Numar_doc|Sold");
      foreach (
        var direction in new[] { "PLATA", "INCASARE" })
         Define("drafts." + direction,
           "Operatii / " + (direction == "PLATA" ? "Plati" : "Incasari") + " / Ciorne operate", "Ciorne operate",
           "Partener|SERIE|NUMAR|DATA_ACT|VALOARE|STARE|ALOCAT|AVANS|MONEDA");
      Define("incoming.partners", "Operatii / Documente de intrari", "Parteneri",
        "Cod|Partener");
      Define("incoming.documents", "Operatii / Documente de intrari", "Documente",
        "Sursa|Partener|Tip|Serie|Numar|Data_doc|Data_rec|Scadenta|Valoare|Achitat|Sold|Stare");
      Define("accounts.own", "Administrare / Actualizare / Conturi proprii - casa / banca", "Conturi",
        "ID|Implicit|Sursa|Cont|Banca|Tip|Moneda|Sold_initial|La_data|Activ|Folosit|Revizie");
      Define("accounts.partner", "Administrare / Actualizare / Conturi partener PLATI", "Conturi",
        "ID|Sursa|Cont|Banca|Tip|Moneda|Sold_initial|La_data|Activ|Folosit|Revizie");
      foreach (
        var direction in new[] { "PLATA", "INCASARE" })
      {
         var path = "Operatii / " + (direction == "PLATA" ? "Plata Facturi" : "Incasare Facturi");
         Define("payments." + direction, path, "Acte",
           "ID|Partener|TIP_ACT|SERIE|NUMAR|DATA_ACT|VALOARE|STARE|REVIZIE|ARHIVAT|ALOCAT|AVANS|MONEDA");
         Define("payments.detail." + direction, path, "Documente asociate",
           "BO_DOCUMENT_ID|SERIE|NUMAR|DATA_DOC|VALOARE_SNAPSHOT|VALOARE");
         Define("editor." + direction, path + " / Adaugare - Modificare", "Documente",
           "Serie/Nr|Data doc.|Scadenta|Valoare|Achitat|Sold|Alocare|Integral");
      }
      Define("manual", "Operatii / Facturi manuale PLATI", "Facturi",
        "ID|Partener|Tip|Serie|Numar|Data|Receptie|Scadenta|Moneda|Baza|TVA|Total|Anulat|Arhivat|Revizie");
      // The nested loops give four keys: ledger.CASA.RON, ledger.CASA.EUR, ledger.BANCA.RON and
      // ledger.BANCA.EUR.
      foreach (
        var account in new[] { "CASA", "BANCA" })
         foreach (
           var currency in new[] { "RON", "EUR" })
            Define("ledger." + account + "." + currency,
              "Rapoarte / Registre / " + (account == "CASA" ? "Registru de casa" : "Registru de banca") + " / " + currency,
              "Miscari", "Data|Sursa|Numar|Explicatii|Incasare|Plata|Sold");
      foreach (
        var direction in new[] { "PLATA", "INCASARE" })
         Define("orders." + direction,
           "Dispozitii / " + (direction == "PLATA" ? "Dispozitii de plata" : "Dispozitii de incasare"), "Dispozitii",
           "ID|Data|Numar|Persoana|Cont|Moneda|Valoare|Stare|Explicatii|Revizie");
      Define("summary", "Centralizator / Centralizator pe parteneri", "Parteneri",
        "Cod|Partener|Documente|Neachitate|Valoare|Achitat|Sold");
      Define("fx.docs", "Operatii / EUR - facturi / plati / incasari", "Facturi EUR",
        "Sursa|Partener|Tip|Serie|Numar|Data_doc|Data_rec|Scadenta|Valoare|Achitat|Sold|Moneda");
      Define("fx.acts", "Operatii / EUR - facturi / plati / incasari", "Acte EUR / RON",
        "ID|Partener|TIP_ACT|SERIE|NUMAR|DATA_ACT|VALOARE|STARE|REVIZIE|ARHIVAT|ALOCAT|AVANS|MONEDA|Curs_RON_EUR");
      foreach (
        var archiveTab in new[]
        {
           "Facturi BO de intrare / manuale si acte",
           "Facturi / storno BO de iesire"
        })
         Define("archive." + archiveTab,
           "Administrare / Arhivare / " + archiveTab, "Facturi",
           "Id|Sursa|Tip|Moneda|Partener|Cod_partener|Serie|Numar|Data|Valoare|Achitat|Sold|Arhivat");
      Define("outgoing.docs", "Operatii / Documente de iesiri", "Documente",
        "ID|Sursa|Cod_partener|Partener|Tip|Serie|Numar|Data|Scadenta|Valoare|Chitante_BO|Incasat_PLATI|Sold");
      Define("outgoing.details", "Operatii / Documente de iesiri", "Detalii",
        "Sursa|Tip|Serie|Numar|Data|Valoare|Stare");
      Define("outgoing.receipts", "Operatii / Chitante BO - vizualizare", "Chitante",
        "BO_ID|Document_BO|Cod_partener|Partener|Serie|Numar|Data|Valoare");
      Define("partners.bo", "Administrare / Actualizare / Parteneri BO - date curente", "Parteneri",
        "ID_PARTENER|COD|NUME|CNP_COD_FISC|IS_FURNIZOR|IS_CLIENT|IS_ACTIV|JUDET|LOCALITATE|ADRESA|COD_POSTAL|EMAIL|TELEFON|PERS_CONT|CONT|BANCA|ZILE_SCADENTA|IS_BLOCAT_INTRARE|IS_BLOCAT_IESIRE|OBS|UPD_DATE");
      Define("opening", "Administrare / Actualizare / Sold initial - clienti / furnizori",
        "Sold initial / exceptii",
        "Sens|ID|Partener|Serie|Numar|Data_referinta|Moneda|Valoare|Achitat|Decontare_initiala|Revizie|Document|Stare|Arhivat");
      foreach (
        var linkTab in new[] { "avizes", "invoices" })
         Define("links." + linkTab, "Operatii / Inchidere avize cu facturi", linkTab == "avizes" ? "Avize" : "Facturi",
           "Id|Partner|PartnerName|Series|Number|Date|Value|Linked|Remaining");
      Define("links.history", "Operatii / Inchidere avize cu facturi", "Legaturi active",
        "Id|Aviz|Invoice|Amount");
      Define("company", "Administrare / Actualizare / Firma", "Firma", "Cod BO|Denumire|Valoare");
      Define("checks.integrity", "Administrare / Verificari / Coerenta bazei de date", "Verificari",
        "NIVEL|COD|OBIECT|ID|MESAJ");
      Define("checks.connection", "Administrare / Verificari / Verificare conexiune BO / PLATI", "Conexiune",
        "Nivel|Obiect|Stare|Mesaj");
      Define("fx.editor", "Operatii / EUR - facturi / plati / incasari", "Alocari EUR",
        "Serie_Numar|Valoare_EUR|Achitat_EUR|Sold_EUR|Alocare_EUR");
      Define("audit.payments", "Operatii / Plata Facturi / Istoric", "Istoric", "ID|DATA_ACT|UTILIZATOR|ACTIUNE|DETALII");
      // Each enum value gets a master and detail pair keyed by the value's name, such as
      // "report.Documents.master".
      foreach (
        var kind in Enum.GetValues<DetailedReportKind>())
      {
         var path = "Centralizator / " + ReportCaption(kind);
         Define("report." + kind + ".master", path, "Lista",
           "Partener|Sens|Tip|Serie|Numar|Data|Scadenta|Valoare|BO_rendezett|PLATI_rendezett|Rest|Stare|Moneda");
         Define("report." + kind + ".detail", path, "Detalii", "Referinta|Tip|Serie|Numar|Data|Valoare|Stare");
      }
   }
   /// <summary>
   /// Any value other than the six listed falls to the last caption.
   /// </summary>
   static string ReportCaption(DetailedReportKind kind)
   {
      return kind switch
      {
         DetailedReportKind.Documents => "Documente cu detalii acte",
         DetailedReportKind.Payments => "Acte cu detalii documente",
         DetailedReportKind.DueInstruments => "CEC / BO scadente",
         DetailedReportKind.Orders => "Dispozitii de incasare - plata",
         DetailedReportKind.Advances => "Avansuri - perioada / toti partenerii",
         DetailedReportKind.Avizes => "Avize inchise / neinchise in perioada",
         _ => "Facturi care au inchis avize"
      };
   }
   /// <summary>
   /// Calling Define again for an existing key keeps the first path and caption and only adds
   /// column names not yet present, so overlapping calls are harmless. Labels swap underscores for
   /// spaces, so "Data_doc" shows as "Data doc". An empty column string creates a definition with
   /// no columns.
   /// </summary>
   internal static void Define(string key, string path, string caption, string columns)
   {
      if (!Catalog.TryGetValue(key, out var definition))
         Catalog[key] = definition = new(key, path, caption);
      foreach (var column in columns.Split('|', StringSplitOptions.RemoveEmptyEntries))
         definition.Columns.TryAdd(column, column.Replace('_', ' '));
   }
   internal static void Register(DataGridView grid, string key)
   {
      // The first key bound to a grid wins; a later Register with another key is ignored.
      if (Bindings.TryGetValue(grid, out _))
         return;
      // An unknown key gets a placeholder definition with no columns, which Apply then fills from
      // the grid.
      if (!Catalog.ContainsKey(key))
         Define(key, key, "Tabel", "");
      Bindings.Add(grid, new(key));
      // Columns that a later binding makes get the preferences too. Apply is posted, so it first sees them after the
      // window's own code, which runs on after the binding, has hidden the columns it hides itself.
      grid.DataBindingComplete += (_, _) => SynchronizationContext.Current?.Post(_ => Apply(grid), null);
   }
   /// <summary>
   /// Walks the control tree depth first and does not look inside a grid's own child controls.
   /// </summary>
   static IEnumerable<DataGridView> Grids(Control parent)
   {
      foreach (Control child in parent.Controls)
         if (child is DataGridView grid)
            yield return grid;
         else
            foreach (var nested in Grids(child))
               yield return nested;
   }
   internal static void Observe(Form form)
   {
      // The column administration form is never observed, so its own grids are left as they are.
      if (form is ColumnAdministrationForm)
         return;
      // The index counts every grid, bound or not. A generated key therefore stays the same while
      // the order of grids on the form does not change.
      var index = 0;
      foreach (
        var grid in Grids(form))
      {
         if (!Bindings.TryGetValue(grid, out _))
         {
            // Keeps the text before the first " - ", or the whole text if there is none; a form
            // titled "Parteneri - detalii" with its first grid gives key
            // "window.<TypeName>.Parteneri.0" and caption "Tabel 1".
            var caption = form.Text.Split(" - ")[0];
            var key = "window." + form.GetType().Name + "." + caption + "." + index;
            Define(key, caption, "Tabel " + (index + 1), "");
            Register(grid, key);
         }
         index++;
         Apply(grid);
      }
   }
   internal static void Apply(DataGridView grid)
   {
      if (applying || grid.IsDisposed || !Bindings.TryGetValue(grid, out var binding))
         return;
      applying = true;
      try
      {
         var definition = Catalog[binding.Key];
         foreach (
           DataGridViewColumn column in grid.Columns)
         {
            // The baseline is taken once per column object. Columns that are recreated are new
            // objects and get a fresh baseline.
            if (!binding.Baseline.TryGetValue(column, out var baseline))
            {
               baseline = column.Visible;
               binding.Baseline[column] = baseline;
               // Only columns visible at baseline enter the catalog, so columns the code hides
               // itself never appear among the choices. The label is the header text, or the name
               // if the header is blank.
               if (baseline)
                  definition.Columns.TryAdd(column.Name,
                    string.IsNullOrWhiteSpace(column.HeaderText) ? column.Name : column.HeaderText);
            }
            // A missing preference counts as visible.
            var visible = baseline && preferences.Visibility.GetValueOrDefault(binding.Key + "/" + column.Name, true);
            if (column.Visible != visible)
               column.Visible = visible;
         }
         // If the preferences hid every column, the first column that was visible at baseline is
         // shown again. Nothing changes if no column was visible at baseline.
         if (grid.Columns.Count > 0 && !grid.Columns.Cast<DataGridViewColumn>().Any(column => column.Visible))
         {
            var first = grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(column => binding.Baseline.GetValueOrDefault(column));
            if (first != null)
               first.Visible = true;
         }
         // Drops baseline entries for column objects that no longer belong to this grid. ToArray
         // takes a snapshot before the removals change the dictionary.
         foreach (
           var column in binding.Baseline.Keys.Where(column => column.DataGridView != grid).ToArray())
            binding.Baseline.Remove(column);
      }
      finally
      {
         applying = false;
      }
   }
   /// <summary>
   /// Returns a copy, so an editor can change it without touching the live preferences until
   /// Commit.
   /// </summary>
   internal static ColumnPreferences Current() => preferences.Clone();
   internal static void Commit(ColumnPreferences value)
   {
      // Only catalogued column names are checked, and a missing entry counts as visible. A failure
      // throws before anything is saved or changed.
      foreach (var definition in Catalog.Values)
         if (definition.Columns.Count > 0 && !definition.Columns.Keys.Any(column => value.Visibility.GetValueOrDefault(definition.Key + "/" + column, true)))
            throw new("Pastrati cel putin o coloana vizibila in fiecare tabel.");
      value.Save();
      preferences = value.Clone();
      // Observe re-applies the preferences to grids already bound and binds any new ones.
      foreach (
        Form form in WinFormsApplication.OpenForms.Cast<Form>().ToArray())
         Observe(form);
   }
   /// <summary>
   /// A self-check that runs against empty preferences and a temporary file. The finally block
   /// restores the earlier preferences and removes the test catalog entry and the file.
   /// </summary>
   internal static void Test()
   {
      var path = Path.Combine(Path.GetTempPath(), "plati-columns-" + Guid.NewGuid() + ".json");
      var oldPreferences = preferences;
      try
      {
         preferences = new();
         using DataGridView grid = new();
         grid.Columns.Add("Name", "Name");
         grid.Columns.Add("Value", "Value");
         // This column is hidden at baseline and is not in the definition, so it must stay hidden
         // throughout.
         grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Internal", Visible = false });
         Define("test.columns", "TEST", "TEST", "Name|Value");
         Register(grid, "test.columns");
         Apply(grid);
         preferences.Visibility["test.columns/Value"] = false;
         Apply(grid);
         if (grid.Columns["Value"]!.Visible || grid.Columns["Internal"]!.Visible ||
             !grid.Columns["Name"]!.Visible)
            throw new("Column visibility failed.");

         // Hides every catalogued column, the test table's included, so Commit must refuse it and
         // throw before saving.
         var blocked = preferences.Clone();
         foreach (var definition in Catalog.Values)
            foreach (var column in definition.Columns.Keys)
               blocked.Visibility[definition.Key + "/" + column] = false;
         var refused = false;
         try { Commit(blocked); } catch { refused = true; }
         if (!refused) throw new("All-hidden table accepted.");

         preferences.Save(path);
         preferences = ColumnPreferences.Load(path);
         // The recreated columns are new objects. The preference for Value must still apply,
         // because it is keyed by column name.
         grid.Columns.Clear();
         grid.Columns.Add("Name", "Name");
         grid.Columns.Add("Value", "Value");
         Apply(grid);
         if (grid.Columns["Value"]!.Visible)
            throw new("Rebound column lost preference.");
         preferences.Visibility["test.columns/Value"] = true;
         Apply(grid);
         if (!grid.Columns["Value"]!.Visible)
            throw new("Column restoration failed.");
         // Loading a file that cannot be parsed is expected to give empty preferences instead of
         // throwing.
         File.WriteAllText(path, "invalid");
         if (ColumnPreferences.Load(path).Visibility.Count > 0)
            throw new("Invalid preferences recovery failed.");
         Console.WriteLine("PASS column hide/show; protected technical columns; persistence; column recreation; invalid settings recovery");
      }
      finally
      {
         preferences = oldPreferences;
         Catalog.Remove("test.columns");
         if (File.Exists(path)) File.Delete(path);
      }
   }
}
