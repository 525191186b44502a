using UnityEngine;

namespace JallaTra
{
    public class PageData : MonoBehaviour
    {
    }

    /// <summary>
    /// Tracks the scene's page objects through ComponentManager.
    /// </summary>
    public class PageManager : ComponentManager<PageData>
    {
    }
}
