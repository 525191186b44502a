/*
 * Base component exposing, through Instance, the first instance of T to run Awake while none is
 * registered. A later instance only logs an error and is not registered, and destroying the
 * registered one clears Instance. Subclasses overriding Awake or OnDestroy must call the base
 * method to keep this bookkeeping.
 */
using UnityEngine;

namespace JallaTra
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T instance;
        public static T Instance
        {
            get
            {
                return instance;
            }
        }
        public static bool IsInitialized
        {
            get { return instance != null; }
        }

        protected virtual void Awake()
        {
            if (instance != null)
            {
                Debug.LogErrorFormat("Trying to instantiate a second instance of singleton class {0}", GetType().Name);
            }
            else
            {
                instance = (T)this;
            }
        }
        protected virtual void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
