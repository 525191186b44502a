/*
 * Declares an empty ViewPortData component and a ComponentManager specialized for it.
 */
using UnityEngine;

namespace JallaTra
{
    public class ViewPortData : MonoBehaviour
    {
    }

    public class ViewPortManager : ComponentManager<ViewPortData>
    {
    }
}
