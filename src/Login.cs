/*
 * Runs the sign-in dialog. The caller passes the configured connections and an optional target.
 * The user edits the user name, password and language, and Connect builds a PaymentRepository,
 * applies a pending update.sql if one is present, and runs a structure preflight before closing
 * with OK. The checking flag is shared by the connect handler and FormClosing, so the dialog
 * cannot close while that async work runs. A language change re-translates the form through
 * Dictionar at once and, when RememberChoices is set, is saved together with the user name. Layout
 * is set in InitializeComponent, then in the constructor, then in ApplyLoginDesign, whose bounds
 * are the ones left in effect.
 */
using System.Data;

namespace Plati;

internal sealed class Login : Form
{
    /// <summary>
    /// True from the start of ConnectClicked's work until it finishes; while set, FormClosing
    /// cancels every close and a second click returns at once.
    /// </summary>
    private bool checking;
    /// <summary>
    /// Set only after the language handler is attached, so the handler never saves preferences
    /// while the constructor is still running.
    /// </summary>
    private bool preferencesReady;
    internal bool RememberChoices;
    private ComboBox db = null!;
    private TextBox user = null!;
    private TextBox pass = null!;
    private Label details = null!;
    private Label databaseLabel = null!;
    private Label userLabel = null!;
    private Label passwordLabel = null!;
    private Button connect = null!;
    private Button cancel = null!;
    private readonly ComboBox language = new() { DropDownStyle = ComboBoxStyle.DropDownList, Name = "language" };
    private readonly Label languageLabel = new() { Text = "Limba", AutoSize = true };

    public string Database => (db.SelectedItem as ConnectionOption)?.Database ?? "";
    public string User => user.Text.Trim();
    public string Password => pass.Text;

    /// <summary>
    /// Stores the trimmed user name and the current Dictionar language; a failure is shown to the
    /// user instead of being thrown, so sign-in and closing go on.
    /// </summary>
    private void SavePreferences()
    {
        try
        {
            new LoginPreferences(User, Dictionar.Language).Save(null);
        }
        catch (Exception error)
        {
            Dictionar.Show(this, error.Message, "Preferinte nesalvate");
        }
    }

    public Login()
    {
        InitializeComponent();
        // Focus must wait for Shown, because a control cannot take focus before the form is
        // visible; the password is selected so the user can retype it at once.
        Shown += (_, _) =>
        {
            ActiveControl = pass;
            pass.Focus();
            pass.SelectAll();
        };
        ClientSize = new Size(500, 310);
        db.Width = 350;
        user.Width = pass.Width = 350;
        details.Width = 475;
        details.Height = 35;
        languageLabel.Location = new Point(15, 203);
        language.Location = new Point(130, 200);
        language.Width = 350;
        language.TabIndex = 3;
        language.Items.AddRange(new object[] { "RO - Română", "HU - Magyar", "EN - English" });
        language.SelectedIndex = Dictionar.Language == "HU" ? 1 : Dictionar.Language == "EN" ? 2 : 0;
        connect.Location = new Point(245, 260);
        connect.Width = 115;
        cancel.Location = new Point(370, 260);
        cancel.Width = 115;
        connect.TabIndex = 4;
        cancel.TabIndex = 5;
        Controls.Add(language);
        Controls.Add(languageLabel);
        LoginPreferences preferences = LoginPreferences.Load(null);
        // A blank or whitespace-only saved name falls back to "SYSDBA", the same default
        // InitializeComponent sets.
        user.Text = string.IsNullOrWhiteSpace(preferences.UserName) ? "SYSDBA" : preferences.UserName;
        language.SelectedIndexChanged += (_, _) =>
        {
            Dictionar.SetLanguage(language.SelectedIndex == 1 ? "HU" : language.SelectedIndex == 2 ? "EN" : "RO");
            Dictionar.Refresh(this);
            if (preferencesReady && RememberChoices)
                SavePreferences();
        };
        preferencesReady = true;
        ApplyLoginDesign();
        Dictionar.Apply(this);
        FormClosing += (_, e) =>
        {
            if (checking)
            {
                e.Cancel = true;
                return;
            }
            if (RememberChoices)
                SavePreferences();
        };
    }

