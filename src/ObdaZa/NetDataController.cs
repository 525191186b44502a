namespace ObdaZa {

  using System.Collections;
  using System.Collections.Generic;
  using System.Text;
  using LitJson;
  using UnityEngine;
  using UnityEngine.Networking;

  /// <summary>
  /// Answers NetMessages from the app's server: the request bean goes as JSON by PUT to the WebConfig
  /// entry of the message id, and the reply's data reaches the callback in a coroutine, so on the main
  /// thread. A failed request or a reply with a nonzero errno is logged and gets no callback.
  /// </summary>
  public class NetDataController : DataControllerBase {
    private void Awake() {
      // 9015 and 9014 are the literal ids of the free and the paid app list in SubAppDataController.
      msgids = new ushort[] { 9015, 9014, MSGType.MSG_SubAppDataSwitch_SubscribeState };
      RegisterSelf(this, msgids);
      ConvertInstance();
    }

    public override bool HandleMessage(MessageBase msg) {
      NetMessage nm = msg as NetMessage;
      switch (msg.msgID) {
        case 9015:
          StartCoroutine(Request<List<AppInfoBean>>(WebConfig.getFreeAppList, nm));
          break;
        case 9014:
          StartCoroutine(Request<List<AppInfoBean>>(WebConfig.getAppList, nm));
          break;
        case MSGType.MSG_SubAppDataSwitch_SubscribeState:
          StartCoroutine(Request<List<ResponseBean.getUserSubscribeStateBean>>(WebConfig.getSubscribeState, nm));
          break;
      }
      return true;
    }

    private IEnumerator Request<T>(WebConfigEntry entry, NetMessage msg) {
      byte[] body = Encoding.UTF8.GetBytes(JsonMapper.ToJson(msg.data));
      UnityWebRequest request = UnityWebRequest.Put(entry.rooturl, body);
      yield return request.SendWebRequest();
      if (request.isNetworkError || !string.IsNullOrEmpty(request.error)) {
        Debug.LogWarning(entry.rooturl + " failed: " + request.error);
        yield break;
      }
      JsonData reply = JsonMapper.ToObject(request.downloadHandler.text);
      if ((int)reply["errno"] != 0) {
        Debug.LogWarning(entry.rooturl + " answered: " + reply["errmsg"]);
        yield break;
      }
      msg.callback(JsonMapper.ToObject<T>(reply["data"].ToJson()));
    }
  }
}
