// Stand-in for the Android status-bar plug-in (a device): keeps the window and the bar states it is given.
using UnityEngine;

public enum AndroidBarStates { Visible, VisibleOverContent, TranslucentOverContent, Hidden }

public static class AndroidStatusBar
{
    public static AndroidJavaObject CurControlWindow { get; set; }
    public static AndroidBarStates statusBarState { get; set; }
    public static AndroidBarStates navigationBarState { get; set; }
}
