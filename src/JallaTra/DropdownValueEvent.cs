/*
 * Raises a serializable int UnityEvent with a Dropdown's selected index when Invoke runs,
 * including from the inspector context menu; without a dropdown nothing fires.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace JallaTra
{
    public class DropdownValueEvent : MonoBehaviour
    {
        [SerializeField]
        protected Dropdown dropdown;
        [SerializeField]
        protected IntEvent intEvent;

        [ContextMenu("Invoke")]
        public void Invoke()
        {
            if (dropdown)
            {
                intEvent.Invoke(dropdown.value);
            }
        }
    }

    [System.Serializable]
    public class IntEvent : UnityEvent<int> { }
}
