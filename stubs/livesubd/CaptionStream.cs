// Part of the stand-in for the local mock service (see Program.cs). SKELETON: endpoint to be written.
namespace LiveSubd;

public static class CaptionStream
{
    public static void Map(WebApplication app) { }
}
