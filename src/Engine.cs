/*
 * Switches the current user's Windows cursor scheme between themes shipped as embedded .cur
 * resources and a saved copy of the user's own settings. Change is the entry point. It holds a
 * lock file, snapshots the cursor registry values and cursor size, extracts the theme's files and
 * writes a one-time XML backup. It then writes the registry, applies the size and reloads, and on
 * any failure rolls back to the snapshot. Restoring replays the backup and then deletes it. The
 * resize and reload delegates carry the system calls, so ForUser wires in the real
 * SystemParametersInfo wrappers.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;

internal sealed class Engine
{
    private readonly string folder;
    private readonly string keyPath;
    private readonly string accessibilityPath;
    /// <summary>
    /// Receives a cursor size in pixels; ForUser passes ResizeCursors.
    /// </summary>
    private readonly Action<int> resize;
    /// <summary>
    /// Asks the system to reload the cursor scheme from the registry; ForUser passes
    /// RefreshCursors.
    /// </summary>
    private readonly Action reload;
    internal const int DefaultSize = 64;
    private const uint SPI_SETCURSORS = 0x0057;
    private const uint SPI_SETCURSORSIZE = 0x2029;
    private const uint SPIF_SENDCHANGE = 0x0002;
    private const string CursorBaseSizeValue = "CursorBaseSize";
    private const string CursorSizeValue = "CursorSize";
    private const string Assets = "assets-v4";
    private const string Extension = ".cur";

    /// <summary>
    /// Order matters: Studio pairs each theme by index with a card colour and a combo entry.
    /// </summary>
    internal static readonly string[] Themes = { "gold", "pink", "flag", "mint" };
    /// <summary>
    /// WriteSnapshot accepts a backup only if its elements appear in exactly this order.
    /// </summary>
    internal static readonly string[] Roles = { "Arrow", "IBeam", "Hand", "No", "Wait", "SizeAll", "SizeWE", "SizeNS" };
    /// <summary>
    /// Each size is a multiple of 16, so Change's step of size / 16 - 1 is whole, e.g. 96 gives 5.
    /// </summary>
    internal static readonly int[] Sizes = { 48, 64, 80, 96 };

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, IntPtr value, uint flags);

    /// <summary>
    /// The existence of this file is the whole restore state; a successful restore deletes it.
    /// </summary>
    private string Backup { get { return Path.Combine(folder, "original-v1.xml"); } }
    internal bool CanRestore { get { return File.Exists(Backup); } }
    /// <summary>
    /// Falls back to "zh" when no language file exists; the stored text is trimmed.
    /// </summary>
    internal string ReadLanguage() { var file = Path.Combine(folder, "language.txt"); return File.Exists(file) ? File.ReadAllText(file).Trim() : "zh"; }
    /// <summary>
    /// Stored as ASCII and replaced atomically so a failed write leaves the old file intact.
    /// </summary>
    internal void SaveLanguage(string code) { Directory.CreateDirectory(folder); var bytes = Encoding.ASCII.GetBytes(code); AtomicFile(Path.Combine(folder, "language.txt"), s => s.Write(bytes, 0, bytes.Length), true); }

    internal Engine(string folder, string keyPath, string accessibilityPath, Action<int> resize, Action reload)
    {
        this.folder = folder;
        this.keyPath = keyPath;
        this.accessibilityPath = accessibilityPath;
        this.resize = resize;
        this.reload = reload;
    }
    internal static Engine ForUser()
    {
        return new Engine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaveFen.Cursors"),
            @"Control Panel\Cursors",
            @"Software\Microsoft\Accessibility",
            ResizeCursors, RefreshCursors);
    }

    private static void RefreshCursors()
    {
        // SPI_SETCURSORS with SPIF_SENDCHANGE reloads the registry scheme and broadcasts the
        // change; failure becomes a Win32Exception carrying the last error code.
        if (!SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, SPIF_SENDCHANGE))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows 未能重新加载指针。");
    }

    private static void ResizeCursors(int pixels)
    {
        // The pixel count travels in the pointer-sized argument, not in param.
        if (!SystemParametersInfo(SPI_SETCURSORSIZE, 0, new IntPtr(pixels), SPIF_SENDCHANGE))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows 未能更新指针大小。");
    }

    /// <summary>
    /// A missing key or value yields null. A value that is not a DWORD-style int throws, so a
    /// backup never records something SetSize could not write back.
    /// </summary>
    private static int? ReadNumber(RegistryKey key, string name)
    {
        var value = key == null ? null : key.GetValue(name);
        if (value == null) return null;
        if (!(value is int)) throw new InvalidDataException("无法备份指针尺寸设置：" + name);
        return (int)value;
    }

    /// <summary>
    /// Null means the setting was absent, so it is deleted, with no error if it is already gone.
    /// </summary>
    private static void WriteNumber(RegistryKey key, string name, int? value)
    {
        if (value.HasValue) key.SetValue(name, value.Value, RegistryValueKind.DWord);
        else if (key != null) key.DeleteValue(name, false);
    }

    /// <summary>
    /// SetAttributeValue skips null values, so a setting that does not exist is recorded by leaving
    /// its attribute out. sizeSaved marks the element as holding size data.
    /// </summary>
    private XElement CaptureSize(RegistryKey key)
    {
        using (var settings = Registry.CurrentUser.OpenSubKey(accessibilityPath))
        {
            var state = new XElement("Size", new XAttribute("sizeSaved", 1));
            state.SetAttributeValue("pixels", ReadNumber(key, CursorBaseSizeValue));
            state.SetAttributeValue("step", ReadNumber(settings, CursorSizeValue));
            return state;
        }
    }

    /// <summary>
    /// Pixels take priority. Otherwise the pixel size is derived from the step as 16 + 16 * step,
    /// e.g. step 3 gives 64, and with neither value 32 is used. The live size is changed before the
    /// registry values are written or deleted.
    /// </summary>
    private void SetSize(RegistryKey key, XElement state)
    {
        var pixels = (int?)state.Attribute("pixels");
        var step = (int?)state.Attribute("step");
        var effectivePixels = pixels ?? (step.HasValue ? 16 + 16 * step.Value : 32);
        resize(effectivePixels);
        WriteNumber(key, CursorBaseSizeValue, pixels);
        // The accessibility key is created only when a step must be written; for a deletion it is
        // only opened, and a missing key is left alone.
        var settings = step.HasValue ? Registry.CurrentUser.CreateSubKey(accessibilityPath)
                                     : Registry.CurrentUser.OpenSubKey(accessibilityPath, true);
        try { WriteNumber(settings, CursorSizeValue, step); }
        finally { if (settings != null) settings.Dispose(); }
        key.Flush();
    }

    /// <summary>
    /// Without a backup that holds size data, the default is used. Otherwise the current
    /// CursorBaseSize is reported, but only if it is one of Sizes, so 72 falls back to 64.
    /// </summary>
    internal int InitialSize()
    {
        if (!CanRestore || XElement.Load(Backup).Attribute("sizeSaved") == null) return DefaultSize;
        using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
        {
            var pixels = ReadNumber(key, CursorBaseSizeValue) ?? DefaultSize;
            return Sizes.Contains(pixels) ? pixels : DefaultSize;
        }
    }

    internal static Stream Resource(string name)
    {
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        // A missing resource is turned into an InvalidDataException rather than a null stream.
        if (stream == null) throw new InvalidDataException("缺少内嵌资源 " + name);
        return stream;
    }
    /// <summary>
    /// Builds folder\assets-v4\theme\role.cur, the path written into the registry for that role.
    /// </summary>
    private string Target(string theme, string role) { return Path.Combine(folder, Assets, theme, role + Extension); }

    /// <summary>
    /// A theme counts as active only if every role's registry value equals that theme's file path,
    /// ignoring case; otherwise, or with no key, the result is null.
    /// </summary>
    internal string ActiveTheme()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
        {
            if (key == null) return null;
            return Themes.FirstOrDefault(theme => Roles.All(role => string.Equals(
                key.GetValue(role) as string, Target(theme, role), StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Absent roles become elements without a kind attribute. Values are read unexpanded so
    /// %variables% in ExpandString paths survive. They are stored as Base64 of their UTF-16 bytes
    /// so the exact text round-trips through XML.
    /// </summary>
    private static XElement Capture(RegistryKey key)
    {
        var root = new XElement("Cursors", new XAttribute("version", 1));
        foreach (var role in Roles)
        {
            object stored = key.GetValue(role, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            var entry = new XElement(role);
            if (stored != null)
            {
                var kind = key.GetValueKind(role);
                if (kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString)
                    throw new InvalidDataException("指针设置含有无法识别的数据类型：" + role);
                entry.SetAttributeValue("kind", kind.ToString());
                entry.Value = Convert.ToBase64String(Encoding.Unicode.GetBytes((string)stored));
            }
            root.Add(entry);
        }
        return root;
    }

    private static void WriteSnapshot(RegistryKey key, XElement data)
    {
        // Rejects a backup whose root, version or element names differ from the expected shape,
        // before anything is written.
        if (data.Name != "Cursors" || (string)data.Attribute("version") != "1" || !data.Elements().Select(e => e.Name.LocalName).SequenceEqual(Roles))
            throw new InvalidDataException("指针备份不完整。");
        // ToArray decodes and checks every entry first, so a bad kind or Base64 throws before the
        // registry is touched.
        var values = data.Elements().Select(e =>
        {
            var kind = (string)e.Attribute("kind");
            if (kind != null && kind != "String" && kind != "ExpandString") throw new InvalidDataException("指针备份类型错误。");
            return new
            {
                Role = e.Name.LocalName,
                Kind = kind,
                Value = kind == null ? null : Encoding.Unicode.GetString(Convert.FromBase64String(e.Value))
            };
        }).ToArray();
        foreach (var value in values)
        {
            // No kind means the role had no value when captured, so it is removed again.
            if (value.Kind == null) key.DeleteValue(value.Role, false);
            else key.SetValue(value.Role, value.Value, value.Kind == "String" ? RegistryValueKind.String : RegistryValueKind.ExpandString);
        }
        key.Flush();
    }

    /// <summary>
    /// Writes to a uniquely named temp file, flushes it to disk, then swaps it in. With replace
    /// false, File.Move throws if the target already exists. The finally block removes any leftover
    /// temp file.
    /// </summary>
    private static void AtomicFile(string target, Action<Stream> write, bool replace)
    {
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(file);
                file.Flush(true);
            }
            if (replace && File.Exists(target)) File.Replace(temp, target, null);
            else File.Move(temp, target);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private void Extract(string theme)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Target(theme, Roles[0])));
        foreach (var role in Roles)
        {
            var destination = Target(theme, role);
            using (var input = Resource(theme + "." + role + Extension))
            using (var buffered = new MemoryStream())
            {
                input.CopyTo(buffered);
                byte[] data = buffered.ToArray();
                // Skips rewriting a file whose bytes already match the embedded resource.
                if (File.Exists(destination) && data.SequenceEqual(File.ReadAllBytes(destination))) continue;
                AtomicFile(destination, output => output.Write(data, 0, data.Length), true);
            }
        }
    }

    /// <summary>
    /// A null theme means restore. The size is checked only when applying, because restore takes
    /// its size from the backup.
    /// </summary>
    internal void Change(string theme, int size)
    {
        if (theme != null && !Themes.Contains(theme)) throw new ArgumentException("无效的主题。");
        if (theme != null && !Sizes.Contains(size)) throw new ArgumentOutOfRangeException("size", "请选择列表中的指针大小。");
        Directory.CreateDirectory(folder);
        // The lock file is held with FileShare.None for the whole operation, so a concurrent
        // Change fails on opening it instead of interleaving.
        using (new FileStream(Path.Combine(folder, "operation.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
        using (var key = Registry.CurrentUser.OpenSubKey(keyPath, true))
        {
            if (key == null) throw new IOException("无法打开当前用户的鼠标设置。");
            var restoring = theme == null;
            if (restoring && !CanRestore) throw new InvalidOperationException("当前没有可恢复的指针备份。");
            // The current state serves as the rollback point and, on a first apply, as the backup
            // itself.
            var previous = Capture(key);
            previous.Add(CaptureSize(key).Attributes());
            // The backup is created only when none exists, and without replace, so the settings
            // from before the first apply survive later applies.
            if (!restoring) { Extract(theme); if (!CanRestore) AtomicFile(Backup, s => previous.Save(s), false); }
            var original = XElement.Load(Backup);
            // An existing backup without size data is given the sizes captured now, minus a second
            // version attribute, and rewritten.
            if (!restoring && original.Attribute("sizeSaved") == null)
            {
                original.Add(previous.Attributes().Where(a => a.Name != "version"));
                AtomicFile(Backup, s => original.Save(s), true);
            }
            // Restoring reuses the backup's size attributes only if it holds size data. Applying
            // builds them from the chosen size, e.g. 80 gives pixels 80 and step 4.
            var nextSize = restoring
                ? (original.Attribute("sizeSaved") != null ? original : null)
                : new XElement("Size", new XAttribute("pixels", size), new XAttribute("step", size / 16 - 1));
            try
            {
                if (restoring) WriteSnapshot(key, original);
                else
                {
                    foreach (var role in Roles) key.SetValue(role, Target(theme, role), RegistryValueKind.String);
                    key.Flush();
                }
                if (nextSize != null) SetSize(key, nextSize);
                reload();
            }
            catch { WriteSnapshot(key, previous); if (nextSize != null) SetSize(key, previous); reload(); throw; }
            // The backup is removed only after a successful restore, which turns CanRestore off.
            if (restoring) File.Delete(Backup);
        }
    }
}
