using UnityEngine;

namespace JallaTra
{
    public class InfoPointData : MonoBehaviour
    {
    }

    /// <summary>
    /// Tracks the scene's info point objects through ComponentManager.
    /// </summary>
    public class InfoPointManager : ComponentManager<InfoPointData>
    {
    }
}
