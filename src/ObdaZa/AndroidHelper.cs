/*
 * Forwards calls from C# to Java methods on Unity's current Android activity, by method name,
 * through AndroidJavaObject.Call. The UnityPlayer class handle is created on first use and kept in
 * a static field, but the activity and its window are read again on every access. The bar-state
 * methods hand the activity window to AndroidStatusBar before setting a state. The splash methods
 * keep a flag so that a hide reaches Java at most once after each show.
 */
namespace ObdaZa {
  using UnityEngine;
  using UnityEngine.UI;

  public class AndroidHelper {
    /// <summary>
    /// Created by whichever of the two properties runs first, then reused; only the class handle is
    /// cached, not the activity object.
    /// </summary>
    private static AndroidJavaClass jc;

    public AndroidHelper() {
    }

    public static AndroidJavaObject CurrentActivity {
      get {
        if (jc == null) {
          jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        }
        // The static currentActivity field is read anew on each access, so callers always get the
        // activity that is current at that moment.
        return jc.GetStatic<AndroidJavaObject>("currentActivity");
      }
    }
    public static AndroidJavaObject CurrentActivityWindow {
      get {
        if (jc == null) {
          jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        }
        // Same lookup as CurrentActivity, followed by a getWindow call on the activity; a new Java
        // proxy comes back each time.
        return jc.GetStatic<AndroidJavaObject>("currentActivity").Call<AndroidJavaObject>("getWindow");
      }
    }

    public static void initWeChat(string wxappid) {
      CurrentActivity.Call("initWeChat", wxappid);
    }
    /// <summary>
    /// 检查微信是否存在
    /// </summary>
    public static void isInstallWeChat() {
      CurrentActivity.Call("isWXAppInstalled");
    }
    /// <summary>
    /// 登陆微信
    /// </summary>
    public static void WeChatLogin() {
      CurrentActivity.Call("loginByWeChat");
    }

    /// <summary>
    /// 拨打电话
    /// </summary>
    /// <param name="phoneNumber"></param>
    public static void CallPhone(string phoneNumber) {
      CurrentActivity.Call("CallPhone", phoneNumber);
    }

    /// <summary>
    /// 复制文本
    /// </summary>
    /// <param name="text"></param>
    public static void CopyText(string text) {
      CurrentActivity.Call("CopyText", text);
    }

    /// <summary>检查本地空间是否大于文件</summary>
    public static bool hasEnoughMemory(string path, long filelength) {
      // Both arguments are passed to Java unchanged, and the boolean it returns comes back
      // unchanged.
      return CurrentActivity.Call<bool>("hasEnoughMemory", path, filelength);
    }

    /// <summary>检查网络状态</summary>
    public static int GetNetState() {
      // The integer from the Java getNetworkType method is returned as is; this code does not map
      // it to states.
      return CurrentActivity.Call<int>("getNetworkType");
    }
    /// <summary>切换状态栏</summary>
    /// <param name="ison">true:显示  false:隐藏</param>
    public static void SwitchSystemStateBar(bool ison) {
      if (ison) {
        CurrentActivity.Call("showSystemUi");
      } else {
        CurrentActivity.Call("closeSystemUi");
      }
    }
    /// <summary>切换状态栏</summary>
    /// <param name="state">状态栏状态</param>
    public static void SwitchSystemStateBar(AndroidBarStates state) {
      // The window is assigned first and the state second, so the state change is given the
      // current activity window to act on.
      AndroidStatusBar.CurControlWindow = CurrentActivityWindow;
      AndroidStatusBar.statusBarState = state;
    }
    /// <summary>切换导航栏</summary>
    /// <param name="state">导航栏状态</param>
    public static void SwitchSystemNavigationBar(AndroidBarStates state) {
      // Same order as the status-bar overload, with the navigation-bar state instead.
      AndroidStatusBar.CurControlWindow = CurrentActivityWindow;
      AndroidStatusBar.navigationBarState = state;
    }

    /// <summary>
    /// Starts as true, so the first HideSplashView call reaches Java even if ShowSplashView was
    /// never called.
    /// </summary>
    private static bool isSplashViewShow = true;

    public static void ShowSplashView() {
      isSplashViewShow = true;
      CurrentActivity.Call("ShowSplashView");
    }
    public static void HideSplashView() {
      // After the first hide, further calls do nothing until ShowSplashView sets the flag again.
      if (isSplashViewShow) {
        CurrentActivity.Call("HideSplashView");
        isSplashViewShow = false;
      }
    }
    public static void OpenAuthSetting() {
      CurrentActivity.Call("openAuthSetting");
    }
    public static void OpenNetSetting() {
      CurrentActivity.Call("openNetSetting");
    }
  }
}
