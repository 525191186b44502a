// Stand-in for the EzComponents plug-in: its typed UnityEvents.
using UnityEngine.Events;

namespace EzComponents
{
    public class IntEvent : UnityEvent<int> { }
    public class BoolEvent : UnityEvent<bool> { }
    public class StringEvent : UnityEvent<string> { }
}
