/*
 * Counts a distance as too close only when strictly below the minimum, so an exactly equal
 * distance passes.
 */
namespace BririVel
{
    public static class WarehouseDistancePolicy
    {
        public static bool IsTooClose(float distance, float minimum)
        {
            return distance < minimum;
        }
    }
}
