/*
 * Three-state Christmas mode, where Auto is the zero default value.
 */
namespace HolidayShared;

internal enum ChristmasMode
{
    Auto = 0,
    On = 1,
    Off = 2,
}
