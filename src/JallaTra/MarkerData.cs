using UnityEngine;

namespace JallaTra
{
    public class MarkerData : MonoBehaviour
    {
    }

    /// <summary>
    /// Tracks the scene's marker objects through ComponentManager.
    /// </summary>
    public class MarkerManager : ComponentManager<MarkerData>
    {
    }
}
