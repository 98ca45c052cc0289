/*
 * A two-state switch: Off has value 0, On has value 1.
 */
namespace Fermenting.Utils
{
    public enum Toggle
    {
        Off = 0,
        On = 1
    }
}
