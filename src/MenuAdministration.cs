/*
 * Records the menu items as a tree of entries and turns saved per-item visibility settings into
 * items that are shown or hidden, enabled or disabled. An administrator edits those settings in a
 * checkbox tree. Capture must run first: it names unnamed items and fixes each entry's key, locked
 * flag and original enabled state. Apply and the form's tree both read the same MenuPreferences
 * and use one rule: an entry is visible when it is locked, or when its parent is visible and its
 * own setting allows it. The form keeps a last-saved copy and passes a new copy to the save
 * callback only on Save.
 */
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Plati;

/// <summary>
/// OriginallyEnabled is the enabled state at capture time; Apply combines it with visibility, so an
/// item that was already disabled stays disabled when it is shown again.
/// </summary>
internal record MenuEntry(
    string Key,
    string Caption,
    bool Locked,
    ToolStripMenuItem Item,
    bool OriginallyEnabled,
    List<MenuEntry> Children);

internal static class MenuVisibility
{
    /// <summary>
    /// Lowercases letters and digits and turns every other character into a dash, so "Acte de
    /// plata" becomes "acte-de-plata".
    /// </summary>
    private static string Key(string text) =>
        new([.. text.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-')]);

    /// <summary>
    /// Recurses through drop-downs, skipping separators and other non-menu items, and returns one
    /// entry per menu item with its children captured the same way.
    /// </summary>
    internal static List<MenuEntry> Capture(ToolStripItemCollection items, string parent = "")
    {
        List<MenuEntry> result = [];
        foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>())
        {
            // An unnamed item gets a path-like name written back onto it: top-level "Operatii"
            // becomes "/operatii" and its child "Acte de plata" becomes "/operatii/acte-de-plata".
            // Later captures and callers that read item.Name then see the same key.
            if (string.IsNullOrEmpty(item.Name))
                item.Name = parent + "/" + Key(item.Text ?? "");
            var locked = item.Name is "Administration" or "AdministrationMenus" or "AdministrationColumns" or "ExitProgram";
            result.Add(new MenuEntry(
                item.Name, item.Text ?? "", locked, item, item.Enabled,
                Capture(item.DropDownItems, item.Name)));
        }

        return result;
    }

    /// <summary>
    /// A key with no saved setting counts as visible, so an entry with nothing stored appears until
    /// someone unchecks it.
    /// </summary>
    internal static bool OwnVisible(MenuEntry item, MenuPreferences settings) =>
        item.Locked || settings.Visibility.GetValueOrDefault(item.Key, true);

    /// <summary>
    /// parentVisible becomes false once an ancestor is hidden; every unlocked descendant is then hidden
    /// too, while its own stored setting is left untouched.
    /// </summary>
    internal static void Apply(
        List<MenuEntry> entries,
        MenuPreferences settings,
        bool parentVisible = true)
    {
        foreach (var entry in entries)
        {
            var visible = entry.Locked || (parentVisible && OwnVisible(entry, settings));
            entry.Item.Available = visible;
            // Uses the enabled state from capture rather than the current one, so repeated Apply
            // calls restore items correctly; the tests treat a disabled hidden item as one whose
            // shortcut is inactive.
            entry.Item.Enabled = entry.OriginallyEnabled && visible;
            Apply(entry.Children, settings, visible);
        }

        // Runs after the first loop, whose recursive calls have already set the availability of
        // every child at this level. A separator stays only when an available menu item lies both
        // before and after it: in [A, separator, B] with B hidden, the separator is hidden.
        foreach (var parentEntry in entries)
        {
            var items = parentEntry.Item.DropDownItems;
            for (var index = 0; index < items.Count; index++)
            {
                if (items[index] is not ToolStripSeparator separator)
                    continue;
                separator.Available =
                    items.Cast<ToolStripItem>().Take(index).Any(x =>
                        x is ToolStripMenuItem && x.Available) &&
                    items.Cast<ToolStripItem>().Skip(index + 1).Any(x =>
                        x is ToolStripMenuItem && x.Available);
            }
        }
    }

}

internal sealed class MenuAdministrationForm : Form
{
    private readonly List<MenuEntry> entries;
    private readonly Action<MenuPreferences> commit;
    /// <summary>
    /// Last committed settings. Build reads check states from it and Read starts from a copy of it,
    /// so keys that are not in the tree are kept.
    /// </summary>
    private MenuPreferences saved;
    /// <summary>
    /// True while code changes check states, so the check handlers neither refuse nor cascade those
    /// changes.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Set by user check changes and cleared by Populate and Save; decides whether closing asks for
    /// confirmation.
    /// </summary>
    private bool dirty;
    private readonly TreeView tree = new() { Dock = DockStyle.Fill, CheckBoxes = true, HideSelection = false };

