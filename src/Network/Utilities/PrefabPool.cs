/*
 * Keeps one queue of inactive copies per prefab, keyed by prefab name, so objects are reused
 * instead of made anew. Awake publishes the component through the static Instance and fills every
 * queue. Instantiate takes a copy from the matching queue, or creates a fresh one when that queue
 * is empty or missing. Destroy deactivates an object and returns it to the queue with the same
 * name. The object's name is the only link back to its pool, so renaming a pooled object stops it
 * from being returned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OverThrust.Network.Utilities
{
    public class PrefabPool : MonoBehaviour
    {
        public static PrefabPool Instance;
        public List<PrefabType> prefabTypes;
        private readonly Dictionary<string, Queue<GameObject>> pools = new();

        private void Awake()
        {
            Instance = this;
            InitializePools();
        }

        private void InitializePools()
        {
            foreach (var prefabType in prefabTypes)
            {
                Queue<GameObject> pool = new Queue<GameObject>();
                for (int i = 0; i < prefabType.initialPoolSize; i++)
                {
                    GameObject obj = Instantiate(prefabType.prefab);
                    // Instantiate would add a "(Clone)" suffix to the name, so the prefab name is
                    // set here again; Destroy looks up the pool by this name.
                    obj.name = prefabType.prefab.name;
                    obj.SetActive(false);
                    pool.Enqueue(obj);
                }
                pools[prefabType.prefab.name] = pool;
            }
        }

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            GameObject obj = null;
            // A hit is only possible for names of prefabs listed in prefabTypes, because those are
            // the only keys filled in.
            if (pools.TryGetValue(prefabId, out var pool) && pool.Count > 0)
            {
                obj = pool.Dequeue();
            }
            else
            {
                foreach (var prefabType in prefabTypes)
                {
                    if (prefabType.prefab.name == prefabId)
                    {
                        obj = Instantiate(prefabType.prefab, position, rotation);
                        obj.name = prefabId;
                    }
                }
            }

            if (obj != null)
            {
                obj.transform.position = position;
                obj.transform.rotation = rotation;
                obj.SetActive(true);
            }
            return obj;
        }

        public void Destroy(GameObject gameObject)
        {
            gameObject.SetActive(false);
            // An object whose name has no pool is only deactivated and is not kept anywhere.
            if (pools.TryGetValue(gameObject.name, out var pool))
            {
                pool.Enqueue(gameObject);
            }
        }
        
        [System.Serializable]
        public class PrefabType
        {
            public GameObject prefab;
            public int initialPoolSize;
        }
    }
}
