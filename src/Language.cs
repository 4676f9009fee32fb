/*
 * Supplies the user-facing text of a cursor theme tool in Chinese, English or Esperanto, chosen by
 * a two-letter code. A Language keeps one index into the parallel Options and Codes arrays, and
 * each string is chosen by Pick with that index. Error translates exception messages that begin
 * with known Chinese wording.
 */
using System;
using System.Globalization;
using System.Reflection;

[assembly: AssemblyVersion("1.2.0.0")]

internal sealed class Language {
    internal static readonly string[] Options = { "中文", "English", "Esperanto" };
    internal static readonly string[] Codes = { "zh", "en", "eo" };
    internal readonly int Index;
    /// <summary>
    /// An unknown or null code makes IndexOf return -1, which Math.Max lifts to 0, so Chinese is
    /// the fallback and Index stays within 0 to 2.
    /// </summary>
    internal Language(string code) { Index = Math.Max(0, Array.IndexOf(Codes, code)); }
    /// <summary>
    /// Any index other than 0 or 1 yields the Esperanto text.
    /// </summary>
    internal string Pick(string zh, string en, string eo) { return Index == 0 ? zh : (Index == 1 ? en : eo); }
    internal string Title { get { return Pick("奶蛙与 Menta 指针", "Milky Frog & Menta Cursors",
        "Kursoroj de Lakta Rano kaj Menta"); } }
    internal string[] Themes() { return new[] { Pick("奶蛙", "Milky Frog", "Lakta Rano"),
        Pick("奶粉", "Pink Frog", "Rozkolora Rano"), Pick("世界语旗奶蛙", "Esperanto Flag Frog", "Rano kun Esperanto-flago"),
        "Menta" }; }
    internal string[] Roles() { return new[] { Pick("正常选择", "Normal select", "Normala elekto"),
        Pick("文字输入", "Text select", "Tekstelekto"), Pick("链接选择", "Link select", "Ligelekto"),
        Pick("不可用", "Unavailable", "Nedisponebla"), Pick("忙碌等待", "Busy", "Okupata"),
        Pick("移动", "Move", "Movado"), Pick("左右调整", "Horizontal resize", "Horizontala regrandigo"),
        Pick("上下调整", "Vertical resize", "Vertikala regrandigo") }; }
    internal string Size(int px) {
        // The scale is relative to 32 px: 48 gives "1.5" and 64 gives "2", because "0.#" drops a
        // zero fraction. Invariant culture keeps the decimal point, so Esperanto can then swap it
        // for a comma ("1,5×").
        string scale = (px / 32.0).ToString("0.#", CultureInfo.InvariantCulture);
        return px + " px · " + Pick(scale + " 倍", scale + "×", scale.Replace('.', ',') + "×");
    }
    internal string Error(Exception error) {
        string message = error.Message;
        string[][] prefixes = {
            new[] { "Windows 未能重新加载指针。", "Windows could not reload the cursors.", "Vindozo ne povis reŝargi la kursorojn." },
            new[] { "Windows 未能更新指针大小。", "Windows could not resize the cursors.", "Vindozo ne povis regrandigi la kursorojn." },
            new[] { "无法备份指针尺寸设置：", "Could not back up the cursor size setting: ", "Ne eblis savkopii la agordon de la kursora grando: " },
            new[] { "缺少内嵌资源 ", "Missing embedded resource: ", "Mankas enkonstruita rimedo: " },
            new[] { "指针设置含有无法识别的数据类型：", "Unknown cursor setting type: ", "Nekonata datumtipo en kursora agordo: " },
            new[] { "指针备份不完整。", "The cursor backup is incomplete.", "La savkopio de la kursoroj estas nekompleta." },
            new[] { "指针备份类型错误。", "The cursor backup has an invalid data type.", "La savkopio de la kursoroj enhavas nevalidan datumtipon." },
            new[] { "无效的主题。", "Invalid theme.", "Nevalida etoso." },
            new[] { "请选择列表中的指针大小。", "Choose a cursor size from the list.", "Elektu kursoran grandon el la listo." },
            new[] { "无法打开当前用户的鼠标设置。", "Could not open your mouse settings.", "Ne eblis malfermi viajn musagordojn." },
            new[] { "当前没有可恢复的指针备份。", "There is no cursor backup to restore.", "Mankas savkopio por restarigi la kursorojn." } };
        // The first row whose Chinese prefix opens the message wins. Only that prefix is replaced,
        // so any detail after it stays as written. A message with no match comes back unchanged.
        foreach (string[] item in prefixes) {
            if (!message.StartsWith(item[0], StringComparison.Ordinal)) continue;
            return item[Index] + message.Substring(item[0].Length);
        }
        return message;
    }
}
