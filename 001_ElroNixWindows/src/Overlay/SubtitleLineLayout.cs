/*
 * Breaks caption text into display lines that fit a pixel width, for the subtitle overlay. Build
 * takes the newest captions, splits each into paragraphs and then into text elements, and finds
 * the longest run that fits by binary search over widths from SubtitleTypography. It then moves
 * that cut back to a legal break, using the punctuation and word-character rules in the private
 * helpers. Only the newest few lines are returned, each with its measured width.
 */
using ElroNix.Core.Translation;
using System.Globalization;
using System.Linq;

namespace ElroNix.Windows.Overlay;

internal static class SubtitleLineLayout
{
    internal static IReadOnlyList<SubtitleVisualLine> Build(
        IReadOnlyList<CaptionEvent> captions,
        double width,
        double fontSize,
        double pixelsPerDip,
        int rows = 3,
        bool source = false)
    {
        // A width of zero or less would let nothing fit, so it is raised to 1.
        width = Math.Max(1, width);
        var lines = new List<SubtitleVisualLine>();
        // The row count is held to 1–6 both here and when trimming the result, so at most that
        // many captions are laid out.
        foreach (var caption in captions.TakeLast(Math.Clamp(rows, 1, 6)))
        {
            // Source text is used only when it is asked for and is not blank. Carriage returns are
            // removed so that a CRLF caption splits on '\n' alone.
            var text = (source && !string.IsNullOrWhiteSpace(caption.SourceText)
                    ? caption.SourceText : caption.Text)
                .Replace("\r", "");
            // Text over 4096 characters keeps only its tail, behind an ellipsis.
            if (text.Length > 4096)
            {
                var starts = StringInfo.ParseCombiningCharacters(text);
                // The tail starts at the first text-element boundary at or after Length-4096, so a
                // surrogate pair or combining sequence is never cut in half.
                var tail = Array.FindIndex(starts, at => at >= text.Length - 4096);
                text = tail < 0 ? "…" : "…" + text[starts[tail]..];
            }
            foreach (var paragraph in text.Split('\n'))
            {
                // Work is done on text elements (grapheme clusters), so a line can never end
                // inside a combined character.
                var starts = StringInfo.ParseCombiningCharacters(paragraph);
                var elements = starts.Select((at, i) => paragraph[at..(i + 1 < starts.Length ? starts[i + 1] : paragraph.Length)]).ToArray();
                var cursor = 0;
                while (cursor < elements.Length)
                {
                    while (cursor < elements.Length && string.IsNullOrWhiteSpace(elements[cursor])) cursor++;
                    if (cursor == elements.Length) break;
                    // Binary search for the largest end in [cursor+1, count] whose run fits the
                    // width. end starts at cursor+1, so one element is always taken, even if it
                    // alone is too wide.
                    var low = cursor + 1;
                    var high = elements.Length;
                    var end = low;
                    while (low <= high)
                    {
                        var mid = low + (high - low) / 2;
                        var candidate = string.Concat(elements[cursor..mid]);
                        var measured = SubtitleTypography.Measure(candidate, fontSize, pixelsPerDip)
                            .WidthIncludingTrailingWhitespace;
                        if (measured <= width) { end = mid; low = mid + 1; }
                        else high = mid - 1;
                    }
                    // A cut before the end of the paragraph must be moved to a legal break.
                    if (end < elements.Length)
                    {
                        // If the cut falls inside a word, move it back to an earlier space. For
                        // "hello world" where "hello wo" fits, end is 8 (between 'o' and 'r'). The
                        // loop finds the space at 5, so the line is "hello" and the next line
                        // starts after that space.
                        if (WordCharacter(elements[end - 1]) && WordCharacter(elements[end]))
                        {
                            for (var candidate = end - 1; candidate > cursor; candidate--)
                                if (string.IsNullOrWhiteSpace(elements[candidate]) && LegalBreak(elements, candidate)) { end = candidate; break; }
                        }
                        var fitted = end;
                        while (end > cursor && !LegalBreak(elements, end)) end--;
                        // If no legal break exists after cursor, go forward from the fitted cut
                        // instead. The line then overflows, but it never breaks an illegal pair.
                        if (end == cursor)
                        {
                            end = fitted;
                            while (end < elements.Length && !LegalBreak(elements, end)) end++;
                        }
                    }
                    // Trailing spaces are trimmed. A run of only whitespace yields no line, but
                    // the cursor still moves past it.
                    var lineText = string.Concat(elements[cursor..end]).TrimEnd();
                    if (lineText.Length > 0) lines.Add(new SubtitleVisualLine(lineText, caption.IsFinal) { CaptureWidth = SubtitleTypography.Measure(lineText, fontSize, pixelsPerDip).WidthIncludingTrailingWhitespace });
                    cursor = end;
                }
            }
        }
        // Lines from all the captions are trimmed again to the newest rows.
        return lines.TakeLast(Math.Clamp(rows, 1, 6)).ToArray();
    }

    // Native punctuation/closing classification: don't start a display line
    // with close/final-quote punctuation.
    internal static bool CannotStartLine(string element)
    {
        var category = CharUnicodeInfo.GetUnicodeCategory(element, 0);
        return category is UnicodeCategory.ClosePunctuation or UnicodeCategory.FinalQuotePunctuation || ",.!?:;，。！？、；：…％‰%℃°".Contains(element, StringComparison.Ordinal);
    }

    /// <summary>
    /// True for opening brackets and opening quotes, which must not end a line.
    /// </summary>
    private static bool CannotEndLine(string element)
    {
        var category = CharUnicodeInfo.GetUnicodeCategory(element, 0);
        return category is UnicodeCategory.OpenPunctuation or UnicodeCategory.InitialQuotePunctuation;
    }

    /// <summary>
    /// Letters and digits below U+0300 only. CJK and other later scripts are not counted, so a
    /// break between two such characters needs no space.
    /// </summary>
    private static bool WordCharacter(string element)
    {
        var character = element.EnumerateRunes().First();
        return character.Value < 0x300 && char.IsLetterOrDigit(element, 0);
    }

    /// <summary>
    /// A break before index at is legal when the next non-space element may start a line and the
    /// previous non-space element may end one. Either side may run off the array, and at may equal
    /// the length.
    /// </summary>
    private static bool LegalBreak(string[] elements, int at)
    {
        var nextMaterial = at;
        while (nextMaterial < elements.Length && string.IsNullOrWhiteSpace(elements[nextMaterial])) nextMaterial++;
        var previousMaterial = at - 1;
        while (previousMaterial >= 0 && string.IsNullOrWhiteSpace(elements[previousMaterial])) previousMaterial--;
        return (nextMaterial == elements.Length || !CannotStartLine(elements[nextMaterial])) &&
               (previousMaterial < 0 || !CannotEndLine(elements[previousMaterial]));
    }
}
