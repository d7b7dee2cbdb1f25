/*
 * Two ways a value can be displayed: as a percent or flat.
 */
namespace ProgressivePowers.Modules;

internal enum ValueDisplay
{
    Percent,
    Flat
}
