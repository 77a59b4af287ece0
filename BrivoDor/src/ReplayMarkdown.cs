/*
 * Splits AI-generated minutes into blocks (headings up to level three, bullet and numbered lists,
 * pipe tables and paragraphs), and splits a block's text into plain, bold and inline-code runs.
 * Parse walks the lines once. Blank lines, tables and headings close any open paragraph and list,
 * consecutive list lines of the same kind join one list, and other lines collect into a paragraph
 * joined with newlines. Inlines scans characters and emits a bold or code run only when a matching
 * closing marker exists; otherwise the markers stay as literal text. MdBlock carries fields for
 * every kind, and Kind decides which ones are filled.
 */
namespace BrivoDor;

/// <summary>Markdown 的块(标题 / 列表 / 段落 / 表格)。</summary>
public sealed class MdBlock
{
    public MdBlockKind Kind;
    /// <summary>
    /// Heading depth from 1 to 3; set only for heading blocks.
    /// </summary>
    public int Level;
    /// <summary>
    /// True for numbered lists. A switch between bullet and numbered lines starts a new list block.
    /// </summary>
    public bool Ordered;
    public string Text = "";
    /// <summary>
    /// List item text with its marker removed; numbered items lose their original number.
    /// </summary>
    public List<string> Items = new();

    /// <summary>表格行:第一行当表头。</summary>
    public List<List<string>> Rows = new();
}

/// <summary>行内的一段文字。</summary>
public sealed class MdRun
{
    /// <summary>
    /// Inlines never sets both flags on one run; a run with neither flag is plain text.
    /// </summary>
    public bool Bold;
    public bool Code;
    public string Text = "";
}

