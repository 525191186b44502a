/*
 * Reports app usage statistics to a server through coroutines started on SenseBehaviourHandler, so
 * every public method returns before its request finishes. The usual order is GetAppUserCountInfo
 * to load the user's record into AppUserInfoBean, then StartCountTime to stamp the start, then
 * UpdateSubAppUseInfo to send the used minutes and a merged progress string. A successful upload
 * clears the bean. A failed download-count or usage update is stored as a CountBean through
 * DBHelper, and SendCacheCountInfo replays these, deleting each one only when the server answers
 * errno 0. A log upload reads a local file, posts it, then chains _saveUpdatelog with the returned
 * id.
 */
namespace ObdaZa {

  using System;
  using System.Collections;
  using System.Collections.Generic;
  using LitJson;
  using UnityEngine;
  using UnityEngine.Networking;
  using UnityEngine.SceneManagement;


  /// <summary>
  /// 场景统计信息控制类，用来跟服务端交换信息
  /// </summary>
  public class CountManager {
    /// <summary>
    /// 保存初始信息
    /// 应用id、用户openId、累计使用时长、当前使用时长、使用进度
    /// </summary>
    private ResponseBean.GetAppInfoBean AppUserInfoBean;

    #region Instance DestroyFunction
    /// <summary>
    /// Private, so the only way to get an instance is the Instance property.
    /// </summary>
    private CountManager() {
    }
    private static readonly object padlock = new object();
    private static CountManager g_this;

    /// <summary>
    /// 析构释放静态实例
    /// </summary>
    public static void Exit() {
      // Requires that Instance has already been read. After this, the next Instance access builds
      // a fresh object, and AppUserInfoBean starts again as null.
      g_this.Destroy();
      g_this = null;
    }
    /// <summary>
    /// Instance for this
    /// </summary>
    public static CountManager Instance {
      get {
        // Created on first access; later reads return the same object until Exit clears it.
        if (g_this == null) {
          lock (padlock) {
            g_this = new CountManager();
          }
        }
        return g_this;
      }
    }
    /// <summary>
    /// 析构函数，管理主动释放的资源
    /// </summary>
    private void Destroy() {

    }
    #endregion

    /// <summary>
    ///更新宽带应用参与量
    /// </summary>
    public void UpdateAppDownloadCount(string appid) {
      // Fire-and-forget: the result is only logged or cached, and nothing is reported back to the
      // caller.
      SenseBehaviourHandler.Instance.QuickStartCoroutine(_UpdateAppDownloadCount(appid));
    }

