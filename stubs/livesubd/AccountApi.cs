// Part of the stand-in for the local mock service (see Program.cs). SKELETON: endpoints to be written.
namespace LiveSubd;

public static class AccountApi
{
    public static void Map(WebApplication app) { }
}
