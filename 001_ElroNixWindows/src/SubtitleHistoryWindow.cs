/*
 * Shows the saved subtitle sessions of a SubtitleSessionLibrary, with a session list on the left
 * and the title, a summary line, the exported text and the record actions on the right. Reload
 * binds the list to the library and chooses a selection. A selection change or a click on the
 * timestamp box calls Present, which fills the right side from the selected session. Refresh and
 * rename flush the library before reloading. Rename, copy, export and delete report their caught
 * failures in the summary line.
 */
using System.Linq;
using ElroNix.Core.Presentation;
using ElroNix.Windows.Overlay;

namespace ElroNix.Windows;

internal sealed class SubtitleHistoryWindow : System.Windows.Window
{
    private readonly SubtitleSessionLibrary _library;
    /// <summary>
    /// Each list row shows the session's Title.
    /// </summary>
    private readonly System.Windows.Controls.ListBox _list = new() { DisplayMemberPath = nameof(SavedSubtitleSession.Title), MinWidth = 170 };
    private readonly System.Windows.Controls.TextBox _text = new()
    {
        IsReadOnly = true,
        TextWrapping = System.Windows.TextWrapping.Wrap,
        AcceptsReturn = true,
        VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
        FontSize = 16,
        Padding = new System.Windows.Thickness(10),
        VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
        Margin = new System.Windows.Thickness(0, 10, 0, 10)
    };
    private readonly System.Windows.Controls.TextBox _title = new() { MaxLength = 120 };
    private readonly System.Windows.Controls.TextBlock _info = new() { FontSize = 11 };
    private readonly System.Windows.Controls.CheckBox _timestamps = new() { Content = "时间戳", IsChecked = true, Margin = new System.Windows.Thickness(0, 0, 12, 0) };
    private readonly System.Windows.Controls.Button _delete = new() { Content = "删除…" };
    /// <summary>
    /// Save title, copy, export and delete, so that Reload and Present can switch them on or off
    /// together.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Windows.Controls.Button> _recordActions = new();
    internal bool BodyTopAligned => _text.VerticalContentAlignment == System.Windows.VerticalAlignment.Top;
    internal string Summary => _info.Text;
    internal bool RecordActionsEnabled => _recordActions.All(action => action.IsEnabled);
    /// <summary>
    /// This is null when nothing is selected, and every action handler returns early in that case.
    /// </summary>
    private SavedSubtitleSession? Selected => _list.SelectedItem as SavedSubtitleSession;
    internal SubtitleHistoryWindow(SubtitleSessionLibrary library, bool privateBackend = false)
    {
        _library = library;
        FontFamily = SubtitleTypography.Family;
        // The flag changes only the window title.
        Title = privateBackend ? "本机字幕库 · 私有后台" : "本机字幕库 · 本地模拟";
        Icon = ProductBrand.WindowIcon; Width = 720; Height = 490; MinWidth = 560; MinHeight = 340;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["WindowSurface"];

        var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(16) };
        // The list gets a fixed 185-pixel column, and the second column takes the remaining width.
        grid.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(185) });
        grid.ColumnDefinitions.Add(new());
        var left = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 14, 0) };
        var refresh = new System.Windows.Controls.Button { Content = "刷新记录", Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        System.Windows.Controls.DockPanel.SetDock(refresh, System.Windows.Controls.Dock.Top);
        // The list is added after the dock-top button, so it fills the rest of the panel.
        left.Children.Add(refresh); left.Children.Add(_list); grid.Children.Add(left);

        var right = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.Grid.SetColumn(right, 1); grid.Children.Add(right);
        var titleRow = new System.Windows.Controls.StackPanel();
        var saveTitle = new System.Windows.Controls.Button { Content = "保存标题", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 6, 0, 8) };
        titleRow.Children.Add(_title); titleRow.Children.Add(saveTitle); titleRow.Children.Add(_info);
        System.Windows.Controls.DockPanel.SetDock(titleRow, System.Windows.Controls.Dock.Top);
        right.Children.Add(titleRow);
        var actions = new System.Windows.Controls.WrapPanel();
        var copy = new System.Windows.Controls.Button { Content = "复制" };
        var export = new System.Windows.Controls.Button { Content = "导出 TXT…" };
        _recordActions.AddRange([saveTitle, copy, export, _delete]);
        actions.Children.Add(_timestamps); actions.Children.Add(copy); actions.Children.Add(export); actions.Children.Add(_delete);
        System.Windows.Controls.DockPanel.SetDock(actions, System.Windows.Controls.Dock.Bottom);
        // The text box is added last, so it fills the space between the title row and the bottom
        // action bar.
        right.Children.Add(actions); right.Children.Add(_text);
        Content = grid;

        _list.SelectionChanged += (_, _) => Present(); _timestamps.Click += (_, _) => Present();
        // Pending writes are flushed first, and the current session stays selected if it still
        // exists.
        refresh.Click += async (_, _) => { await _library.FlushAsync(); Reload(Selected?.Id); };
        saveTitle.Click += async (_, _) => { var session = Selected; if (session is null) return;
            // Rename throws ArgumentException for a title it rejects. The exception is shown as a
            // length hint and nothing is reloaded.
            try { _library.Rename(session.Id, _title.Text); await _library.FlushAsync(); Reload(session.Id); }
            catch (System.ArgumentException) { _info.Text = "标题需要 1–120 个字符。"; }
        };
        // The clipboard can throw COMException while another process holds it, so the error is
        // shown rather than raised.
        copy.Click += (_, _) => { if (Selected is { } session) try { System.Windows.Clipboard.SetText(session.Export(_timestamps.IsChecked == true)); } catch (System.Runtime.InteropServices.COMException) { _info.Text = "剪贴板忙，请稍后重试。"; } };
        // Each invalid file-name character is replaced, so the title "a/b:c" suggests "a_b_c.txt".
        // The file is written as UTF-8 without a BOM.
        export.Click += (_, _) => { if (Selected is not { } session) return; var f = new Microsoft.Win32.SaveFileDialog { Filter = "文本文件|*.txt", FileName = new string(session.Title.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".txt" }; if (f.ShowDialog(this) == true) try { System.IO.File.WriteAllText(f.FileName, session.Export(_timestamps.IsChecked == true), new System.Text.UTF8Encoding(false)); } catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { _info.Text = "导出失败，请检查目标文件权限。"; } };
        // The dialog defaults to No. After a delete, Reload(null) falls back to the first
        // remaining session.
        _delete.Click += async (_, _) => { if (Selected is { } session && System.Windows.MessageBox.Show(this, "删除这份本机字幕记录？此操作无法撤销。", "确认删除", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes) try { await _library.DeleteAsync(session.Id); Reload(null); } catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or System.InvalidOperationException) { _info.Text = "记录未删除，请先停止字幕并检查文件权限。"; } };
        Reload(null);
    }
    /// <summary>
    /// The session with the given id is selected, or else the first session. With a null id, no
    /// session matches, so the first one is chosen. An empty library disables every control and
    /// shows the library's Message when one is set.
    /// </summary>
    private void Reload(System.Guid? id) { _list.ItemsSource = _library.Sessions; _list.SelectedItem = _library.Sessions.FirstOrDefault(s => s.Id == id) ?? _library.Sessions.FirstOrDefault(); if (_list.SelectedItem is null) { _title.IsEnabled = _timestamps.IsEnabled = false; foreach (var action in _recordActions) action.IsEnabled = false; _title.Text = ""; _text.Text = "尚无本机字幕记录。"; _info.Text = _library.Message ?? "手动开始后自动保存，重連继续同一记录。"; } }
    /// <summary>
    /// All actions are enabled first, and then delete is disabled again for the session whose id is
    /// ActiveId. A non-null library Message replaces the summary. For example, "en" to "zh-CN" with
    /// 12 entries and outcome "finished" gives "英语 → 简体中文 · 12 条 · 已完成".
    /// </summary>
    private void Present() { var s = Selected; if (s is null) return; _title.IsEnabled = _timestamps.IsEnabled = true; foreach (var action in _recordActions) action.IsEnabled = true; _title.Text = s.Title; _text.Text = s.Export(_timestamps.IsChecked == true); _info.Text = _library.Message ?? $"{LanguageLabel(s.SourceLanguage)} → {LanguageLabel(s.TargetLanguage)} · {s.Entries.Count} 条 · {OutcomeLabel(s.Outcome)}"; _delete.IsEnabled = _library.ActiveId != s.Id; }
    /// <summary>
    /// Codes that are not listed are shown as they are, so "nl" stays "nl".
    /// </summary>
    private static string LanguageLabel(string code) => code switch
    {
        "auto" => "自动识别",
        "en" => "英语",
        "zh" or "zh-CN" => "简体中文",
        "zh-TW" => "繁体中文",
        "ja" => "日语",
        "ko" => "韩语",
        "fr" => "法语",
        "de" => "德语",
        "es" => "西班牙语",
        "ru" => "俄语",
        "it" => "意大利语",
        "pt" => "葡萄牙语",
        _ => code
    };
    /// <summary>
    /// Any outcome string that is not one of the three known ones gets the in-progress label.
    /// </summary>
    private static string OutcomeLabel(string outcome) => outcome switch { "finished" => "已完成", "failed" => "未完成", "interrupted" => "已中断", _ => "进行中" };
}