    private IEnumerator _UpdateAppDownloadCount(string appid) {
      string url = WebConfig.updateAppDownloadCount.rooturl;       
      // The query string is appended directly to the root URL with no separator and no escaping,
      // so the configured root URL has to end where query parameters can begin.
      string param = "mid=" + ExtConfig.APPID + "&cid=" + appid + "&deviceId=" + SystemInfo.deviceUniqueIdentifier + "&device=" + Config.DEVICE;
      Debug.Log(url+param);
      UnityWebRequest request = UnityWebRequest.Get(new Uri(url + param));
      yield return request.SendWebRequest();
      Debug.Log("Update Download Count = " + request.downloadHandler.text);
      // On a transport or HTTP error the request is cached with requesttype 0, so a later replay
      // sends it again as a GET of url plus paramsstr.
      if (request.isNetworkError || !string.IsNullOrEmpty(request.error)) {
        CountBean cb = new CountBean();
        // The tag gets the seconds since the Unix epoch, including the fraction, so separate
        // failures get different tags.
        cb.tag = "uploadAppDownloadCount" + (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds;     
        cb.url = url;
        cb.paramsstr = param;
        cb.requesttype = 0;
        cb.errormsg = "connect error";
        SaveCache(cb);
      } else {
        try {
          JsonData data = JsonMapper.ToObject(request.downloadHandler.text);
          // A reply without errno is ignored. A nonzero errno is cached only when errmsg is also
          // present, and the server's message is stored in place of "connect error".
          if (data.Contains("errno")) {
            // The int cast needs a JSON integer; any other type throws, and the catch below only
            // logs it.
            int type = (int)data["errno"];
            if (type == 0) {
              Debug.Log("success");
            } else {
              if (data.Contains("errmsg")) {
                CountBean cb = new CountBean();
                cb.tag = "uploadAppDownloadCount" + (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds;
                cb.url = url;
                cb.paramsstr = param;
                cb.requesttype = 0;
                cb.errormsg = (string)data["errmsg"];
                SaveCache(cb);
              }
            }
          }
        } catch (Exception e) {
          Debug.Log(e.Message);
        }
      }
      // Reached on every path through the method, because exceptions from parsing are caught
      // above.
      request.Dispose();
    }

    /// <summary>
    /// 获取应用使用数据，获取开始时间
    /// </summary>
    /// <param name="userid"></param>
    /// <param name="appid"></param>
    public void GetAppUserCountInfo(string userid, string appid) {
      SenseBehaviourHandler.Instance.QuickStartCoroutine(_GetAppUserCountInfo(userid, appid));
    }

    private IEnumerator _GetAppUserCountInfo(string userid, string appid) {
      string url = WebConfig.getAppUserInfo.rooturl;
      RequestBean.GetAppUserInfoBean appinfo = new RequestBean.GetAppUserInfoBean();
      appinfo.mid = ExtConfig.APPID;
      appinfo.union_id = userid;
      appinfo.cid = appid;
      // The bean is replaced before the request, so a failed or empty fetch still leaves a
      // non-null bean without the fields copied below.
      AppUserInfoBean = new ResponseBean.GetAppInfoBean();
      string  Params = JsonMapper.ToJson(appinfo);
      Debug.Log(url+ Params);
      Byte[] RawData = System.Text.Encoding.GetEncoding("utf-8").GetBytes(Params);

      // The JSON body is sent as UTF-8 with a PUT.
      UnityWebRequest request = UnityWebRequest.Put(url, RawData);
      yield return request.SendWebRequest();
      if (request.isNetworkError || !string.IsNullOrEmpty(request.error)) {
        Debug.Log(request.error);
      } else {
        try {
          JsonData data = JsonMapper.ToObject(request.downloadHandler.text);
          if (data.Contains("errno")) {
            int type = (int)data["errno"];
            if (type == 0) {
              if (data.Contains("data")) {
                JsonData jdata = data["data"];
                // An empty object or array leaves every field of the bean unset.
                if (jdata.Count == 0) {
                  Debug.Log("data is empty");

                } else {
                  if (jdata.Contains("openId")) {
                    // Each field is copied only when its key is present. The string cast throws
                    // for a non-string value, which leaves the fields copied so far in place.
                    AppUserInfoBean.openId = (string)jdata["openId"];
                  }
                  if (jdata.Contains("activateTime")) {
                    AppUserInfoBean.activateTime = (string)jdata["activateTime"];
                  }
                  if (jdata.Contains("lastUseTime")) {
                    AppUserInfoBean.lastUseTime = (string)jdata["lastUseTime"];
                  }
                  if (jdata.Contains("usedTime")) {
                    AppUserInfoBean.usedTime = (string)jdata["usedTime"];
                  }
                  if (jdata.Contains("useProgress")) {
                    AppUserInfoBean.useProgress = (string)jdata["useProgress"];
                  }
                  if (jdata.Contains("percent")) {
                    AppUserInfoBean.percent = (string)jdata["percent"];
                  }
                  if (jdata.Contains("other")) {
                    AppUserInfoBean.other = (string)jdata["other"];
                  }
                  Debug.Log("get success");
                }
              }
            } else {
              if (data.Contains("errmsg")) {
                Debug.Log((string)data["errmsg"]);
                Debug.Log((string)data["errmsg"]);
              }
            }
          }
        } catch (Exception e) {
          Debug.Log(e.Message);
        }
      }
      request.Dispose();
    }

    /// <summary>
    /// 按照游戏开始时间开始计时
    /// </summary>
    public void StartCountTime() {
      // Only checks that the fetch was started; it does not check that the fetch succeeded.
      if (AppUserInfoBean == null) {
        Debug.Log("先获取使用数据");
        return;
      }
      // Time.time is in seconds since the game started, and CountUsedTime subtracts this value.
      AppUserInfoBean.StartCountTime = Time.time;
    }

    private int CountUsedTime() {
      // Seconds are rounded up, then divided to whole minutes, with a minimum of one. For example,
      // 125.3 s becomes 126, then 2 minutes; 30 s becomes 0, then 1 minute.
      int CurUsedTime = (int)Math.Ceiling(Time.time - AppUserInfoBean.StartCountTime);
      CurUsedTime = CurUsedTime / 60;
      if (CurUsedTime == 0) {
        CurUsedTime = 1;
      }
      Debug.Log("本次使用时间" + CurUsedTime + "分钟");
      return CurUsedTime;
    }

    /// <summary>
    /// 更新子应用使用时长，服务器会加上原本数据
    /// </summary>
    /// <param name="userid"></param>
    /// <param name="appid"></param>
    public void UpdateSubAppUseInfo(string userid, string appid) {
      SenseBehaviourHandler.Instance.QuickStartCoroutine(_UpdateSubAppUseInfo(userid, appid));
    }

    private IEnumerator _UpdateSubAppUseInfo(string userid, string appid) {
      // Stops silently without a bean, or without an openId, which only a successful fetch with
      // that key provides.
      if (AppUserInfoBean == null) {
        yield break;
      }
      if (string.IsNullOrEmpty(AppUserInfoBean.openId)) {
        yield break;
      }
      string url = WebConfig.updateAppUserInfo.rooturl;
      RequestBean.UploadAppUserInfoBean appinfo = new RequestBean.UploadAppUserInfoBean();
      appinfo.mid = ExtConfig.APPID;
      appinfo.unionId = userid;
      appinfo.cid = appid;
      appinfo.openId = AppUserInfoBean.openId;
      appinfo.usedTime = this.CountUsedTime() + "";
      System.Text.StringBuilder TempServerProgress = new System.Text.StringBuilder(string.Empty);
      Debug.Log("CurrentServerProgress:" + AppUserInfoBean.useProgress);
      // Local progress is read from PlayerPrefs under the key cid + "UseProgress"; this method
      // never writes it.
      string _useProgress = PlayerPrefs.GetString(appinfo.cid + "UseProgress", string.Empty);
      if (string.IsNullOrEmpty(_useProgress) || _useProgress.Equals(string.Empty)) {
        // When nothing is stored, the default is a string of 100 zeros.
        for (int i = 0; i < 100; i++) {
          TempServerProgress.Append("0");
        }
        _useProgress = TempServerProgress.ToString();
      }
      // Merging happens only when the server sent a progress of the same length; otherwise the local
      // string is sent as is. Each character must be a digit, or int.Parse throws.
      if (AppUserInfoBean.useProgress != null && _useProgress.Length == AppUserInfoBean.useProgress.Length) {
        System.Text.StringBuilder combineUseProgress = new System.Text.StringBuilder(string.Empty);
        for (int i = 0; i < _useProgress.Length; i++) {
          int CurLocalProgress = int.Parse(_useProgress.Substring(i, 1));
          int CurServerProgress = int.Parse(AppUserInfoBean.useProgress.Substring(i, 1));
          // The two digits at each position are added, so local "0110" and server "0101" give
          // "0211".
          combineUseProgress.Append(CurLocalProgress + CurServerProgress);
        }
        Debug.Log("CombineUseProgress:" + combineUseProgress);
        // Each 2 becomes 1, so "0211" turns into "0111", an OR of two 0/1 strings. Sums other than
        // 2 are left as they are.
        _useProgress = combineUseProgress.Replace("2", "1").ToString();
      }
      Debug.Log("UpdateUseProgress:" + _useProgress);
      appinfo.useProgress = _useProgress;
      appinfo.other = AppUserInfoBean.other;
      string Params = JsonMapper.ToJson(appinfo);
      Debug.Log(url + Params);
      Byte[] RawData = System.Text.Encoding.GetEncoding("utf-8").GetBytes(Params);

      UnityWebRequest request = UnityWebRequest.Put(url, RawData);
      yield return request.SendWebRequest();
      if (request.isNetworkError || !string.IsNullOrEmpty(request.error)) {
        CountBean cb = new CountBean();
        // Unlike the download count, the tag has no timestamp, so every cached usage failure
        // carries the same tag.
        cb.tag = "uploadAppUserInfo";
        cb.url = url;
        cb.paramsstr = Params;
        // Type 1 makes a replay send paramsstr again as a UTF-8 PUT body to the same URL.
        cb.requesttype = 1;
        cb.errormsg = request.error;
        SaveCache(cb);
      } else {
        try {
          JsonData data = JsonMapper.ToObject(request.downloadHandler.text);
          if (data.Contains("errno")) {
            int type = (int)data["errno"];
            if (type == 0) {
              Debug.Log("success");
              // Clearing the bean on success means the same session cannot be sent twice; another
              // update needs a new GetAppUserCountInfo. On failure the bean stays, and a later
              // call counts again from the same start time.
              AppUserInfoBean = null;
            } else {
              if (data.Contains("errmsg")) {
                Debug.Log(data["errmsg"]);
                CountBean cb = new CountBean();
                cb.tag = "uploadAppUserInfo";
                cb.url = url;
                cb.paramsstr = Params;
                cb.requesttype = 1;
                cb.errormsg = (string)data["errmsg"];
                SaveCache(cb);
              }
            }
          }
        } catch (Exception e) {
          Debug.Log(e.Message);
        }
      }
      request.Dispose();
    }

    /// <summary>保存失败缓存</summary>
    private void SaveCache(CountBean cb) {
      DBHelper.SaveCountCache(cb);
    }

    /// <summary>
    /// 发送缓存的统计数据
    /// </summary>
    public void SendCacheCountInfo() {
      // Every cached record gets its own coroutine, so replays run at the same time and finish in
      // any order.
      List<CountBean> cbList = DBHelper.GetAllCountCache();
      foreach(CountBean cb in cbList) {
        SenseBehaviourHandler.Instance.QuickStartCoroutine(_SendCacheCountInfo(cb));
      }
    }

    private IEnumerator _SendCacheCountInfo(CountBean cb) {     
      UnityWebRequest request = null;
      //请求类型： 0 = Get , 1 = Put
      switch (cb.requesttype) {
        case 0: request = UnityWebRequest.Get(new Uri(cb.url + cb.paramsstr)); break;
        case 1: request = UnityWebRequest.Put(cb.url, System.Text.Encoding.GetEncoding("utf-8").GetBytes(cb.paramsstr)); break;
      }
      yield return request.SendWebRequest();
      // A failed replay leaves the record in the cache for the next SendCacheCountInfo call.
      if (request.isNetworkError || !string.IsNullOrEmpty(request.error)) {
        Debug.Log("update count faild = " + request.error);
      } else {
        try {
          JsonData data = JsonMapper.ToObject(request.downloadHandler.text);
          if (data.Contains("errno")) {
            int type = (int)data["errno"];
            if (type == 0) {
              // The record leaves the cache only after the server confirms it with errno 0.
              DBHelper.DelCountCache(cb);
            } else {
              if (data.Contains("errmsg")) {
                Debug.Log("upadta count faild" + data["errmsg"].ToString());
              }
            }
          }
        } catch (Exception e) {
          Debug.Log(e.Message);
        }
      }
      request.Dispose();
    }

    /// <summary>
    /// 上传日志文件
    /// </summary>
    /// <param name="userid"></param>
    /// <param name="path"></param>
    public void UploadLogFile(string userid, string path) {
      SenseBehaviourHandler.Instance.QuickStartCoroutine(_uploadLogFile(userid, path));
    }

    private IEnumerator _uploadLogFile(string userid,string path) {
      string updatelogurl = WebConfig.uploadLogFile.rooturl;
      // Turns the local path into a file URL so that WWW can read the bytes.
      string filepath = "file:///" + path;
      WWW logwww = new WWW(filepath);
      yield return logwww;
      if (logwww.error == null) {
        WWWForm form = new WWWForm();
        // The file content goes into the form field "file".
        form.AddBinaryData("file", logwww.bytes);
        UnityWebRequest request = UnityWebRequest.Post(updatelogurl, form);
        yield return request.SendWebRequest();
        if (request.isNetworkError || !string.IsNullOrEmpty(request.error)) {
          Debug.Log("update log faild = " + request.error);
        } else {
          try {
            JsonData data = JsonMapper.ToObject(request.downloadHandler.text);
            if (data.Contains("errno")) {
              int type = (int)data["errno"];
              if (type == 0) {
                ResponseBean.UploadLogFileBean updatelogfile = new ResponseBean.UploadLogFileBean();
                // The id, size and md5 fields are each copied only if present; id and size must be
                // JSON integers, or the catch logs the exception and the chained call is skipped.
                if (data.Contains("id")) {
                  Debug.Log("upadta log id" + data["id"].ToString());
                  updatelogfile.id = (int)data["id"];
                }
                if (data.Contains("size")) {
                  Debug.Log("upadta log size" + data["size"].ToString());
                  updatelogfile.size = (int)data["size"];
                }
                if (data.Contains("md5")) {
                  Debug.Log("upadta log md5" + data["md5"].ToString());
                  updatelogfile.md5 = data["md5"].ToString();
                }
                // Starts a separate coroutine to link the uploaded file id to the user; this
                // coroutine does not wait for it.
                saveUpdatelog(userid,updatelogfile);
              } else {
                if (data.Contains("errmsg")) {
                  Debug.Log("upadta log faild" + data["errmsg"].ToString());
                  Debug.Log(updatelogurl);
                }
              }
            }
          } catch (Exception e) {
            Debug.Log(e.Message);
          }
        }
        request.Dispose();
      } else {
        Debug.Log("load log faild = " + logwww.error);
      }
      // The WWW is disposed on both branches, while the web request is disposed only on the branch
      // that created it.
      logwww.Dispose();
    }
    /// <summary>
    /// 关联日程数据和日志记录
    /// </summary>
    /// <param name="userid"></param>
    /// <param name="upb"></param>
    public void saveUpdatelog(string userid, ResponseBean.UploadLogFileBean upb) {
      SenseBehaviourHandler.Instance.QuickStartCoroutine(_saveUpdatelog(userid, upb));
    }

    private IEnumerator _saveUpdatelog(string userid, ResponseBean.UploadLogFileBean upb) {
      RequestBean.SaveLogBean sending = new RequestBean.SaveLogBean();
      sending.mid = ExtConfig.APPID;
      sending.union_id = userid;
      // The numeric id is turned into a string for the request bean.
      sending.file_id = upb.id+"";
      string json = JsonMapper.ToJson(sending);
      byte[] RawData = System.Text.Encoding.GetEncoding("utf-8").GetBytes(json);
      Debug.Log(json);
      WWWForm form = new WWWForm();
      // The JSON is sent as a binary form field named "file", not as the request body.
      form.AddBinaryData("file", RawData);
      UnityWebRequest request = UnityWebRequest.Post(WebConfig.saveUpdateLog.rooturl , form);
      yield return request.SendWebRequest();
      if (request.isNetworkError || !string.IsNullOrEmpty(request.error)) {
        Debug.Log("save update log faild = " + request.error);
      } else {
        try {
          JsonData data = JsonMapper.ToObject(request.downloadHandler.text);
          if (data.Contains("errno")) {
            int type = (int)data["errno"];
            if (type == 0) {
              Debug.Log("upadta save log success");
            } else {
              if (data.Contains("errmsg")) {
                Debug.Log("upadta log faild" + data["errmsg"].ToString());
              }
            }
          }
        } catch (Exception e) {
          Debug.Log(e.Message);
        }
      }
      request.Dispose();
    }

  }
}
