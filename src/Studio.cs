/*
 * Window for choosing a cursor theme, size and interface language, previewing each role's image at
 * the chosen size, and applying or restoring through Engine.Change. Translate rebuilds every
 * caption and combo list for the current language. While it runs, a flag suppresses the preview
 * handlers, which would otherwise fire as items are cleared. It then redraws the preview and the
 * status line. Status text is rebuilt from the engine after each action, so it reflects the
 * registry and backup file, not the form's own state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class Studio : Form
{
    internal const string ProductTitle = "奶蛙与 Zalletor 指针";
    /// <summary>
    /// Tile colours indexed by theme position, one per entry of Engine.Themes.
    /// </summary>
    private static readonly Color[] Cards = {
        Color.FromArgb(255, 243, 202), Color.FromArgb(251, 230, 235), Color.FromArgb(226, 240, 226), Color.FromArgb(227, 238, 240)
    };
    private readonly Engine engine;
    private Language language;
    /// <summary>
    /// Set while Translate rebuilds the combo boxes, so ShowPreview ignores the selection changes
    /// this causes.
    /// </summary>
    private bool translating;
    private readonly ComboBox themes = new ComboBox();
    private readonly ComboBox sizes = new ComboBox();
    private readonly ComboBox languages = new ComboBox();
    private readonly Label title = new Label();
    private readonly Label themeLabel = new Label();
    private readonly Label sizeLabel = new Label();
    private readonly Label languageLabel = new Label();
    /// <summary>
    /// Index i of these arrays corresponds to Engine.Roles[i].
    /// </summary>
    private readonly Label[] roleLabels = new Label[Engine.Roles.Length];
    private readonly PictureBox[] pictures = new PictureBox[Engine.Roles.Length];
    private readonly Panel[] tiles = new Panel[Engine.Roles.Length];
    private readonly Label status = new Label();
    private readonly Button apply = new Button();
    private readonly Button restore = new Button();
    private readonly TableLayoutPanel layout = new TableLayoutPanel();

    internal Studio(Engine engine)
    {
        this.engine = engine;
        language = new Language(engine.ReadLanguage());
        Text = ProductTitle;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Font = new Font("Microsoft YaHei UI", 10F);
        AutoScaleDimensions = new SizeF(96F, 96F);
        // Layout values are given at 96 DPI and scaled to the monitor's DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 575);
        MinimumSize = new Size(700, 565);
        BackColor = Color.FromArgb(250, 249, 244);

        layout.Dock = DockStyle.Fill;
        layout.Padding = new Padding(20, 16, 20, 16);
        layout.ColumnCount = 1;
        layout.RowCount = 5;
        // Rows hold the title, selectors, previews, status and buttons; only the preview row
        // stretches.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 37F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        Controls.Add(layout);

        title.Dock = DockStyle.Fill;
        title.TextAlign = ContentAlignment.MiddleLeft;
        title.Font = new Font(Font.FontFamily, 21F, FontStyle.Bold);
        title.UseMnemonic = false;
        layout.Controls.Add(title, 0, 0);

        var filters = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2 };
        filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 23F));
        filters.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var controls = new[] { themes, sizes, languages };
        var labels = new[] { themeLabel, sizeLabel, languageLabel };
        for (var c = 0; c < controls.Length; c++) {
            // The theme column gets 40 percent and the other two 30 each, with each label above
            // its combo box.
            filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, c == 0 ? 40F : 30F));
            controls[c].DropDownStyle = ComboBoxStyle.DropDownList;
            controls[c].Dock = DockStyle.Top;
            labels[c].Dock = DockStyle.Fill;
            filters.Controls.Add(labels[c], c, 0);
            filters.Controls.Add(controls[c], c, 1);
        }
        languages.Items.AddRange(Language.Options);
        languages.SelectedIndex = language.Index;
        layout.Controls.Add(filters, 0, 1);

        var previews = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Margin = Padding.Empty };
        for (var c = 0; c < 4; c++) previews.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        for (var r = 0; r < 2; r++) previews.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        // Eight tiles fill four columns: i % 4 picks the column and i / 4 the row, so role 5 lands
        // in column 1, row 1.
        for (var i = 0; i < Engine.Roles.Length; i++)
        {
            tiles[i] = new Panel { Dock = DockStyle.Fill, Padding = new Padding(7, 5, 7, 4), Margin = new Padding(3) };
            roleLabels[i] = new Label { Dock = DockStyle.Bottom, Height = 38, TextAlign = ContentAlignment.MiddleCenter };
            pictures[i] = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.CenterImage };
            tiles[i].Controls.Add(pictures[i]);
            tiles[i].Controls.Add(roleLabels[i]);
            previews.Controls.Add(tiles[i], i % 4, i / 4);
        }
        layout.Controls.Add(previews, 0, 2);

        status.Dock = DockStyle.Fill;
        status.TextAlign = ContentAlignment.MiddleLeft;
        layout.Controls.Add(status, 0, 3);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        apply.Text = "一键应用";
        restore.Text = "恢复原指针";
        foreach (var b in new[] { apply, restore })
        {
            b.Size = new Size(157, 40);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.Cursor = Cursors.Hand;
            actions.Controls.Add(b);
        }
        apply.BackColor = Color.FromArgb(49, 78, 60);
        apply.ForeColor = Color.White;
        restore.BackColor = Color.FromArgb(228, 232, 223);
        // Apply passes the selected theme; restore passes null, which Engine.Change treats as a
        // restore.
        apply.Click += (s, e) => Change(Engine.Themes[themes.SelectedIndex]);
        restore.Click += (s, e) => Change(null);
        layout.Controls.Add(actions, 0, 4);

        themes.SelectedIndexChanged += (s, e) => ShowPreview();
        sizes.SelectedIndexChanged += (s, e) => ShowPreview();
        // Starts on the active theme, or the first one when none is active (IndexOf gives -1,
        // raised to 0). InitialSize always returns a listed size, so its index is valid.
        Translate(Math.Max(0, Array.IndexOf(Engine.Themes, engine.ActiveTheme())), Array.IndexOf(Engine.Sizes, engine.InitialSize()));
        // Attached after the first Translate, so the initial selection does not rebuild or save. A
        // failed save is reported, but the language switch stays.
        languages.SelectedIndexChanged += delegate {
            var code = Language.Codes[languages.SelectedIndex];
            language = new Language(code);
            Translate(themes.SelectedIndex, sizes.SelectedIndex);
            try { engine.SaveLanguage(code); }
            catch (Exception error) { MessageBox.Show(this, language.Error(error), Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
    }

    private void Translate(int theme, int size)
    {
        // Clearing Items resets SelectedIndex to -1 and raises change events; the flag keeps
        // ShowPreview from indexing with that value.
        translating = true;
        try {
            Text = title.Text = language.Title;
            themes.AccessibleName = themeLabel.Text = language.Pick("指针主题", "Cursor theme", "Kursora etoso");
            sizes.AccessibleName = sizeLabel.Text = language.Pick("指针大小", "Cursor size", "Kursora grando");
            languages.AccessibleName = languageLabel.Text = language.Pick("界面语言", "Language", "Lingvo");
            themes.Items.Clear();
            themes.Items.AddRange(language.Themes());
            // The indices passed in restore the selections lost when the items were cleared.
            themes.SelectedIndex = theme;
            sizes.Items.Clear();
            foreach (var value in Engine.Sizes) sizes.Items.Add(language.Size(value));
            sizes.SelectedIndex = size;
            var roles = language.Roles();
            for (var i = 0; i < roles.Length; i++) pictures[i].AccessibleName = roleLabels[i].Text = roles[i];
            apply.Text = language.Pick("一键应用", "Apply cursors", "Apliki kursorojn");
            restore.Text = language.Pick("恢复原指针", "Restore originals", "Restarigi kursorojn");
        }
        finally { translating = false; }
        ShowPreview();
        UpdateStatus(null);
    }

    /// <summary>
    /// Each preview is the embedded theme.role.png resized to the selected pixel size. The previous
    /// bitmap is disposed only after the new one is in place.
    /// </summary>
    private void ShowPreview()
    {
        if (translating) return;
        var theme = themes.SelectedIndex;
        for (var i = 0; i < Engine.Roles.Length; i++)
        {
            using (var input = Engine.Resource(Engine.Themes[theme] + "." + Engine.Roles[i] + ".png"))
            using (var source = Image.FromStream(input))
            {
                var pixels = Engine.Sizes[sizes.SelectedIndex];
                var old = pictures[i].Image;
                pictures[i].Image = new Bitmap(source, pixels, pixels);
                if (old != null) old.Dispose();
            }
            tiles[i].BackColor = Cards[theme];
        }
    }

    private void UpdateStatus(string message)
    {
        // Restore is enabled exactly when a backup file exists.
        restore.Enabled = engine.CanRestore;
        var active = Array.IndexOf(Engine.Themes, engine.ActiveTheme());
        // With no message, this shows the active theme, or says a backup is ready, or explains
        // what the first apply will save.
        status.Text = message ?? (active >= 0
            ? language.Pick("当前主题 · ", "Active theme · ", "Aktiva etoso · ") + language.Themes()[active]
            : restore.Enabled
                ? language.Pick("已保存首次应用前的设置，可随时恢复。", "Your previous settings are saved and ready to restore.", "Viaj antaŭaj agordoj estas konservitaj kaj restarigeblaj.")
                : language.Pick("首次应用时会保存当前指针和系统指针大小。", "Applying for the first time saves your current cursors and their size.", "Ĉe la unua apliko viaj nunaj kursoroj kaj ilia grando estos konservitaj."));
    }

    private void Change(string theme)
    {
        try
        {
            // The size is read first, so the wait cursor is reset in finally even if this throws.
            var size = Engine.Sizes[sizes.SelectedIndex];
            UseWaitCursor = true;
            engine.Change(theme, size);
            UpdateStatus(theme == null
                ? language.Pick("已恢复应用前的指针和大小。", "Your original cursors and size have been restored.", "Viaj antaŭaj kursoroj kaj ilia grando estas restarigitaj.")
                : language.Pick("正在使用 · ", "Active theme · ", "Aktiva etoso · ") + language.Themes()[themes.SelectedIndex] + " · " + size + " px");
        }
        catch (Exception error)
        {
            // On failure the error is shown and the status recomputed from the engine, since a
            // rollback may have changed the state.
            MessageBox.Show(this, language.Error(error), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            UpdateStatus(null);
        }
        finally { UseWaitCursor = false; }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the bitmaps ShowPreview created, which the picture boxes do not own.
        if (disposing) foreach (var picture in pictures) if (picture != null && picture.Image != null) picture.Image.Dispose();
        base.Dispose(disposing);
    }
}