    public MenuAdministrationForm(List<MenuEntry> definitions, MenuPreferences current, Action<MenuPreferences> save)
    {
        entries = definitions;
        saved = current.Clone();
        commit = save;
        Text = "Administrare Meniuri";
        Icon = Program.LoadIcon();
        Width = 780;
        Height = 780;
        MinimumSize = new Size(550, 450);
        StartPosition = FormStartPosition.CenterScreen;
        var note = new Label
        {
            Dock = DockStyle.Top,
            Height = 55,
            Text =
                "Bifat = vizibil. Debifat = ascuns. Administrare si Iesire din program raman accesibile.\n" +
                "Salvare aplica modificarile. Renuntare revine la ultima salvare; Iesire inchide fereastra.",
            Padding = new Padding(8),
        };
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 50,
            Padding = new Padding(8),
            FlowDirection = FlowDirection.RightToLeft,
        };
        var exit = new Button { Text = "Iesire", AutoSize = true };
        var cancel = new Button { Text = "Renuntare", AutoSize = true };
        var saveButton = new Button { Text = "Salvare", AutoSize = true };
        actions.Controls.AddRange(new Control[] { exit, cancel, saveButton });
        // The filling tree is added before the top and bottom panels, so those panels claim their
        // edges first and the tree takes the space that remains.
        Controls.Add(tree);
        Controls.Add(note);
        Controls.Add(actions);
        tree.BeforeCheck += (_, e) =>
        {
            // Clicks on locked nodes are refused, so those nodes stay checked; changes made while
            // updating is set go through.
            if (!updating && e.Node?.Tag is MenuEntry entry && entry.Locked)
                e.Cancel = true;
        };
        tree.AfterCheck += (_, e) =>
        {
            if (updating || e.Node is null)
                return;
            // Setting updating stops the Checked assignments below from re-entering this handler.
            // Checking one child therefore re-checks its ancestors without cascading down to its
            // siblings.
            updating = true;
            try
            {
                SetChildren(e.Node, e.Node.Checked);
                // An ancestor stays checked while any of its children is checked and is unchecked
                // when none are.
                for (var parent = e.Node.Parent; parent is not null; parent = parent.Parent)
                    parent.Checked = parent.Nodes.Cast<TreeNode>().Any(x => x.Checked);
            }
            finally
            {
                updating = false;
            }

            dirty = true;
        };
        saveButton.Click += (_, _) => Save();
        // Renuntare rebuilds the tree from saved, dropping unsaved checks and clearing dirty.
        cancel.Click += (_, _) => Populate();
        exit.Click += (_, _) => Close();
        FormClosing += (_, e) =>
        {
            // Closes without a prompt when nothing has changed or when the user answers Yes; No is
            // the default button, and answering No cancels the close.
            if (!dirty ||
                MessageBox.Show(
                    this, Dictionar.T("Renuntati la modificarile nesalvate?"),
                    Dictionar.T("Administrare Meniuri"), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) ==
                DialogResult.Yes)
                return;
            e.Cancel = true;
        };
        Populate();
    }

