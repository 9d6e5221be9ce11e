namespace DrabeNor.Core;

/// <summary>
/// A run of differing lines: Local replaced by Incoming, starting at local line Start (0-based).
/// </summary>
public sealed record DiffBlock(int Start, string[] Local, string[] Incoming);

public static class DocumentDiff
{
    /// <summary>
    /// Line diff of the normalised texts by their longest common subsequence.
    /// </summary>
    public static List<DiffBlock> Calculate(string local, string template)
    {
        var a = Files.Normalize(local).Split('\n');
        var b = Files.Normalize(template).Split('\n');
        // common[i, j] is the length of the longest common subsequence of a[i..] and b[j..].
        var common = new int[a.Length + 1, b.Length + 1];
        for (var i = a.Length - 1; i >= 0; i--)
            for (var j = b.Length - 1; j >= 0; j--)
                common[i, j] = a[i] == b[j] ? common[i + 1, j + 1] + 1 : Math.Max(common[i + 1, j], common[i, j + 1]);
        var blocks = new List<DiffBlock>();
        int x = 0, y = 0;
        bool Same() => x < a.Length && y < b.Length && a[x] == b[y];
        while (x < a.Length || y < b.Length)
        {
            if (Same()) { x++; y++; continue; }
            int startX = x, startY = y;
            while ((x < a.Length || y < b.Length) && !Same())
            {
                if (y == b.Length || x < a.Length && common[x + 1, y] >= common[x, y + 1]) x++;
                else y++;
            }
            blocks.Add(new(startX, a[startX..x], b[startY..y]));
        }
        return blocks;
    }

    /// <summary>
    /// Replaces the block's local lines with its incoming ones; the rest of the text is kept.
    /// </summary>
    public static string Merge(string text, DiffBlock block, string newline)
    {
        var lines = Files.Normalize(text).Split('\n').ToList();
        lines.RemoveRange(block.Start, block.Local.Length);
        lines.InsertRange(block.Start, block.Incoming);
        return string.Join(newline, lines);
    }
}
