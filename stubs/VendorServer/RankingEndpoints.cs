namespace VendorServer;

internal static class RankingEndpoints
{
    public static void Map(VendorServerHost host)
    {
    }
}
