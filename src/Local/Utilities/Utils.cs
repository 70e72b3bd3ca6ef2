/*
 * Picks a random point inside the bounds of the Area-tagged object's collider that has no
 * non-trigger collider from the Default, Destructible or Indestructible layers within 10 units. It
 * tries up to 20 times and returns the origin if every try is blocked.
 */
using UnityEngine;

namespace OverThrust.Local.Utilities
{

    public static class Utils
    {
        public static Vector3 GetRandomSpawnPosition()
        {
            LayerMask obstructionMask = LayerMask.GetMask("Default", "Destructible", "Indestructible");

            // Get area bounds from "Area" object
            Collider2D areaCollider = GameObject.FindGameObjectWithTag("Area").GetComponent<PolygonCollider2D>();
            // Bounds is the axis-aligned box around the polygon, and both coordinates are drawn
            // from its range.
            Bounds areaBounds = areaCollider.bounds;

            int maxAttempts = 20;
            for (int i = 0; i < maxAttempts; i++)
            {
                float x = UnityEngine.Random.Range(areaBounds.min.x, areaBounds.max.x);
                float y = UnityEngine.Random.Range(areaBounds.min.y, areaBounds.max.y);
                Vector3 candidate = new Vector3(x, y, 0);

                Collider2D[] hits = Physics2D.OverlapCircleAll(candidate, 10f, obstructionMask);

                // If nothing hit OR only triggers, assume clear
                if (System.Array.TrueForAll(hits, hit => hit.isTrigger))
                    return candidate;
            }

            // Fallback: return zero if nothing found
            return Vector3.zero;
        }
    }
}
