using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace JallaTra
{
    /// <summary>
    /// The project's scene objects, in the order they were added. Adding and removing raise the
    /// static events, so listeners such as timeline recorders stay in step.
    /// </summary>
    public class SceneObjectsManager : Singleton<SceneObjectsManager>
    {
        public static event Action<ObjectData> ObjectDataAdded;
        public static event Action<ObjectData> ObjectDataRemoved;

        private readonly List<ObjectData> objects = new List<ObjectData>();

        public ReadOnlyCollection<ObjectData> Objects
        {
            get { return objects.AsReadOnly(); }
        }

        public void Add(ObjectData obj)
        {
            objects.Add(obj);
            ObjectDataAdded?.Invoke(obj);
        }

        /// <summary>
        /// Only an object that was added raises ObjectDataRemoved. The object itself is kept.
        /// </summary>
        public void Remove(ObjectData obj)
        {
            if (objects.Remove(obj))
                ObjectDataRemoved?.Invoke(obj);
        }

        /// <summary>
        /// Removes every object, last first, and destroys its GameObject.
        /// </summary>
        public void Clear()
        {
            while (objects.Count > 0)
            {
                var obj = objects[objects.Count - 1];
                Remove(obj);
                Destroy(obj.gameObject);
            }
        }
    }
}
