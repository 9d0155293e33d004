/*
 * An InvalidOperationException subtype with a fixed Chinese message and no other state.
 */
namespace ElroNix.Core.Translation;

public sealed class SubtitleCapacityException : InvalidOperationException
{
    public SubtitleCapacityException()
        : base("字幕会话已达到本地容量上限，请停止后重新开始。")
    {
    }
}
