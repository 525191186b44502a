/*
 * Declares native functions that are linked into the iOS app through DllImport("__Internal"),
 * covering WeChat sign-in, logout, calls, clipboard, settings pages and the status bar. Most
 * externs are public and are called directly. The three status-bar functions are private and are
 * reached only through small public wrappers that pass their argument through unchanged.
 */
namespace ObdaZa {
  using System.Runtime.InteropServices;
  using UnityEngine;

  public class IOSHelper {

    #region 微信登录
    /// <summary>
    /// "__Internal" tells the runtime to find the symbol in code linked statically into the app
    /// binary.
    /// </summary>
    [DllImport("__Internal")]
    public static extern void sendAuthRequest();

    [DllImport("__Internal")]
    public static extern void isWXinsteall();

    [DllImport("__Internal")]
    public static extern void initWeChat(string appid);
    #endregion
    #region 登出
    [DllImport("__Internal")]
    public static extern void loginlast();

    [DllImport("__Internal")]
    public static extern void ioslogout();
    #endregion

    #region 拨打电话

    /// <summary>
    /// 拨打电话
    /// </summary>
    /// <param name="number"></param>
    [DllImport("__Internal")]
    public static extern void CallPhone(string number);
    #endregion
    #region 复制文本

    /// <summary>
    /// 复制文本
    /// </summary>
    /// <param name="text"></param>
    [DllImport("__Internal")]
    public static extern void CopyText(string text);
    #endregion

    /// <summary>
    /// 打开权限设置
    /// </summary>
    [DllImport("__Internal")]
    public static extern void OpenAuthSetting();
    /// <summary>
    /// 打开网络设置
    /// </summary>
    [DllImport("__Internal")]
    public static extern void OpenNetSetting();


    /// <summary>
    /// Private; callers reach it through ShowStatusBar.
    /// </summary>
    [DllImport("__Internal")]
    private static extern void _ShowStatusBar(bool isShow);

    [DllImport("__Internal")]
    private static extern void _SetStatusBarStyle(int style);
    public static void ShowStatusBar(bool isShow) {
      _ShowStatusBar(isShow);
    }
    /// <summary>
    /// 0:白 1:黑
    /// </summary>
    /// <param name="style"></param>
    public static void BarStyle(int style) {
      // The integer goes to native code unchanged; no range check happens here.
      _SetStatusBarStyle(style);
    }
    [DllImport("__Internal")]
    private static extern void _SetStatusBarAnimation(int anim);
    /// <summary>
    /// Fade 0:线性
    /// Slide 1 : 从 右向左 显示
    /// Nonde 2: 不带差动 显示
    /// </summary>
    public static void BarAnim(int anim) {
      // Like BarStyle, the value is passed through without validation.
      _SetStatusBarAnimation(anim);
    }
  }
}
