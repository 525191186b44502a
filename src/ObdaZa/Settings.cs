namespace ObdaZa {
  using System;
  using System.IO;
  using UnityEngine;

  /// <summary>
  /// App settings. LitJson writes and reads the public static fields too, so
  /// JsonHelper.saveExtConfigToJson and loadExtConfigJSON round-trip them under these names.
  /// </summary>
  public class ExtConfig {
    /// <summary>Comma lists of the app's paid (APPID) and free (FREEBUCKET) ids, and the apps of the default account.</summary>
    public static string APPID = "", FREEBUCKET = "", customappid = "";
    /// <summary>Seconds a refresh token lasts.</summary>
    public static int TOKEN_EXPIRED_TIME = 2592000;
  }

  public class WebConfigEntry {
    public string rooturl = "";
  }

  /// <summary>Server URLs (none fixed in code); round-tripped like ExtConfig.</summary>
  public class WebConfig {
    public static WebConfigEntry updateAppDownloadCount = new WebConfigEntry(), getAppUserInfo = new WebConfigEntry(),
      updateAppUserInfo = new WebConfigEntry(), uploadLogFile = new WebConfigEntry(),
      saveUpdateLog = new WebConfigEntry(), getFreeAppList = new WebConfigEntry(), getAppList = new WebConfigEntry(),
      getSubscribeState = new WebConfigEntry(), freeResRoot = new WebConfigEntry(), resRoot = new WebConfigEntry();
  }

  public class TipString {
    public class TipsBean {
    }

    public static TipsBean errors = new TipsBean();
  }

  public static class Config {
    public static string DEVICE = "android";

    /// <summary>Computed on each read, so it follows Application.persistentDataPath.</summary>
    public static string CACHE_PATH {
      get { return Path.Combine(Application.persistentDataPath, "cache") + "/"; }
    }

    /// <summary>A packet's id is its app's id.</summary>
    public static string PlatformPacketid(string appid) {
      return appid;
    }

    /// <summary>A URL of a file under the streaming assets (Android's path is already a jar: URL).</summary>
    public static string PlatformStreamingAssetPath(string path) {
      string root = Application.streamingAssetsPath;
      return (root.Contains("://") ? root : "file://" + root) + "/" + path;
    }

    public static string FreeURLToNewestURL(string url) {
      return ToRoot(WebConfig.freeResRoot.rooturl, url);
    }

    public static string baseURLToNewestURL(string url) {
      return ToRoot(WebConfig.resRoot.rooturl, url);
    }

    /// <summary>The root followed by the URL's path: ("http://cdn/r/", "http://old/a/b.json") gives "http://cdn/r/a/b.json".</summary>
    private static string ToRoot(string root, string url) {
      Uri uri;
      string path = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.AbsolutePath : url;
      return root.TrimEnd('/') + "/" + path.TrimStart('/');
    }

    public static int getNetState() {
      return AndroidHelper.GetNetState();
    }
  }
}
