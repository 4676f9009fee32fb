/*
 * Runs xUnit tests of the cursor Engine and its Studio window against a throwaway registry tree
 * and temp folder. Host seeds the starting scheme and builds an Engine whose resize and reload
 * callbacks only append to Calls, so tests can check the order of those calls. Host also disposes
 * the windows it opened, then deletes the keys and the folder. JobTests drive the window by
 * finding controls in tree order, and RuleTests call Engine and Language directly. Each test
 * builds its own Host in a using block, so cleanup still runs when an assertion throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// A temporary folder and registry keys under HKCU\Software seeded like a Windows user's default
/// scheme (SizeNS absent), with an Engine over them whose actions record their calls.
/// </summary>
internal sealed class Host : IDisposable
{
    /// <summary>
    /// A new GUID for each Host keeps tests from sharing files or keys; the "N" format drops the
    /// hyphens.
    /// </summary>
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    internal readonly string Root = @"Software\CursorTests\" + Guid.NewGuid().ToString("N");
    internal readonly List<string> Calls = new List<string>();
    /// <summary>
    /// Each reload call tests this count and then decrements it. Setting it to 1 makes only the
    /// next reload throw: 1 &gt; 0 throws and leaves 0, then 0 &gt; 0 passes and leaves -1.
    /// </summary>
    internal int ReloadFailures;
    internal readonly Engine Engine;
    private readonly List<Studio> opened = new List<Studio>();

    internal Host()
    {
        // Set so that a value read expanded would differ from the %SystemRoot% path stored.
        Environment.SetEnvironmentVariable("SystemRoot", @"C:\Windows");
        using (var key = Registry.CurrentUser.CreateSubKey(Root + @"\Cursors"))
        {
            // Only the first seven roles get expandable %SystemRoot% paths. IBeam is then written
            // as an empty plain string, and any remaining role stays absent, which Dump reports as
            // "absent".
            foreach (var role in Engine.Roles.Take(7)) key.SetValue(role, @"%SystemRoot%\cursors\" + role + ".cur", RegistryValueKind.ExpandString);
            key.SetValue("IBeam", "", RegistryValueKind.String);
            // Base size 32 with accessibility step 1 is the state the apply test expects to find
            // in the backup.
            key.SetValue("CursorBaseSize", 32, RegistryValueKind.DWord);
        }
        using (var key = Registry.CurrentUser.CreateSubKey(Root + @"\Accessibility")) key.SetValue("CursorSize", 1, RegistryValueKind.DWord);
        // The resize callback logs the pixel count it receives, so a test can compare the whole
        // call sequence with an exact list.
        Engine = new Engine(Folder, Root + @"\Cursors", Root + @"\Accessibility", pixels => Calls.Add("resize " + pixels), () =>
        {
            Calls.Add("reload");
            if (ReloadFailures-- > 0) throw new Win32Exception(5, "Windows 未能重新加载指针。");
        });
    }

    /// <summary>
    /// Apply creates this file only if it is missing, and restore deletes it; tests read it to
    /// prove both.
    /// </summary>
    internal string Backup { get { return Path.Combine(Folder, "original-v1.xml"); } }
    internal RegistryKey Key() { return Registry.CurrentUser.OpenSubKey(Root + @"\Cursors", true); }

    /// <summary>Each role's kind and unexpanded value, then the base size and the step.</summary>
    internal string Dump()
    {
        // Values are read unexpanded, and each value's kind is included, so a restore that turned
        // ExpandString into String or expanded %SystemRoot% would change the string. For example,
        // the default state ends in "|32|1".
        using (var key = Key())
        using (var settings = Registry.CurrentUser.OpenSubKey(Root + @"\Accessibility"))
            return string.Join("|", Engine.Roles.Select(role => key.GetValue(role) == null ? role + " absent"
                : role + " " + key.GetValueKind(role) + " " + key.GetValue(role, null, RegistryValueOptions.DoNotExpandEnvironmentNames)))
                + "|" + key.GetValue("CursorBaseSize") + "|" + settings.GetValue("CursorSize");
    }

    /// <summary>
    /// Show runs before the window is returned, so its controls and previews exist when the test
    /// reads them. The list lets Dispose close every window opened.
    /// </summary>
    internal Studio Open()
    {
        var studio = new Studio(Engine);
        opened.Add(studio);
        studio.Show();
        return studio;
    }

    public void Dispose()
    {
        foreach (var studio in opened) studio.Dispose();
        // The false argument keeps this from throwing when the tree is already gone.
        Registry.CurrentUser.DeleteSubKeyTree(Root, false);
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}

public class JobTests
{
    /// <summary>
    /// Collects matches depth-first, each parent before its children, in Controls order. Tests rely
    /// on this order: lists[0] is theme, lists[1] is size, lists[2] is language, buttons[0] applies
    /// and buttons[1] restores.
    /// </summary>
    private static List<T> All<T>(Control root) where T : Control
    {
        var found = new List<T>();
        foreach (Control child in root.Controls)
        {
            if (child is T match) found.Add(match);
            found.AddRange(All<T>(child));
        }
        return found;
    }

    /// <summary>
    /// Depends on the layout: the status text is the fourth child of the first top-level control.
    /// </summary>
    private static string Status(Studio studio) { return studio.Controls[0].Controls[3].Text; }

    [Fact]
    public void StartShowsEightPreviewsThatFollowThemeAndSize()
    {
        using (var host = new Host())
        {
            var studio = host.Open();
            var lists = All<ComboBox>(studio);
            var pictures = All<PictureBox>(studio);
            // The theme and size lists hold four entries each, and the language list holds one
            // entry for each of the three Language codes.
            Assert.Equal(new[] { 4, 4, 3 }, lists.Select(list => list.Items.Count));
            Assert.Equal(8, pictures.Count);
            // With no sized backup the previews start at 64 px on a cream backdrop. Theme index 1
            // and size index 2 (80 px) redraw all eight previews.
            Assert.All(pictures, picture => Assert.Equal(new Size(64, 64), picture.Image.Size));
            Assert.All(pictures, picture => Assert.Equal(Color.FromArgb(255, 243, 202), picture.Parent.BackColor));
            lists[0].SelectedIndex = 1;
            lists[1].SelectedIndex = 2;
            Assert.All(pictures, picture => Assert.Equal(new Size(80, 80), picture.Image.Size));
            Assert.All(pictures, picture => Assert.Equal(Color.FromArgb(251, 230, 235), picture.Parent.BackColor));
        }
    }

    [Fact]
    public void ChosenLanguageRetranslatesEverythingAndIsRemembered()
    {
        using (var host = new Host())
        {
            var studio = host.Open();
            var lists = All<ComboBox>(studio);
            // Index 2 is Esperanto, the "eo" code that gets saved to language.txt.
            lists[2].SelectedIndex = 2;
            var labels = All<Label>(studio);
            Assert.Equal("Kursoroj de Lakta Rano kaj Menta", studio.Text);
            Assert.Equal(new[] { "Kursoroj de Lakta Rano kaj Menta", "Kursora etoso", "Kursora grando", "Lingvo", "Normala elekto" },
                labels.Take(5).Select(label => label.Text));
            Assert.Equal(new object[] { "Lakta Rano", "48 px · 1,5×" }, new[] { lists[0].Items[0], lists[1].Items[0] });
            Assert.Equal(new[] { "Apliki kursorojn", "Restarigi kursorojn" }, All<Button>(studio).Select(button => button.Text));
            Assert.Equal("eo", File.ReadAllText(Path.Combine(host.Folder, "language.txt")));
            // A second window reads the saved choice and starts in Esperanto.
            var again = host.Open();
            Assert.Equal(2, All<ComboBox>(again)[2].SelectedIndex);
            Assert.Equal("Kursoroj de Lakta Rano kaj Menta", again.Text);
        }
    }

    [Fact]
    public void ApplyInstallsThemeAtSizeAndBacksUpOnlyOnce()
    {
        using (var host = new Host())
        {
            var studio = host.Open();
            var lists = All<ComboBox>(studio);
            var buttons = All<Button>(studio);
            lists[0].SelectedIndex = 1;
            lists[1].SelectedIndex = 2;
            buttons[0].PerformClick();
            using (var key = host.Key())
                foreach (var role in Engine.Roles)
                {
                    // Apply extracts each role's file under assets-v4/<theme> and stores the plain
                    // absolute path.
                    var path = Path.Combine(host.Folder, "assets-v4", "pink", role + ".cur");
                    Assert.True(File.Exists(path));
                    Assert.Equal(path, key.GetValue(role));
                }
            var saved = XElement.Load(host.Backup);
            Assert.Equal(new[] { "32", "1" }, new[] { (string)saved.Attribute("pixels"), (string)saved.Attribute("step") });
            // The backup keeps each original value as Base64 of its UTF-16 bytes, unexpanded,
            // along with the old size (32) and step (1).
            Assert.Equal(@"%SystemRoot%\cursors\Arrow.cur", Encoding.Unicode.GetString(Convert.FromBase64String(saved.Element("Arrow").Value)));
            Assert.EndsWith("|80|4", host.Dump());
            // Exactly one resize and then one reload.
            Assert.Equal(new[] { "resize 80", "reload" }, host.Calls);
            Assert.Equal("正在使用 · 奶粉 · 80 px", Status(studio));
            Assert.True(buttons[1].Enabled);
            var first = File.ReadAllText(host.Backup);
            lists[0].SelectedIndex = 2;
            buttons[0].PerformClick();
            // A second apply with another theme leaves the backup byte-for-byte unchanged.
            Assert.Equal(first, File.ReadAllText(host.Backup));
        }
    }

    [Fact]
    public void RestorePutsTheOriginalsBackExactly()
    {
        using (var host = new Host())
        {
            var before = host.Dump();
            var studio = host.Open();
            var buttons = All<Button>(studio);
            buttons[0].PerformClick();
            buttons[1].PerformClick();
            // Restore puts back each kind and unexpanded value, leaves absent roles absent,
            // deletes the backup and disables the restore button.
            Assert.Equal(before, host.Dump());
            Assert.False(File.Exists(host.Backup));
            Assert.False(buttons[1].Enabled);
        }
    }
}

public class RuleTests
{
    [Fact]
    public void ChangeRollsBackWhenReloadFails()
    {
        using (var host = new Host())
        {
            var before = host.Dump();
            host.ReloadFailures = 1;
            Assert.Throws<Win32Exception>(() => host.Engine.Change("gold", 96));
            Assert.Equal(before, host.Dump());
            // The reload at 96 throws, so the Engine resizes back to 32 and reloads again. That
            // second reload succeeds because the failure count is spent, and the original
            // exception still reaches the caller.
            Assert.Equal(new[] { "resize 96", "reload", "resize 32", "reload" }, host.Calls);
        }
    }

    [Fact]
    public void ChangeRefusesBadRequestsAndMalformedData()
    {
        using (var host = new Host())
        {
            // A null theme with size 0 asks for a restore, which fails when no backup exists.
            Assert.Equal("当前没有可恢复的指针备份。", Assert.Throws<InvalidOperationException>(() => host.Engine.Change(null, 0)).Message);
            Assert.StartsWith("无效的主题。", Assert.Throws<ArgumentException>(() => host.Engine.Change("blue", 64)).Message);
            // 50 is not one of the listed sizes.
            Assert.StartsWith("请选择列表中的指针大小。", Assert.Throws<ArgumentOutOfRangeException>(() => host.Engine.Change("gold", 50)).Message);
            host.Engine.Change("gold", 64);
            var applied = host.Dump();
            var good = XElement.Load(host.Backup);
            var badKind = new XElement(good);
            // Changing a role's kind attribute makes the backup invalid.
            badKind.Element("SizeWE").SetAttributeValue("kind", "DWord");
            badKind.Save(host.Backup);
            Assert.Equal("指针备份类型错误。", Assert.Throws<InvalidDataException>(() => host.Engine.Change(null, 0)).Message);
            var reordered = new XElement(good);
            var arrow = reordered.Element("Arrow");
            arrow.Remove();
            // The elements are the same but in a new order, which counts as incomplete, so element
            // order must follow Roles.
            reordered.Add(arrow);
            reordered.Save(host.Backup);
            Assert.Equal("指针备份不完整。", Assert.Throws<InvalidDataException>(() => host.Engine.Change(null, 0)).Message);
            // Neither rejected restore touched the registry.
            Assert.Equal(applied, host.Dump());
            using (var key = host.Key()) key.SetValue("Arrow", 1, RegistryValueKind.DWord);
            // A DWord in a role value blocks any Change, and the message names the role.
            Assert.Equal("指针设置含有无法识别的数据类型：Arrow", Assert.Throws<InvalidDataException>(() => host.Engine.Change("mint", 64)).Message);
        }
    }

    [Fact]
    public void InitialSizeOffersAListedCurrentSizeOnlyWithASizedBackup()
    {
        using (var host = new Host())
        {
            using (var key = host.Key()) key.SetValue("CursorBaseSize", 96, RegistryValueKind.DWord);
            // 96 is a listed size but there is no backup yet, so the default 64 is used.
            Assert.Equal(64, host.Engine.InitialSize());
            host.Engine.Change("gold", 96);
            Assert.Equal(96, host.Engine.InitialSize());
            using (var key = host.Key()) key.SetValue("CursorBaseSize", 40, RegistryValueKind.DWord);
            // 40 is not a listed size, so the default 64 returns even with a backup.
            Assert.Equal(64, host.Engine.InitialSize());
        }
    }

    [Fact]
    public void LanguageScalesSizesTranslatesErrorsAndFallsBackToChinese()
    {
        // Size(48) formats in Chinese, English and Esperanto; the Esperanto form uses a decimal
        // comma.
        Assert.Equal(new[] { "48 px · 1.5 倍", "48 px · 1.5×", "48 px · 1,5×" }, Language.Codes.Select(code => new Language(code).Size(48)));
        var english = new Language("en");
        // A known Chinese message is translated, and unrecognised text passes through unchanged.
        Assert.Equal("Missing embedded resource: x.png", english.Error(new InvalidDataException("缺少内嵌资源 x.png")));
        Assert.Equal("disk full", english.Error(new IOException("disk full")));
        // An unknown or empty code falls back to index 0, the Chinese entry.
        Assert.Equal(new[] { 0, 0 }, new[] { new Language("xx").Index, new Language("").Index });
    }
}
