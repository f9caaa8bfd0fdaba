/*
 * Picks one of two drain design fits: LinearFit (0) or BestFit (1).
 */
namespace JdEicHelpers
{
    public enum DrainDesignType
    {
        LinearFit,
        BestFit,
    }
}
