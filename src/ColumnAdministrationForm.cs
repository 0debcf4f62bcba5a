/*
 * Lets the user choose which grid columns are visible, by editing a working copy of the
 * preferences that starts as a clone of the saved copy. Render rebuilds the checkbox tree from the
 * column catalog, keeping only the columns that match the search text. Each check changes the
 * working copy and sets the dirty flag by comparing it with the saved copy. Save commits the
 * working copy and clones it back into the saved copy, while Cancel clones the saved copy over the
 * working one. ColumnPreferences stores the map of choices as JSON, with keys of the form
 * "gridKey/columnKey".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace Plati
{
    sealed class ColumnAdministrationForm : Form
    {
        readonly TreeView tree = new() { Dock = DockStyle.Fill, CheckBoxes = true };
        readonly TextBox search = new() { Width = 350, PlaceholderText = "Numele coloanei" };
        readonly Label count = new() { Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(8, 3, 0, 0) };
        /// <summary>
        /// saved holds the last committed choices and working holds the pending edits; loading
        /// stops AfterCheck from reacting while the code itself sets checkboxes.
        /// </summary>
        ColumnPreferences saved; ColumnPreferences working; bool loading, dirty;
        internal ColumnAdministrationForm()
        {
            Text = "Ferestre coloane"; Icon = Program.LoadIcon(); Size = new Size(850, 760); MinimumSize = new Size(600, 450);
            // working is a separate clone, so edits never touch saved until Save copies them over.
            StartPosition = FormStartPosition.CenterParent; saved = ColumnVisibility.Current(); working = saved.Clone();
            Label help = new() { Text = "Bifat = coloana vizibila. Setarile se pastreaza pentru utilizatorul Windows curent.", Dock = DockStyle.Top, Height = 45, Padding = new Padding(8) };
            FlowLayoutPanel top = new() { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8, 4, 0, 0) };
            Button reset = new() { Text = "Reset filtre", AutoSize = true };
            top.Controls.AddRange(new Control[] { new Label { Text = "Cautare", AutoSize = true, Padding = new Padding(0, 5, 0, 0) }, search, reset });
            // Clearing the search raises TextChanged, so the reset button re-renders the tree
            // through the same path as typing.
            reset.Click += (_, _) => search.Clear(); search.TextChanged += (_, _) => Render();

            FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(8) };
            Button save = new() { Text = "Salvare", AutoSize = true };
            Button cancel = new() { Text = "Renuntare", AutoSize = true };
            Button all = new() { Text = "Toate coloanele", AutoSize = true };
            Button quit = new() { Text = "Iesire", AutoSize = true };
            buttons.Controls.AddRange(new Control[] { save, cancel, all, quit });
            // The Fill tree is added first, so the docked bars claim their edges and the tree
            // takes the space that remains.
            Controls.Add(tree); Controls.Add(count); Controls.Add(top); Controls.Add(help); Controls.Add(buttons);
            tree.AfterCheck += (_, e) =>
            {
                if (loading || e.Node == null) return;
                loading = true;
                try
                {
                    // Descendants are checked while loading is true, so their own AfterCheck
                    // events return early and only this handler records the change.
                    Children(e.Node, e.Node.Checked);
                    foreach (TreeNode n in Leaves(e.Node))
                        if (n.Tag is string key) working.Visibility[key] = n.Checked;
                    // Each ancestor is checked if any of its children is checked; this walks up to
                    // the root.
                    for (TreeNode p = e.Node.Parent; p != null; p = p.Parent) p.Checked = p.Nodes.Cast<TreeNode>().Any(x => x.Checked);
                }
                finally { loading = false; }
                Dirty();
            };
            // If Commit throws, saved and working are left as they were and the message is shown,
            // so the edits stay pending.
            save.Click += (_, _) => { try { ColumnVisibility.Commit(working); saved = working.Clone(); Dirty(); Render(); } catch (Exception ex) { Dictionar.Show(this, ex.Message, "Setari nesalvate"); } };
            cancel.Click += (_, _) => { working = saved.Clone(); Dirty(); Render(); };
            // This marks every catalog column as visible only in working; nothing is stored until
            // Save.
            all.Click += (_, _) => { foreach (GridColumns d in ColumnVisibility.Catalog.Values) foreach (string key in d.Columns.Keys) working.Visibility[d.Key + "/" + key] = true; Dirty(); Render(); };
            quit.Click += (_, _) => Close();
            FormClosing += (_, e) =>
            {
                // The default button is No, so closing goes ahead only when there are no unsaved
                // changes or the user explicitly confirms.
                if (dirty && MessageBox.Show(this, Dictionar.T("Renuntati la modificarile nesalvate?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    e.Cancel = true;
            };
            Render();
        }
        /// <summary>
        /// A missing key counts as visible (true), so having no entry and an explicit true compare
        /// as equal. Only keys in the catalog are compared, so extra stored entries never make the
        /// form dirty.
        /// </summary>
        void Dirty() => dirty = ColumnVisibility.Catalog.Values.Any(d => d.Columns.Keys.Any(c => working.Visibility.GetValueOrDefault(d.Key + "/" + c, true) != saved.Visibility.GetValueOrDefault(d.Key + "/" + c, true)));
        static IEnumerable<TreeNode> Leaves(TreeNode node)
        {
            // Only leaves carry a string Tag (the preference key); folder and screen nodes have
            // none and are descended into.
            if (node.Tag is string) { yield return node; yield break; }
            foreach (TreeNode n in node.Nodes) foreach (TreeNode l in Leaves(n)) yield return l;
        }
        static IEnumerable<TreeNode> Leaves(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes) foreach (TreeNode l in Leaves(n)) yield return l;
        }
        static void Children(TreeNode node, bool value) { foreach (TreeNode n in node.Nodes) { n.Checked = value; Children(n, value); } }
        /// <summary>
        /// Every whitespace-separated term must occur in the key, the caption or its translation,
        /// with underscores read as spaces and ignoring case and diacritics. For example "sold"
        /// matches "Șold". An empty query gives no terms, so All is true and every column matches.
        /// </summary>
        static bool Matches(string key, string caption, string query)
        {
            string text = (key + " " + caption + " " + Dictionar.T(caption)).Replace('_', ' ');
            return query.Replace('_', ' ').Split((char[])null, StringSplitOptions.RemoveEmptyEntries).All(term => TextSearch.IndexOf(text, term) >= 0);
        }
        void Render()
        {
            // visible counts the column rows added to the tree, whether checked or not.
            loading = true; tree.BeginUpdate(); int visible = 0;
            try
            {
                tree.Nodes.Clear();
                foreach (GridColumns d in ColumnVisibility.Catalog.Values.Where(x => x.Columns.Count > 0).OrderBy(x => x.Path).ThenBy(x => x.Caption))
                {
                    List<KeyValuePair<string, string>> columns = d.Columns.Where(c => Matches(c.Key, c.Value, search.Text)).ToList();
                    // Screens with no matching column are skipped, so the search never leaves
                    // empty folders.
                    if (columns.Count == 0) continue;
                    TreeNodeCollection parent = tree.Nodes; TreeNode current;
                    // The path is split into at most 2 levels, or 3 under "Administrare / ". For
                    // example "A / B / C" gives "A" and "B / C".
                    string[] parts = d.Path.Split(" / ", d.Path.StartsWith("Administrare / ") ? 3 : 2);
                    foreach (string part in parts)
                    {
                        // Folders are found by their untranslated Name, so screens that share a
                        // path prefix are grouped under the same node even though the displayed
                        // text is translated.
                        TreeNode n = parent.Cast<TreeNode>().FirstOrDefault(x => x.Name == part);
                        if (n == null) { n = new(Dictionar.T(part)) { Name = part }; parent.Add(n); }
                        parent = n.Nodes;
                    }
                    current = new(Dictionar.T(d.Caption)); parent.Add(current);
                    foreach (KeyValuePair<string, string> c in columns)
                    {
                        current.Nodes.Add(new TreeNode(Dictionar.T(c.Value)) { Tag = d.Key + "/" + c.Key, Checked = working.Visibility.GetValueOrDefault(d.Key + "/" + c.Key, true) });
                        visible++;
                    }
                }
                // Once all leaves are placed, the group checkboxes are derived from them.
                Mark(tree.Nodes);
                // While searching, every match is expanded; otherwise only the top level is
                // opened.
                if (!string.IsNullOrWhiteSpace(search.Text)) tree.ExpandAll(); else foreach (TreeNode n in tree.Nodes) n.Expand();
                if (tree.Nodes.Count > 0) { tree.SelectedNode = tree.Nodes[0]; tree.TopNode = tree.Nodes[0]; }
                count.Text = Dictionar.T("Coloane afisate") + ": " + visible;
            }
            finally { tree.EndUpdate(); loading = false; }
        }
        /// <summary>
        /// Runs a self-check on the live form and throws at the first failure. It needs at least
        /// one column leaf, because First throws on an empty tree.
        /// </summary>
        internal void TestView()
        {
            TreeNode first = Leaves(tree.Nodes).First();
            string key = (string)first.Tag;
            bool original = first.Checked;
            // Setting Checked here raises AfterCheck with loading false, so the toggle goes
            // through the normal edit path.
            first.Checked = !original;
            if (!dirty) throw new Exception("Column checkbox did not mark changes.");
            search.Text = "no-column-" + Guid.NewGuid();
            // A search that matches nothing must empty the tree and still keep the pending toggle
            // in working.
            if (tree.Nodes.Count != 0 || working.Visibility[key] == original) throw new Exception("Search lost pending column changes.");
            search.Text = "Sold";
            if (Leaves(tree.Nodes).Any(n => !n.Text.Contains("Sold", StringComparison.OrdinalIgnoreCase) && !((string)n.Tag).Contains("Sold", StringComparison.OrdinalIgnoreCase))) throw new Exception("Column search did not filter names.");
            search.Clear();
            if (Leaves(tree.Nodes).Single(n => (string)n.Tag == key).Checked == original) throw new Exception("Clearing search lost checkbox choice.");
            working = saved.Clone(); Dirty(); Render();
            if (dirty || Leaves(tree.Nodes).Single(n => (string)n.Tag == key).Checked != original) throw new Exception("Column cancel failed.");
            if (!Matches("Test", "Șold", "sold")) throw new Exception("Accent-insensitive column search failed.");
            string dir = Environment.GetEnvironmentVariable("PLATI_COLUMN_QA");
            if (dir != null)
            {
                // The screenshot is taken only when PLATI_COLUMN_QA names a folder; the form is
                // shown far off screen so that it can be drawn.
                Directory.CreateDirectory(dir); ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-20000, -20000);
                search.Text = "Sold"; Show(); Application.DoEvents(); Dictionar.Refresh(this);
                using Bitmap shot = new(Width, Height); DrawToBitmap(shot, new Rectangle(0, 0, Width, Height));
                shot.Save(Path.Combine(dir, "columns-" + Dictionar.Language + ".png")); Hide(); search.Clear();
            }
            Console.WriteLine("PASS column name search; diacritics; no matches; pending hidden selections preserved; cancel");
        }
        /// <summary>
        /// Works bottom-up: a node with children is checked exactly when at least one child ends up
        /// checked, and leaves keep their own state. Returns whether any node in the collection is
        /// checked.
        /// </summary>
        static bool Mark(TreeNodeCollection nodes)
        {
            bool result = false;
            foreach (TreeNode n in nodes) { if (n.Nodes.Count > 0) n.Checked = Mark(n.Nodes); result |= n.Checked; }
            return result;
        }
    }
    sealed class ColumnPreferences
    {
        public Dictionary<string, bool> Visibility { get; set; } = new();
        internal static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PLATI", "ColumnVisibility.json");
        /// <summary>
        /// Any failure, such as a missing file or invalid JSON, as well as a null result or a null
        /// map, gives empty preferences, which the form reads as every column visible.
        /// </summary>
        internal static ColumnPreferences Load(string path = null)
        {
            try
            {
                ColumnPreferences result = JsonSerializer.Deserialize<ColumnPreferences>(File.ReadAllText(path ?? FilePath));
                return result != null && result.Visibility != null ? result : new ColumnPreferences();
            }
            catch { return new ColumnPreferences(); }
        }
        /// <summary>
        /// The map is copied, so changes to the clone do not reach the source; the values are
        /// bools, so a shallow copy is enough.
        /// </summary>
        internal ColumnPreferences Clone() => new() { Visibility = new Dictionary<string, bool>(Visibility) };
        internal void Save(string path = null)
        {
            string target = path ?? FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string tmp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The JSON is first written to a uniquely named temp file and then moved over the
            // target. If the write or move fails, finally deletes the leftover temp file.
            try { File.WriteAllText(tmp, JsonSerializer.Serialize(this)); File.Move(tmp, target, true); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
    /// <summary>
    /// Columns maps a column key to its caption. Key plus "/" plus a column key forms the
    /// preference key, and Path is the " / "-separated location used to group the tree.
    /// </summary>
    sealed class GridColumns
    {
        internal string Key;
        internal string Path;
        internal string Caption;
        internal Dictionary<string, string> Columns;
        public GridColumns(string key, string path, string caption) { Key = key; Path = path; Caption = caption; Columns = new Dictionary<string, string>(); }
    }
}
