using UnityEngine;
using UnityEngine.UI;
/// <summary>
/// 屏幕适配，设计分辨率1920 * 1080 → 窗口 * 换算比
/// 挂在Canvas下的空对象上
/// </summary>
public class AdaptiveScreen : MonoBehaviour {
 
    /// <summary>
    /// Starting world position, captured in Start.
    /// </summary>
    private Vector3 startPosition;
    public float SCREEN_WIDTH = 1920f;
    public float SCREEN_HEIGHT = 1080f;
 
	// Use this for initialization
   
	void Start () {
        startPosition = transform.position;
        Debug.Log("vvvvvvvvvvvvvvvvvvvvvvvvvvvv.y = "+startPosition.y+startPosition.x);
    }
	
	// Update is called once per frame
	void Update () {
        Debug.Log("Screen.height = "+ Screen.height);
 
        // Scales the starting y by window height / 1080 and forces x to 0. Example: a start y of
        // 540 in a 2160-pixel window gives 1080.
        transform.position = new Vector3(0,(startPosition.y * Screen.height / SCREEN_HEIGHT), startPosition.z);
    }
}
