namespace ElroNix.Core.Presentation;

/// <summary>Size of the status light in DIPs: 44 x 20 at 100 %, scaled by the chosen size.</summary>
public static class FutureLightLayout
{
    private static readonly int[] Sizes = [100, 125, 150];

    public static int Normalize(int percent) => Sizes.MinBy(size => Math.Abs(size - percent));

    public static double Width(int percent) => 44 * Normalize(percent) / 100.0;

    public static double Height(int percent) => 20 * Normalize(percent) / 100.0;
}
