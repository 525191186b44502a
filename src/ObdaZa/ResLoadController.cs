namespace ObdaZa {

  using System.Collections;
  using UnityEngine;
  using UnityEngine.Networking;

  /// <summary>
  /// Loads resources into memory. Each ResloadInfo of a ResLoadOrder (meg_downloadmanager_createorder) is read
  /// from its path (http:// or file://) in a coroutine; its data becomes a Texture2D for TextureInfo, with
  /// "@texture" added to its Tag, or the text otherwise, and it is sent to every id of the order's
  /// updateOrderTargetMsgID. meg_resload_app loads an app's config, release, readme and icon from its dlurl for
  /// MSG_SubAppDataSwitch_AppInfo. A failed read is logged and answered with nothing.
  /// </summary>
  public class ResLoadController : DataControllerBase {
    /// <summary>An app's files under its dlurl.</summary>
    private const string ConfigFile = "config.json", ReleaseFile = "release.json", ReadmeFile = "readme.txt",
      IconFile = "icon.png";

    private void Awake() {
      msgids = new ushort[] { MSGType.meg_downloadmanager_createorder, MSGType.meg_resload_app };
      RegisterSelf(this, msgids);
      ConvertInstance();
    }

    public override bool HandleMessage(MessageBase msg) {
      ObjectMessage om = msg as ObjectMessage;
      switch (msg.msgID) {
        case MSGType.meg_downloadmanager_createorder:
          Load(om.value as ResLoadOrder);
          break;
        case MSGType.meg_resload_app:
          Load(AppOrder(om.value as SubAppBean));
          break;
      }
      return true;
    }

    /// <summary>The app's four files, each with dataid = appid and the Tag that the AppInfo case reads.</summary>
    private static ResLoadOrder AppOrder(SubAppBean app) {
      ResLoadOrder order = new ResLoadOrder();
      order.CreatorID = app.appid;
      order.needhandleRes.Add(AppFile(new SubAppConfigInfo(), app, ConfigFile, "@config"));
      order.needhandleRes.Add(AppFile(new SubAppReleaseInfo(), app, ReleaseFile, "@release"));
      order.needhandleRes.Add(AppFile(new ResloadInfo(), app, ReadmeFile, "@readme"));
      ResloadInfo icon = AppFile(new ResloadInfo(), app, IconFile, "@icon");
      icon.type = InfoType.TextureInfo;
      order.needhandleRes.Add(icon);
      order.updateOrderTargetMsgID.Add(MSGType.MSG_SubAppDataSwitch_AppInfo);
      return order;
    }

    private static ResloadInfo AppFile(ResloadInfo info, SubAppBean app, string file, string tag) {
      info.path = app.dlurl + file;
      info.dataid = app.appid;
      info.Tag = tag;
      return info;
    }

    private void Load(ResLoadOrder order) {
      foreach (InfoBase info in order.needhandleRes) {
        StartCoroutine(Load(order, info as ResloadInfo));
      }
    }

    private IEnumerator Load(ResLoadOrder order, ResloadInfo info) {
      UnityWebRequest request = UnityWebRequest.Get(info.path);
      yield return request.SendWebRequest();
      if (request.isNetworkError || !string.IsNullOrEmpty(request.error)) {
        Debug.LogWarning(info.path + " failed: " + request.error);
        yield break;
      }
      if (info.type == InfoType.TextureInfo) {
        Texture2D texture = new Texture2D(2, 2);
        texture.LoadImage(request.downloadHandler.data);
        info.data = texture;
        info.Tag += "@texture";
      } else {
        info.data = request.downloadHandler.text;
      }
      foreach (ushort id in order.updateOrderTargetMsgID) {
        SendMsg(new ObjectMessage(id, info));
      }
    }
  }
}
