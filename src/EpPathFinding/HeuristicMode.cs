/*
 * Heuristic choices for path distance, and a delegate that scores integer offsets as a float.
 */
namespace EpPathFinding
{
   
    public enum HeuristicMode { MANHATTAN, EUCLIDEAN, CHEBYSHEV };

    public delegate float HeuristicDelegate(int iDx, int iDy);
}
