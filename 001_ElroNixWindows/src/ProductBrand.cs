/*
 * Supplies the window icon, loaded once from an embedded pack resource and frozen so the one
 * shared instance cannot change, and the app version trimmed to three parts.
 */
namespace ElroNix.Windows;

internal static class ProductBrand
{
    internal static System.Windows.Media.Imaging.BitmapFrame WindowIcon { get; } = CreateIcon();
    internal static string Version => typeof(App).Assembly.GetName().Version!.ToString(3);
    private static System.Windows.Media.Imaging.BitmapFrame CreateIcon()
    {
        var icon = System.Windows.Media.Imaging.BitmapFrame.Create(new System.Uri("pack://application:,,,/ElroNix.Windows;component/Assets/ElroNix.ico"));
        icon.Freeze();
        return icon;
    }
}
