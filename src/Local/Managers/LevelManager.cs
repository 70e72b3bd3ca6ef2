/*
 * Cuts shapes out of destructible sprites and restores the listed ones. SyncDestruction loads the
 * stamp texture from Resources by path on every call and cuts it at the given position and scale
 * with zero angle, while ResetRoom restores only the sprites assigned to destructibleObjects.
 */
using UnityEngine;
using Destructible2D;

namespace OverThrust.Local.Managers
{
    public class LevelManager : MonoBehaviour
    {
        [SerializeField] private string stampTexturePath;
        [SerializeField] private D2dDestructibleSprite[] destructibleObjects;

        public void SyncDestruction(Vector2 position, Vector2 scale)
        {
            Texture2D stampTexture = Resources.Load<Texture2D>(stampTexturePath);
            D2dShape shape = new D2dShape(null, stampTexture);
            D2dStamp.All(D2dDestructible.PaintType.Cut, position, scale, 0f, shape, Color.white, -1, null);
        }
        public void ResetRoom()
        {
            // Rebuild each sprite, which regenerates its texture from the original.
            foreach (D2dDestructibleSprite destructibleObject in destructibleObjects)
            {
                destructibleObject.Rebuild();
            }
        }
    }
}
