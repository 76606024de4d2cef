/*
 * Pairs a page mode with its list of first-to-last page ranges.
 */
namespace ValroNor;

internal sealed record PageChoice(PageMode Mode, List<(int First, int Last)> Ranges);
