/*
 * Bundles the three numbers an explosion uses, its radius, peak damage and push force, as one
 * serializable value.
 */
namespace OverThrust.Network.Utilities
{
    [System.Serializable]
    public struct ExplosionData
    {
        public float Radius;
        public float MaxDamage;
        public float ExplosionForce;

        public ExplosionData(float radius, float maxDamage, float explosionForce)
        {
            Radius = radius;
            MaxDamage = maxDamage;
            ExplosionForce = explosionForce;
        }
    }
}
