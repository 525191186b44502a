// Stand-in for the Vuforia plug-in: the behaviour's instance and a camera that answers from the focus modes it supports.
using System.Collections.Generic;
using UnityEngine;

namespace Vuforia
{
    public class VuforiaBehaviour : MonoBehaviour
    {
        public static VuforiaBehaviour Instance { get; private set; }

        void Awake()
        {
            Instance = this;
        }
    }

    public class CameraDevice
    {
        public enum FocusMode { FOCUS_MODE_NORMAL, FOCUS_MODE_TRIGGERAUTO, FOCUS_MODE_CONTINUOUSAUTO, FOCUS_MODE_INFINITY, FOCUS_MODE_MACRO }

        public static CameraDevice Instance { get; } = new CameraDevice();

        // The modes this camera accepts; continuous autofocus is not among them unless added.
        public HashSet<FocusMode> SupportedModes { get; set; } = new HashSet<FocusMode> { FocusMode.FOCUS_MODE_NORMAL, FocusMode.FOCUS_MODE_TRIGGERAUTO };

        public FocusMode CurrentMode { get; private set; }

        public bool SetFocusMode(FocusMode mode)
        {
            if (!SupportedModes.Contains(mode)) return false;
            CurrentMode = mode;
            return true;
        }
    }
}
