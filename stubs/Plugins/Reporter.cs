// Stand-in for the Reporter log viewer: counts its draws and draws nothing.
using UnityEngine;

public class Reporter : MonoBehaviour
{
    public int DrawCount { get; private set; }

    public void OnGUIDraw()
    {
        DrawCount++;
    }
}