    /// <summary>
    /// Pushes a check state down to all descendants. Locked nodes stay checked, and their own
    /// children are then checked as well.
    /// </summary>
    private static void SetChildren(TreeNode node, bool value)
    {
        foreach (TreeNode child in node.Nodes)
        {
            var entry = child.Tag as MenuEntry;
            child.Checked = entry is { Locked: true } || value;
            SetChildren(child, child.Checked);
        }
    }

    /// <summary>
    /// Rebuilds every node from entries and saved; BeginUpdate holds repainting and updating keeps
    /// the check handlers quiet while checked nodes are added.
    /// </summary>
    private void Populate()
    {
        updating = true;
        tree.BeginUpdate();
        try
        {
            tree.Nodes.Clear();
            Build(tree.Nodes, entries, true);
            tree.ExpandAll();
            dirty = false;
        }
        finally
        {
            tree.EndUpdate();
            updating = false;
        }
    }

    /// <summary>
    /// Each node at any depth writes its check state under its key, and locked entries always write
    /// true. Every node comes from Build, so each Tag is a MenuEntry.
    /// </summary>
    private MenuPreferences Read()
    {
        var result = saved.Clone();
        void Visit(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                var entry = (MenuEntry)node.Tag!;
                result.Visibility[entry.Key] = entry.Locked || node.Checked;
                Visit(node.Nodes);
            }
        }

        Visit(tree.Nodes);
        return result;
    }

    /// <summary>
    /// If the callback throws, saved and dirty stay unchanged and the error message is shown. On
    /// success the tree is rebuilt, so children of unchecked groups appear unchecked.
    /// </summary>
    private void Save()
    {
        try
        {
            var value = Read();
            commit(value);
            saved = value.Clone();
            dirty = false;
            Populate();
        }
        catch (Exception ex)
        {
            Dictionar.Show(this, ex.Message, "Setari nesalvate");
        }
    }

    /// <summary>
    /// Needs an unlocked top-level node that has children, or First throws. Unchecking that group
    /// must clear all its children, and checking its first child must re-check the group with
    /// exactly one child checked. Unchecking locked nodes must have no effect, and Populate must
    /// clear dirty.
    /// </summary>
    internal void Test()
    {
        var group = tree.Nodes.Cast<TreeNode>().First(x => x.Tag is MenuEntry { Locked: false } && x.Nodes.Count > 0);
        group.Checked = false;
        if (group.Nodes.Cast<TreeNode>().Any(x => x.Checked))
            throw new Exception("Menu group toggle failed.");
        group.Nodes[0].Checked = true;
        if (!group.Checked || group.Nodes.Cast<TreeNode>().Count(x => x.Checked) != 1)
            throw new Exception("Individual menu toggle failed.");
        foreach (var protectedNode in tree.Nodes.Cast<TreeNode>().Where(x => x.Tag is MenuEntry { Locked: true }))
        {
            protectedNode.Checked = false;
            if (!protectedNode.Checked)
                throw new Exception("Recovery menu hidden.");
        }

        Populate();
        if (dirty)
            throw new Exception("Cancel did not reset menu changes.");
        // When this variable is set, the form is shown far off screen, drawn into a PNG named
        // after Dictionar.Language inside that folder, and then hidden.
        var outputDir = Environment.GetEnvironmentVariable("PLATI_LANGUAGE_QA");
        if (outputDir is not null)
        {
            Directory.CreateDirectory(outputDir);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-30000, -30000);
            Show();
            Application.DoEvents();
            Dictionar.Refresh(this);
            using var bitmap = new Bitmap(Width, Height);
            DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
            bitmap.Save(Path.Combine(outputDir, "menu-admin-" + Dictionar.Language + ".png"));
            Hide();
        }

        Console.WriteLine("PASS menu group/child visibility; protected recovery menus; cancel resets changes");
    }

    /// <summary>
    /// Applies the same rule as Apply, so a node is checked only when its entry would actually be
    /// visible; an entry under an unchecked parent appears unchecked whatever its own setting is.
    /// </summary>
    private void Build(TreeNodeCollection nodes, List<MenuEntry> values, bool parentVisible)
    {
        foreach (var value in values)
        {
            var visible = value.Locked || (parentVisible && MenuVisibility.OwnVisible(value, saved));
            var node = new TreeNode(Dictionar.T(value.Caption))
            {
                Name = value.Key,
                Tag = value,
                Checked = visible,
                ForeColor = value.Locked ? SystemColors.GrayText : SystemColors.WindowText,
            };
            nodes.Add(node);
            Build(node.Nodes, value.Children, visible);
        }
    }

}

