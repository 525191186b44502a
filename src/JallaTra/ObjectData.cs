using UnityEngine;

namespace JallaTra
{
    /// <summary>
    /// Marks one scene object of the project. SceneObjectsManager holds the marked objects.
    /// </summary>
    public class ObjectData : MonoBehaviour
    {
    }
}
