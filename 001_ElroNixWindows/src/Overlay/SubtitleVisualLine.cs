namespace ElroNix.Windows.Overlay;

sealed record SubtitleVisualLine(string Text,bool IsFinal);
