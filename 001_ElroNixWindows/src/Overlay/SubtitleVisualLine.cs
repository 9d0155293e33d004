using System.Globalization;

namespace ElroNix.Windows.Overlay;

sealed record SubtitleVisualLine(string Text,bool IsFinal)
{
    /// <summary>The line's width in DIPs as measured when it was laid out.</summary>
    internal double CaptureWidth{get;init;}
    /// <summary>The line's visible text elements (grapheme clusters), spaces left out.</summary>
    internal IReadOnlyList<string> Runs{get{var runs=new List<string>();var e=StringInfo.GetTextElementEnumerator(Text);while(e.MoveNext())if(!string.IsNullOrWhiteSpace(e.GetTextElement()))runs.Add(e.GetTextElement());return runs;}}
}