    /// <summary>
    /// Requires at least one connection, because index 0 is always selected before the target is
    /// looked up.
    /// </summary>
    public Login(List<ConnectionOption> connections, string? target) : this()
    {
        if (connections.Count == 0)
            throw new ArgumentException("Lista de conexiuni este goala.", nameof(connections));
        Icon = Program.LoadIcon();
        // Pre-fills the password from the ISC_PASSWORD environment variable, or leaves it empty
        // when that variable is not set.
        pass.Text = Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "";
        db.Items.AddRange(connections.Cast<object>().ToArray());
        db.SelectedIndex = 0;
        if (target != null)
        {
            // A target matches case-insensitively on Key, on Database, or on Host + ":" + Alias,
            // and the first match wins; for example "srv:plati" matches a connection with Host
            // "srv" and Alias "plati".
            int index = connections.FindIndex(c =>
                c.Key.Equals(target, StringComparison.OrdinalIgnoreCase)
                || c.Database.Equals(target, StringComparison.OrdinalIgnoreCase)
                || (c.Host + ":" + c.Alias).Equals(target, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                db.SelectedIndex = index;
            else
                Dictionar.Show("Conexiunea ceruta nu exista in Plati.ini. Selectati o conexiune din lista.");
        }
        UpdateDetails();
    }

    private void ApplyLoginDesign()
    {
        SuspendLayout();
        ClientSize = new Size(650, 302);
        DoubleBuffered = true;
        using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream("Plati.Matrix.jpg") ?? throw new Exception("Login background missing."))
        using (Image image = Image.FromStream(stream))
            BackgroundImage = new Bitmap(image, new Size(1200, 800));
        BackgroundImageLayout = ImageLayout.Stretch;
        Color fieldColor = Color.FromArgb(250, 250, 247);
        // Paints a light panel behind the fields; the labels get the same fieldColor so they blend
        // into the panel rather than showing the background image through it.
        Paint += (_, e) =>
        {
            using SolidBrush brush = new(fieldColor);
            e.Graphics.FillRectangle(brush, new Rectangle(14, 14, 622, 244));
            e.Graphics.DrawRectangle(Pens.Gray, new Rectangle(14, 14, 622, 244));
        };
        foreach (Label label in new[] { userLabel, passwordLabel, databaseLabel, languageLabel, details })
        {
            label.BackColor = fieldColor;
            label.AutoSize = false;
        }
        userLabel.SetBounds(30, 34, 118, 26);
        passwordLabel.SetBounds(30, 76, 118, 26);
        databaseLabel.SetBounds(30, 118, 118, 26);
        languageLabel.SetBounds(30, 160, 118, 26);
        user.SetBounds(150, 30, 310, 28);
        pass.SetBounds(150, 72, 310, 28);
        db.SetBounds(150, 114, 310, 28);
        language.SetBounds(150, 156, 310, 28);
        details.SetBounds(30, 200, 584, 44);
        connect.SetBounds(480, 30, 138, 32);
        cancel.SetBounds(480, 72, 138, 32);
        connect.Font = new Font(Font, FontStyle.Bold);
        cancel.Font = new Font(Font, FontStyle.Bold);
        connect.BackColor = cancel.BackColor = Color.White;
        connect.UseVisualStyleBackColor = cancel.UseVisualStyleBackColor = false;
        Label copyright = new()
        {
            Text = "© 2026 Northwind Labs",
            AutoSize = true,
            UseMnemonic = false,
            Location = new Point(14, 271),
            BackColor = Color.FromArgb(250, 250, 247),
            ForeColor = Color.Black,
            Padding = new Padding(3),
            TabStop = false
        };
        Controls.Add(copyright);
        Disposed += (_, _) => BackgroundImage?.Dispose();
        ResumeLayout(false);
    }

    /// <summary>
    /// Self-check: shows the form far off-screen and runs DoEvents so the Shown handler moves focus
    /// to the password. It then throws unless the password has focus and
    /// InputNavigation.HandleEnter returns false for it.
    /// </summary>
    internal void TestPasswordFocus()
    {
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-30000, -30000);
        Show();
        Application.DoEvents();
        InputNavigation.Configure(this);
        if (!pass.Focused || InputNavigation.HandleEnter(pass, false))
            throw new Exception("Login password focus / native Enter failed.");
        Hide();
    }

    private void ConnectionChanged(object? sender, EventArgs e) => UpdateDetails();

