namespace ObdaZa {
  using System.Collections.Generic;
  using LitJson;
  using UnityEngine;
  using UnityEngine.Networking;

  public delegate void readJsonFinish(Dictionary<string, string> result);

  /// <summary>Account types in UserInfoBean.type: 0 default, 1 free, 2 paid (a WeChat user).</summary>
  public enum LoginType { WxLogin = 2 }

  public enum SubAppState : ushort { ifinstall, downloading, pause, upgrade, downloaderror }

  /// <summary>Where an app came from; its value is the origin tag's TypeID (category 1).</summary>
  public enum SubAppOriginType : ushort { custom = 101, cloud = 102, import = 103 }

  /// <summary>Answers of AndroidHelper.GetNetState.</summary>
  public enum NetState { WIFI = 1 }

  /// <summary>How a ResloadInfo's data is read: text, or an image into a Texture2D.</summary>
  public enum InfoType { TextInfo, TextureInfo }

  public enum OrderType { downloadResOrder }

  public enum ResState { ResState_UseRemote }

  public enum TaskType { WWWDownTask, HttpDownTask, StreamDataTask }

  /// <summary>
  /// Type ids: the hundreds give the category. 1xx origin (SubAppOriginType), 2xx app tasks,
  /// 3xx resource state (302: set when a packet was updated).
  /// </summary>
  public static class TypeID {
    public const ushort ResStateType = 3, BoughtPacket = 301, NeedDownloadPacket = 303, PacketNeedUpdateType = 304,
      ResError = 305, AppDownLoad = 201;
  }

  public class TypeBase {
    public ushort id;

    public TypeBase(ushort id) {
      this.id = id;
    }
  }

  /// <summary>Tags in the order added; adding a type again moves it to the end.</summary>
  public class TypeTags {
    public List<TypeBase> types = new List<TypeBase>();

    public void AddType(TypeBase type) {
      types.RemoveAll(t => t.id == type.id);
      types.Add(type);
    }

    public bool hasType(ushort id) {
      return types.Exists(t => t.id == id);
    }

    /// <summary>The newest type of a category (id / 100), or 0 when there is none.</summary>
    public ushort GetOneType(ushort id) {
      TypeBase t = types.FindLast(x => x.id / 100 == id);
      return t == null ? (ushort)0 : t.id;
    }
  }

  public class UserInfoBean {
    public string unionid, username, headimgurl, Country, Sex, Province, Privilege, refreshtoken, lasttime;
    public int type, isonlywifi, tokenexpired, lastuser;
    public Texture2D headImgTexture;
  }

  public class SubAppBean {
    public string appid, name, dlurl, releaseid, releasedate, authorname, sizeinfo, DownSize, previewImageUrls, version,
      intruduction;
    public ushort type;
    public int isBuy;
    public TypeTags tags = new TypeTags();
    public Texture2D iconTexture;
  }

  public class AppInfoBean {
    public string Cid, Cname, Url;
    public bool Has;
  }

  public class PacketResConfig {
    public string packetid, packetname, scenetemplate, packeticonpath, url;
    public int maxver, minver;
    public TypeTags Tags = new TypeTags();
  }

  public class PacketVerInfo {
    public string packetid, Rooturl;
  }

  public class PlayerPrefsBean {
    public string Key;
    public int IntValue;
  }

  /// <summary>A failed statistics request kept for a retry; requesttype 0 = GET url + paramsstr, 1 = PUT.</summary>
  public class CountBean {
    public string tag, url, paramsstr, errormsg;
    public int requesttype;
  }

  public class RequestBean {
    public class FreeAppBean {
      public string mid;
    }
    public class LoginBean {
      public string mid, union_id;
    }
    public class GetUserSubscribeStateBean {
      public string mid, union_id;
    }
    public class GetAppUserInfoBean {
      public string mid, union_id, cid;
    }
    public class UploadAppUserInfoBean {
      public string mid, unionId, cid, openId, usedTime, useProgress, other;
    }
    public class SaveLogBean {
      public string mid, union_id, file_id;
    }
  }

  public class ResponseBean {
    public class GetAppInfoBean {
      public string openId, activateTime, lastUseTime, usedTime, useProgress, percent, other;
      public float StartCountTime;
    }
    public class UploadLogFileBean {
      public int id, size;
      public string md5;
    }
    public class getUserSubscribeStateBean {
      public string subscribe;
    }
  }

  public class OrderBase {
    public string CreatorID;
    public List<InfoBase> needhandleRes = new List<InfoBase>();
  }

  public abstract class DownloadOrderBase : OrderBase {
    public OrderType type;

    public abstract void deleteself();

    public abstract void deleteNeedHandleRes(string name);
  }

  public class ResLoadOrder : OrderBase {
    public bool autoAssignTask, autoStartTask;
    public List<ushort> updateOrderTargetMsgID = new List<ushort>();
  }

  public class InfoBase {
    public string path;
  }

  public class PacketResInfo : InfoBase {
    public ResState state;
  }

  public class ResloadInfo : InfoBase {
    public string Tag, dataid;
    public object data;
    public InfoType type;

    /// <summary>Reads a string value of the JSON text in data; null when the key is missing.</summary>
    protected static string Read(JsonData jd, string key) {
      return jd.ContainsKey(key) ? jd[key].ToString() : null;
    }
  }

  public class SubAppReleaseInfo : ResloadInfo {
    public string releaseid, releasedate, authorname;

    public void handleText() {
      JsonData jd = JsonMapper.ToObject(data as string);
      releaseid = Read(jd, "releaseid");
      releasedate = Read(jd, "releasedate");
      authorname = Read(jd, "authorname");
    }
  }

  public class SubAppConfigInfo : ResloadInfo {
    public string appname, sizeinfo, DownSize, previewImageUrls, Version;

    public void handleText() {
      JsonData jd = JsonMapper.ToObject(data as string);
      appname = Read(jd, "appname");
      sizeinfo = Read(jd, "sizeinfo");
      DownSize = Read(jd, "DownSize");
      previewImageUrls = Read(jd, "previewImageUrls");
      Version = Read(jd, "Version");
    }
  }

  public class TaskBase {
    public TaskType type;
  }

  /// <summary>Downloads url to savepath; progress runs from 0 to 1, isDone is set at the end.</summary>
  public class DownResTask : TaskBase {
    public string url, savepath, error;
    public float progress;
    public bool isDone;
    internal UnityWebRequest request;

    public DownResTask() {
      type = TaskType.HttpDownTask;
    }
  }
}
