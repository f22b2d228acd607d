namespace VendorServer;

internal static class NetworkTestEndpoints
{
    public static void Map(VendorServerHost host)
    {
    }
}
