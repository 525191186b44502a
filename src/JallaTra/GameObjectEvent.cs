/*
 * Serializable UnityEvent with a GameObject argument, editable in the inspector.
 */
using UnityEngine;
using UnityEngine.Events;

namespace JallaTra
{
    [System.Serializable]
    public class GameObjectEvent : UnityEvent<GameObject>
    {
    }
}
