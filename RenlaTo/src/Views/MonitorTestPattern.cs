/*
 * Lists five test patterns that take the default underlying values 0 through 4 in declared order.
 */
namespace RenlaTo.Views;
public enum MonitorTestPattern
{
    Pixel,
    Color,
    Brightness,
    Contrast,
    Response
}
