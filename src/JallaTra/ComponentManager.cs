using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace JallaTra
{
    /// <summary>
    /// Tracks the scene's T components, each on its own GameObject. The last manager of a T to
    /// awake is Instance.
    /// </summary>
    public class ComponentManager<T> : MonoBehaviour where T : Component
    {
        public static ComponentManager<T> Instance { get; private set; }

        private readonly List<T> components = new List<T>();

        public ReadOnlyCollection<T> Components
        {
            get { return components.AsReadOnly(); }
        }

        protected virtual void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// A new or loaded project starts without the old project's components.
        /// </summary>
        void Start()
        {
            Singleton<StudioDataManager>.Instance.ClearingProject.AddListener(Clear);
        }

        /// <summary>
        /// Adds a new GameObject, named after T, that holds a new T.
        /// </summary>
        public T Create()
        {
            var component = new GameObject(typeof(T).Name).AddComponent<T>();
            components.Add(component);
            return component;
        }

        /// <summary>
        /// Destroys the GameObject of every tracked component and forgets them.
        /// </summary>
        public void Clear()
        {
            foreach (var component in components)
                Destroy(component.gameObject);
            components.Clear();
        }
    }
}