/// <summary>
/// AI 纪要的最小 Markdown 子集解析。
///
/// 样式不做,但**结构不能丢**:标题、列表、表格、段落分成块,行内只认加粗与行内代码,
/// 其余一律原样。
/// </summary>
public static class ReplayMarkdown
{
    /// <summary>把 Markdown 切成块。空输入 → 空列表(调用方再显示空态文案)。</summary>
    public static List<MdBlock> Parse(string md)
    {
        var blocks = new List<MdBlock>();
        // CRLF and bare CR are both turned into \n so all input splits the same way.
        var normalized = (md ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (normalized.Length == 0) return blocks;

        var paragraph = new List<string>();
        void FlushParagraph()
        {
            if (paragraph.Count > 0)
            {
                blocks.Add(new MdBlock { Kind = MdBlockKind.Paragraph, Text = string.Join("\n", paragraph) });
                paragraph.Clear();
            }
        }
        // Refers to the list block already added to blocks, so later items are appended in place;
        // null means the next list line starts a new block.
        MdBlock? list = null; // 当前积攒中的列表块

        var lines = normalized.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0)
            {
                FlushParagraph();
                list = null;
                continue;
            }
            // 表格:`|` 开头的连续行
            if (line[0] == '|')
            {
                FlushParagraph();
                list = null;
                var rowLines = new List<string>();
                // Gathers every consecutive pipe-led line, advancing the outer loop index i as it
                // goes.
                while (i < lines.Length && lines[i].Trim().StartsWith("|", StringComparison.Ordinal))
                    rowLines.Add(lines[i++].Trim());
                // Steps back one because the for-loop increments i again; without this, the first
                // line after the table would be skipped.
                i--;
                // 分隔行(`|---|---|`)不进表格
                var rows = rowLines.FindAll(row => !IsTableSeparator(row));
                // A table made only of separator rows adds no block.
                if (rows.Count > 0)
                    blocks.Add(new MdBlock
                    {
                        Kind = MdBlockKind.Table,
                        Rows = rows.ConvertAll(TableCells),
                    });
                continue;
            }
            if (TryHeading(line, out var level, out var headingText))
            {
                FlushParagraph();
                list = null;
                blocks.Add(new MdBlock { Kind = MdBlockKind.Heading, Level = level, Text = headingText });
                continue;
            }
            if (IsBullet(line, out var bulletText))
            {
                FlushParagraph();
                // A new bullet list starts when none is open or the open one is numbered; e.g. "1.
                // a" then "- b" gives two list blocks.
                if (list is null || list.Ordered)
                {
                    list = new MdBlock { Kind = MdBlockKind.List, Ordered = false };
                    blocks.Add(list);
                }
                list.Items.Add(bulletText);
                continue;
            }
            if (IsOrdered(line, out var orderedText))
            {
                FlushParagraph();
                if (list is null || !list.Ordered)
                {
                    list = new MdBlock { Kind = MdBlockKind.List, Ordered = true };
                    blocks.Add(list);
                }
                list.Items.Add(orderedText);
                continue;
            }
            // A plain text line ends any open list, so a list item after it starts a fresh list
            // block.
            list = null;
            paragraph.Add(line);
        }
        FlushParagraph();
        return blocks;
    }

    /// <summary>
    /// 行内的 **加粗** 与 `行内代码`。
    ///
    /// 字面 `**` 一律原样保留,绝不静默吞字符。未闭合的加粗也原样保留。
    /// </summary>
    public static List<MdRun> Inlines(string text)
    {
        var runs = new List<MdRun>();
        var source = text ?? "";
        if (source.Length == 0) return runs;
        var buffer = new System.Text.StringBuilder();
        void Flush()
        {
            if (buffer.Length > 0)
            {
                runs.Add(new MdRun { Text = buffer.ToString() });
                buffer.Clear();
            }
        }

        var i = 0;
        while (i < source.Length)
        {
            // 行内代码
            if (source[i] == '`')
            {
                // A backtick with no closing one, or an empty pair, falls through and is kept as a
                // literal character.
                var end = source.IndexOf('`', i + 1);
                if (end > i + 1)
                {
                    Flush();
                    runs.Add(new MdRun { Code = true, Text = source[(i + 1)..end] });
                    i = end + 1;
                    continue;
                }
            }
            // 加粗:`**xxx**` 或 `__xxx__`
            if (i + 1 < source.Length && (
                    (source[i] == '*' && source[i + 1] == '*') ||
                    (source[i] == '_' && source[i + 1] == '_')))
            {
                var marker = source.Substring(i, 2);
                var end = source.IndexOf(marker, i + 2, StringComparison.Ordinal);
                // At least one character must sit between the markers, so "****" or an unclosed
                // "**x" stays literal. Bold content is not parsed again, so backticks inside it
                // remain raw text.
                if (end > i + 2)
                {
                    Flush();
                    runs.Add(new MdRun { Bold = true, Text = source[(i + 2)..end] });
                    i = end + 2;
                    continue;
                }
            }
            buffer.Append(source[i]);
            i++;
        }
        Flush();
        return runs;
    }

    /// <summary>
    /// Accepts one to three leading # followed by a space and non-empty text; "#### x" fails
    /// because the fourth character is # rather than a space, so that line becomes paragraph text.
    /// </summary>
    private static bool TryHeading(string line, out int level, out string text)
    {
        level = 0;
        text = "";
        while (level < line.Length && level < 3 && line[level] == '#') level++;
        if (level == 0 || line.Length <= level || line[level] != ' ') return false;
        text = line[(level + 1)..].Trim();
        return text.Length > 0;
    }

    private static bool IsBullet(string line, out string text)
    {
        text = "";
        // Needs a -, * or + followed by a space, so "**bold**" at line start is not taken as a
        // bullet; a lone "-" (lines are already trimmed) also fails and stays paragraph text.
        if (line.Length < 2 || line[0] is not ('-' or '*' or '+') || line[1] != ' ') return false;
        text = line[2..].Trim();
        return true;
    }

    private static bool IsOrdered(string line, out string text)
    {
        text = "";
        var digits = 0;
        while (digits < line.Length && char.IsDigit(line[digits])) digits++;
        // Needs digits, then . or ), then a space and more text; e.g. "12) item" yields "item",
        // while "1." alone fails.
        if (digits == 0 || digits + 1 >= line.Length || line[digits] is not ('.' or ')') || line[digits + 1] != ' ')
            return false;
        text = line[(digits + 2)..].Trim();
        return true;
    }

    /// <summary>`|---|---|`、`|:--|--:|` 这类分隔行。</summary>
    private static bool IsTableSeparator(string row)
    {
        var trimmed = row.Trim();
        // The leading pipe is removed only when at least two characters remain, so a lone "|" ends
        // up empty and is not treated as a separator.
        if (trimmed.Length >= 2 && trimmed[0] == '|') trimmed = trimmed[1..];
        if (trimmed.Length > 0 && trimmed[^1] == '|') trimmed = trimmed[..^1];
        if (trimmed.Length == 0) return false;
        foreach (var c in trimmed)
            if (c is not ('-' or ':' or '|' or ' ' or '\t')) return false;
        return true;
    }

    private static List<string> TableCells(string row)
    {
        var trimmed = row.Trim();
        if (trimmed.StartsWith("|", StringComparison.Ordinal)) trimmed = trimmed[1..];
        if (trimmed.EndsWith("|", StringComparison.Ordinal)) trimmed = trimmed[..^1];
        // Inner pipes split cells with no escape handling, so rows may differ in cell count.
        return trimmed.Split('|').Select(cell => cell.Trim()).ToList();
    }
}

/// <summary>
/// Block categories for parsed markdown; list blocks cover both ordered and unordered lists.
/// </summary>
public enum MdBlockKind
{
    /// <summary>Heading 1..6。</summary>
    Heading,
    /// <summary>一段正文。</summary>
    Paragraph,
    /// <summary>无序 / 有序列表。</summary>
    List,
    /// <summary>表格。</summary>
    Table,
}
