/*
 * Each frame while the Vuforia behaviour is active and enabled, requests continuous autofocus; if
 * that request returns false, it requests trigger autofocus instead.
 */
using Vuforia;
using UnityEngine;

public class CameraFocus : MonoBehaviour {

    /// <summary>
    /// Result of the last continuous-autofocus request.
    /// </summary>
    bool canAutoFocus = true;
	void Start () {
        
    }
	
	// Update is called once per frame
	void Update () {
		 if (VuforiaBehaviour.Instance!=null && VuforiaBehaviour.Instance.isActiveAndEnabled)
        {
            Debug.Log("CameraDevice IsActive");
            canAutoFocus=CameraDevice.Instance.SetFocusMode(CameraDevice.FocusMode.FOCUS_MODE_CONTINUOUSAUTO);
        }
        if (!canAutoFocus && VuforiaBehaviour.Instance!=null && VuforiaBehaviour.Instance.isActiveAndEnabled)
        {
            Debug.Log("CameraDevice IsActive FOCUS_MODE_TRIGGERAUTO");
            CameraDevice.Instance.SetFocusMode(CameraDevice.FocusMode.FOCUS_MODE_TRIGGERAUTO);
        }
      
    }
}
