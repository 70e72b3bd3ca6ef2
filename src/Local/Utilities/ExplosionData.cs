/*
 * Serializable value bundle of an explosion's radius, peak damage and push force; it can be edited
 * in the Unity inspector and is copied when passed.
 */
using UnityEngine;

namespace OverThrust.Local.Utilities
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
