using UnityEngine;

namespace JallaTra
{
    public class RoamingServiceData : MonoBehaviour
    {
    }

    /// <summary>
    /// Tracks the scene's roaming service objects through ComponentManager.
    /// </summary>
    public class RoamingServiceManager : ComponentManager<RoamingServiceData>
    {
    }
}
