/*
 * Turns a local text, a template text and their diff blocks into a flat list of rows for a
 * side-by-side view. Both texts are normalized and split into lines, and two shared cursors, i on
 * the local side and j on the template side, walk them in step. Unchanged lines before each block
 * become paired context rows. Each block then gets a heading row, followed by rows pairing its
 * local and incoming lines.
 */
using DrabeNor.Core;

namespace DrabeNor.Desktop;

public static class DiffPresentation
{
    public static IReadOnlyList<DiffDisplayRow> Build(string local, string template, IReadOnlyList<DiffBlock> blocks)
    {
        var left = Files.Normalize(local).Split('\n');
        var right = Files.Normalize(template).Split('\n');
        var rows = new List<DiffDisplayRow>();
        int i = 0, j = 0;
        // Pairs left[i] with right[j], shows both as 1-based numbers, then advances both cursors;
        // block.Start is compared against i, so it is a local-side index.
        void Context()
        {
            rows.Add(new DiffDisplayRow
            {
                LeftNumber = (i + 1).ToString(),
                RightNumber = (j + 1).ToString(),
                LeftText = left[i++],
                RightText = right[j++]
            });
        }

        int count = 0;
        foreach (var block in blocks)
        {
            while (i < block.Start) Context();
            // The heading is added before the block's lines are consumed, so it shows the 1-based
            // number of the next line on each side.
            rows.Add(new DiffDisplayRow
            {
                Block = block,
                Heading = $"差异 {++count}  ·  当前第 {i + 1} 行 / 模板第 {j + 1} 行"
            });

            // Runs to the longer side and blanks the shorter one; for example, 3 local and 1
            // incoming lines give 3 rows, with rows 2 and 3 right-missing, so i moves by 3 and j
            // by 1.
            for (int row = 0; row < Math.Max(block.Local.Length, block.Incoming.Length); row++)
            {
                var hasLocal = row < block.Local.Length;
                var hasIncoming = row < block.Incoming.Length;
                rows.Add(new DiffDisplayRow
                {
                    LeftNumber = hasLocal ? (++i).ToString() : "",
                    RightNumber = hasIncoming ? (++j).ToString() : "",
                    LeftText = hasLocal ? block.Local[row] : "",
                    RightText = hasIncoming ? block.Incoming[row] : "",
                    Removed = hasLocal,
                    Added = hasIncoming,
                    LeftMissing = !hasLocal,
                    RightMissing = !hasIncoming
                });
            }
        }

        while (i < left.Length && j < right.Length) Context();
        return rows;
    }
}