    /// <summary>
    /// Async void because it is a click handler, so its exceptions must be caught inside; the try,
    /// catch and finally below do that and always re-enable the controls.
    /// </summary>
    private async void ConnectClicked(object? sender, EventArgs e)
    {
        if (checking) return;
        if (Database.Length == 0 || User.Length == 0)
        {
            Dictionar.Show("Completati conexiunea.");
            return;
        }
        // Saves even when RememberChoices is false, so the chosen user and language are kept
        // whenever a connection is attempted.
        SavePreferences();
        checking = true;
        language.Enabled = false;
        user.Enabled = pass.Enabled = db.Enabled = cancel.Enabled = connect.Enabled = false;
        details.Text = "Se verifica structura BO si versiunea PLATI...";
        bool passwordError = false;
        try
        {
            PaymentRepository repo = new(Database, User, Password);
            // The .processing file also counts as pending, so an update still marked as processing
            // is passed to StartupUpdate.Apply again.
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, "update.sql"))
                || File.Exists(Path.Combine(AppContext.BaseDirectory, "update.sql.processing")))
            {
                details.Text = "Se aplica update.sql...";
                await StartupUpdate.Apply(AppContext.BaseDirectory, repo.ExecuteStartupUpdate);
            }
            details.Text = "Se verifica structura BO si versiunea PLATI...";
            List<DataRow> errors = (await repo.ConnectionPreflight()).Rows.Cast<DataRow>()
                .Where(x => (string)x["Nivel"] == "EROARE").ToList();
            if (errors.Count > 0)
            {
                Dictionar.Show(this, string.Join("\n", errors.Take(8).Select(x => x["Obiect"]?.ToString() + ": " + x["Mesaj"]?.ToString())), "Conexiune incompatibila");
                return;
            }
            // Cleared before DialogResult is set, because setting it closes the form, and
            // FormClosing would cancel that close while checking is still true.
            checking = false;
            DialogResult = DialogResult.OK;
        }
        catch (Exception error)
        {
            passwordError = LoginFailure.IsAuthentication(error);
            Dictionar.Show(this, passwordError ? LoginFailure.AuthenticationMessage : error.Message, "Conectare nereusita");
        }
        finally
        {
            checking = false;
            // The form may have been disposed while an await was pending, so the controls are
            // touched only if it still exists.
            if (!IsDisposed)
            {
                language.Enabled = true;
                user.Enabled = pass.Enabled = db.Enabled = cancel.Enabled = connect.Enabled = true;
                UpdateDetails();
                // After wrong credentials, focus returns to the password with its text selected,
                // ready for retyping.
                if (passwordError)
                {
                    pass.Focus();
                    pass.SelectAll();
                }
            }
        }
    }

    private void UpdateDetails()
    {
        details.Text = db.SelectedItem is ConnectionOption option ? option.Database : "";
    }

    /// <summary>
    /// Creates the core controls. The connect button is the AcceptButton, so Enter starts a
    /// sign-in, and the cancel button is the CancelButton with DialogResult.Cancel, so Escape
    /// closes the dialog unless a check is running.
    /// </summary>
    private void InitializeComponent()
    {
        db = new ComboBox();
        user = new TextBox();
        pass = new TextBox();
        details = new Label();
        databaseLabel = new Label();
        userLabel = new Label();
        passwordLabel = new Label();
        connect = new Button();
        cancel = new Button();
        SuspendLayout();
        db.DropDownStyle = ComboBoxStyle.DropDownList;
        db.Location = new Point(130, 117);
        db.Name = "db";
        db.Size = new Size(216, 25);
        db.TabIndex = 0;
        db.SelectedIndexChanged += ConnectionChanged;
        user.Location = new Point(131, 24);
        user.Name = "user";
        user.Size = new Size(215, 25);
        user.TabIndex = 1;
        user.Text = "SYSDBA";
        pass.Location = new Point(130, 72);
        pass.Name = "pass";
        pass.Size = new Size(216, 25);
        pass.TabIndex = 2;
        pass.UseSystemPasswordChar = true;
        details.ForeColor = Color.Navy;
        details.Location = new Point(12, 157);
        details.Name = "details";
        details.Size = new Size(334, 26);
        details.TabIndex = 3;
        databaseLabel.Location = new Point(17, 118);
        databaseLabel.Name = "databaseLabel";
        databaseLabel.Size = new Size(110, 26);
        databaseLabel.TabIndex = 4;
        databaseLabel.Text = "Baza de date";
        userLabel.Location = new Point(15, 24);
        userLabel.Name = "userLabel";
        userLabel.Size = new Size(110, 26);
        userLabel.TabIndex = 5;
        userLabel.Text = "Utilizator";
        passwordLabel.Location = new Point(15, 75);
        passwordLabel.Name = "passwordLabel";
        passwordLabel.Size = new Size(110, 26);
        passwordLabel.TabIndex = 6;
        passwordLabel.Text = "Parola";
        connect.Location = new Point(131, 206);
        connect.Name = "connect";
        connect.Size = new Size(100, 32);
        connect.TabIndex = 3;
        connect.Text = "Conectare";
        connect.Click += ConnectClicked;
        cancel.DialogResult = DialogResult.Cancel;
        cancel.Location = new Point(236, 206);
        cancel.Name = "cancel";
        cancel.Size = new Size(100, 32);
        cancel.TabIndex = 4;
        cancel.Text = "Renunta";
        AcceptButton = connect;
        AutoScaleDimensions = new SizeF(7F, 17F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = cancel;
        ClientSize = new Size(378, 250);
        Controls.Add(db);
        Controls.Add(user);
        Controls.Add(pass);
        Controls.Add(details);
        Controls.Add(databaseLabel);
        Controls.Add(userLabel);
        Controls.Add(passwordLabel);
        Controls.Add(connect);
        Controls.Add(cancel);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "Login";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "PLATI - Conectare";
        ResumeLayout(false);
        PerformLayout();
    }
}