/// <summary>
/// Builds a small menu in memory and checks Apply and the settings file without showing a window.
/// </summary>
internal static class MenuAdministrationTests
{
    internal static void Run()
    {
        using var strip = new MenuStrip();
        var operations = new ToolStripMenuItem("Operatii");
        var payments = new ToolStripMenuItem("Acte de plata");
        var receipts = new ToolStripMenuItem("Acte de incasare");
        operations.DropDownItems.AddRange(new ToolStripItem[] { payments, receipts });
        var administration = new ToolStripMenuItem("Administrare") { Name = "Administration" };
        administration.DropDownItems.Add(new ToolStripMenuItem("Administrare Meniuri") { Name = "AdministrationMenus" });
        var exit = new ToolStripMenuItem("Iesire din program") { Name = "ExitProgram" };
        strip.Items.AddRange(new ToolStripItem[] { operations, administration, exit });
        // Capture names the unnamed Operatii items, so the Name lookups below use the generated
        // keys.
        var entries = MenuVisibility.Capture(strip.Items);
        var settings = new MenuPreferences();
        // Hiding the locked administration and exit entries must have no effect, while payments
        // must become unavailable and disabled.
        settings.Visibility[payments.Name] = false;
        settings.Visibility[administration.Name] = false;
        settings.Visibility[exit.Name] = false;
        MenuVisibility.Apply(entries, settings);
        if (payments.Available || payments.Enabled || !receipts.Available ||
            !administration.Available || !exit.Available)
            throw new Exception("Menu visibility/protection failed.");
        settings.Visibility[operations.Name] = false;
        MenuVisibility.Apply(entries, settings);
        if (operations.Available || receipts.Enabled)
            throw new Exception("Hidden parent left submenu active.");
        // Showing the parent again must restore receipts, while payments stays hidden by its own
        // setting.
        settings.Visibility[operations.Name] = true;
        MenuVisibility.Apply(entries, settings);
        if (!receipts.Available || payments.Available)
            throw new Exception("Individual submenu settings lost.");
        var folder = Path.Combine(Path.GetTempPath(), "PlatiMenus-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(folder, "menus.json");
        try
        {
            settings.Save(file);
            var loaded = MenuPreferences.Load(file);
            if (loaded.Visibility[payments.Name] ||
                !loaded.Visibility[operations.Name])
                throw new Exception("Menu visibility persistence failed.");
            // A file that is not valid JSON must load as empty settings.
            File.WriteAllText(file, "invalid");
            if (MenuPreferences.Load(file).Visibility.Count != 0)
                throw new Exception("Invalid menu settings fallback failed.");
        }
        finally
        {
            if (File.Exists(file)) File.Delete(file);
            if (Directory.Exists(folder)) Directory.Delete(folder);
        }

        Console.WriteLine("PASS menu persistence; hidden submenu shortcut disabled; parent/child restoration; administration/exit remain available");
    }
}

/// <summary>
/// Balance is value minus paid, so 100 with 40 paid gives 60; Key joins direction and Id with a
/// colon, so direction "A" with Id 7 gives "A:7".
/// </summary>
internal record OpeningCandidate(string Direction, Document Invoice, DateTime ReferenceDate)
{
    public decimal Balance => Invoice.Value - Invoice.Paid;

    public string Key => Direction + ":" + Invoice.Id.ToString();
}
