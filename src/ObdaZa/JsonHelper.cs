/*
 * Reads JSON with LitJson for three jobs: pulling chosen string keys from an app's cached JSON
 * file and handing them to a callback, filling a PacketResConfig from JSON text, and loading
 * config types from text. It also writes freshly constructed WebConfig, ExtConfig and TipsBean
 * objects as JSON files under BuildSupport. getStringsByAppid reports every outcome, found,
 * missing or failed, through its callback, with null meaning no data.
 */
namespace ObdaZa {

  using System;
  using System.IO;
  using LitJson;
  using System.Text;
  using UnityEngine;
  using System.Collections.Generic;

  public class JsonHelper {
    public JsonHelper() {
    }

    /// <summary>
    /// 读取解析指定应用的JSON文件
    /// </summary>
    /// <param name="appid"></param>
    /// <param name="datas"></param>
    /// <param name="onfinsh"></param>
    public static void getStringsByAppid(string appid, string[] datas, readJsonFinish onfinsh) {
      // The path is CACHE_PATH + packetid + "/" + appid + ".json"; for example, appid "a1" with
      // packetid "p" gives CACHE_PATH + "p/a1.json".
      string packetid = Config.PlatformPacketid(appid);   
      string jsonfile= Config.CACHE_PATH+ packetid + "/" + appid + ".json";
      // Set just before each callback call, so the catch block can tell whether the callback
      // already ran.
      bool answered = false;
      try {
        if (File.Exists(jsonfile)) {
          string text = string.Empty;
          using (FileStream file = File.OpenRead(jsonfile)) {
            // The whole file is read into one buffer and decoded as UTF-8.
            byte[] buff = new byte[file.Length];
            file.Read(buff, 0, buff.Length);
            text = System.Text.Encoding.UTF8.GetString(buff, 0, buff.Length);
          }
          LitJson.JsonData jd = LitJson.JsonMapper.ToObject(text);
          Dictionary<string, string> textDict = new Dictionary<string, string>();
          // Keys that are not found are logged and left out, so the dictionary holds only keys
          // that were found; an empty datas array gives an empty dictionary, not null.
          foreach (string s in datas) {
            if (jd.Contains(s)) {
              // The explicit cast requires a JSON string value; a number or object throws, and the
              // catch then logs it and passes null to the callback.
              textDict[s] = (string)jd[s];
            } else {
              Debug.Log("error json not find this appname---" + packetid);
            }
          }
          answered = true;
          // The callback runs synchronously on the calling thread before this method returns.
          onfinsh(textDict);//解析完成后，回调
        } else {
          answered = true;
          onfinsh(null);
          Debug.LogWarning("JSON flie not find =" + jsonfile);
        }
      } catch (Exception e) {
        Debug.LogWarning(e.Message);
        // A callback that threw has been called already.
        if (!answered) onfinsh(null);
      }
    }

    /// <summary>
    /// Fills the passed-in config and returns the same instance. Each of the six keys must be
    /// present, or the indexer throws to the caller. The version numbers go through ToString, so
    /// both JSON numbers and numeric strings parse.
    /// </summary>
    public static PacketResConfig ReadPacketResConfig(string text, PacketResConfig config) {
      Debug.Log("text = " + text);
      JsonData jd = JsonMapper.ToObject(text);
      config.packetid = jd["appid"].ToString();
      config.packetname = jd["appname"].ToString();
      config.scenetemplate = jd["template"].ToString();
      config.packeticonpath= jd["icon"].ToString();
      config.maxver = int.Parse(jd["maxver"].ToString());
      config.minver = int.Parse(jd["minver"].ToString());
      return config;
    }

    /// <summary>
    /// 保存各个连接信息到本地方便配置
    /// </summary>
    public static void saveHttpConfigToJson() {
      // A relative path resolved against the process working directory. File.Create overwrites an
      // existing file and fails if BuildSupport does not exist.
      string path = "BuildSupport/httpconfig.json";
      // Serializes a new default instance, so the file holds whatever values the WebConfig
      // initializers produce.
      WebConfig webconfig = new WebConfig();
      string text = JsonMapper.ToJson(webconfig);
      using (FileStream file = File.Create(path)) {
        byte[] buff = System.Text.Encoding.UTF8.GetBytes(text);
        file.Write(buff, 0, buff.Length);
      }
    }

    public static void saveExtConfigToJson() {
      string path = "BuildSupport/extconfig.json";
      ExtConfig extconfig = new ExtConfig();
      string text = JsonMapper.ToJson(extconfig);
      using (FileStream file = File.Create(path)) {
        byte[] buff = System.Text.Encoding.UTF8.GetBytes(text);
        file.Write(buff, 0, buff.Length);
      }
    }

    public static void saveErrorStrToJson() {
      TipString.TipsBean obj = new TipString.TipsBean();
      string text = JsonMapper.ToJson(obj);
      string path = "BuildSupport/errorstr.json";
      using(FileStream file = File.Create(path)) {
        byte[] buff = System.Text.Encoding.UTF8.GetBytes(text);
        file.Write(buff, 0, buff.Length);
      }
    }

    /// <summary>
    /// 解析以下URL路径数据
    /// 将解析到的数据保存到ExtConfig
    /// </summary>
    /// <param name="text"></param>
    public static void loadExtConfigJSON(string text) {
      Debug.Log("text = " + text);

      ExtConfig extconfig = JsonMapper.ToObject<ExtConfig>(text);
    }

    /// <summary>
    /// 读取本地URL配置信息
    /// </summary>
    /// <param name="text"></param>
    public static void loadHttpConfigJSON(string text) {
      Debug.Log("text = " + text);
      WebConfig webconfig = JsonMapper.ToObject<WebConfig>(text);
    }

    public static void loadErrorStrConfigJSON(string text) {
      Debug.Log("text = " + text);
      // Replaces the static TipString.errors wholesale; keys missing from the text take the
      // defaults of a new TipsBean.
      TipString.errors = JsonMapper.ToObject<TipString.TipsBean>(text);
    }
  }
}
