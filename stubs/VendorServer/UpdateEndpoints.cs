namespace VendorServer;

internal static class UpdateEndpoints
{
    public static void Map(VendorServerHost host)
    {
    }
}
