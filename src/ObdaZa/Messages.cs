/*
 * Defines the messages passed between controllers on the bus in ControllerBase. Every message
 * carries a ushort id that selects its receivers; the subclasses add a payload: an object, a
 * string, a callback request, or a network request. A handler reports a failure by throwing
 * MessageException, and the bus passes it to that handler's HandleError. MSGType holds the id
 * constants.
 */
namespace ObdaZa {
  using System;
  using System.Collections.Generic;

  public class MessageBase {
    /// <summary>
    /// SendMsg looks up receivers by this id alone; a message whose id no controller registered for
    /// is dropped without error.
    /// </summary>
    public ushort msgID;

    public MessageBase(ushort msgid) {
      msgID = msgid;
    }
  }

  public class ObjectMessage : MessageBase {
    /// <summary>
    /// Receivers cast the value with "as" (for example to ResLoadOrder), so a value of another type
    /// reaches them as null.
    /// </summary>
    public object value;

    public ObjectMessage(ushort msgid, object value) : base(msgid) {
      this.value = value;
    }
  }

  public class StringMessage : MessageBase {
    public string value;

    public StringMessage(ushort msgid, string value) : base(msgid) {
      this.value = value;
    }
  }

  /// <summary>A request answered through callback; the receiver fills datas and passes it back.</summary>
  public class EventMessage : MessageBase {
    public Action<object[]> callback;
    /// <summary>
    /// Because of params, a call with no data gives an empty array rather than null; the receiver
    /// may fill or replace it before invoking callback.
    /// </summary>
    public object[] datas;

    public EventMessage(ushort msgid, Action<object[]> callback, params object[] datas) : base(msgid) {
      this.callback = callback;
      this.datas = datas;
    }
  }

  /// <summary>A network request: data is the request bean, callback gets the reply's data.</summary>
  public class NetMessage : MessageBase {
    public object data;
    /// <summary>
    /// In NetDataController the callback runs only on success, with the reply's data already
    /// converted to the list type that the message id selects, so the callback must cast it to that
    /// type; on failure it is never called.
    /// </summary>
    public Action<object> callback;

    public NetMessage(ushort msgid, object data, Action<object> callback) : base(msgid) {
      this.data = data;
      this.callback = callback;
    }
  }

  public class ErrorHandleEntry {
    /// <summary>
    /// ControllerBase's default HandleError reads errormsg.msgID, so a thrower must set errormsg,
    /// and errorentry on the exception, or that handler itself throws.
    /// </summary>
    public MessageBase errormsg;
    public object info;
  }

  /// <summary>Thrown by HandleMessage; the bus passes it to that controller's HandleError.</summary>
  public class MessageException : Exception {
    public ErrorHandleEntry errorentry;
  }

  /// <summary>
  /// Message ids, grouped by thousands. 3006 (ResDownloadCtrl), 9014 and 9015 (the paid and free
  /// app lists in SubAppDataController) are used as literals and are left free here.
  /// </summary>
  public static class MSGType {
    /// <summary>
    /// Ids must be unique across all groups because the registry is keyed by the id alone; two
    /// constants with one value would reach both sets of controllers. Here 1xxx covers user info,
    /// guide and system config.
    /// </summary>
    public const ushort MSG_UserInfo_Init = 1001, MSG_UserInfo_InitOver = 1002, MSG_UserInfo_GetUserInfo = 1003,
      MSG_UserInfo_UserInfo = 1004, MSG_UserInfo_GetUserBean = 1005, MSG_UserInfo_SetISOnlyWifi = 1006,
      MSG_UserInfo_GetUserHeadImgTexture = 1007, MSG_Guide_InitUser = 1101,
      MSG_SystemConfig_UpdateUserHeadImgTexture = 1201, meg_systemconfigdataswitch_initover = 1202,
      meg_systemconfigdataswitch_setting_down = 1203, meg_systemconfigdataswitch_setting_update = 1204;

    /// <summary>
    /// 2xxx: packet data.
    /// </summary>
    public const ushort meg_packetdata_loadalldata = 2001, meg_packetdata_packetverinfo = 2002,
      meg_packetdata_bought = 2003, meg_packetdata_installed = 2004, meg_packetdata_updated = 2005,
      meg_packetdata_checkExistresinfoneedhandle = 2006, meg_packetdata_errortask_reset = 2007,
      meg_packetdata_packetresconfig = 2008, meg_packetdata_needcheckpacket = 2009,
      meg_packetdata_haveexistpacket = 2010, meg_packetdata_error = 2011;

    /// <summary>
    /// 30xx: downloads, 31xx: asynchronous stream loads, 32xx: resource loading.
    /// </summary>
    public const ushort meg_downloadmanager_createorder = 3001, meg_downloadmanager_createtask = 3002,
      meg_downloadmanager_orderstart = 3003, meg_downloadmanager_orderpause = 3004,
      meg_downloadmanager_orderstop = 3005, meg_downloadmanager_updatemanagerdatas = 3007,
      meg_downloadmanager_taskerror = 3008, meg_downloadmanager_taskupdate = 3009,
      meg_downloadmanager_ordercomplete = 3010, meg_downloadmanager_ordererror = 3011,
      MSG_DownloadManager_ResTaskError = 3012, meg_asynloadmanager_stream_error = 3101,
      meg_asynloadmanager_stream_updata = 3102, meg_resload_app = 3201;

    /// <summary>
    /// 40xx: sub-app data, 41xx: purchase and the app info dictionary.
    /// </summary>
    public const ushort MSG_SubAppDataSwitch_LoadDB = 4001, MSG_SubAppDataSwitch_Error = 4002,
      MSG_SubAppDataSwitch_QueryHaved = 4003, MSG_SubAppDataSwitch_SubappInfo = 4004,
      MSG_SubAppDataSwitch_QueryCache = 4005, MSG_SubAppDataSwitch_ImportAppInfo = 4006,
      MSG_SubAppDataSwitch_AppInfo = 4007, MSG_SubAppDataSwitch_CacheUpdate = 4008,
      MSG_SubAppDataSwitch_NetChverfailed = 4009, MSG_SubAppDataSwitch_NoApp = 4010,
      MSG_SubAppDataSwitch_SubscribedTheAccount = 4011, MSG_SubAppDataSwitch_UnSubscribedToTheAccount = 4012,
      meg_subappdata_boughtsuc = 4101, meg_subapp_appinfodict = 4102;

    /// <summary>
    /// 5xxx: app state.
    /// </summary>
    public const ushort meg_appstatedata_applist = 5001, meg_appstatedata_applistupdate = 5002,
      meg_appstatedata_dbaddapp = 5003, meg_appstatemanager_pausetask = 5101;

    /// <summary>
    /// 6xxx: runtime data and refresh tokens.
    /// </summary>
    public const ushort meg_runtimedata_fixed_refreshtoken = 6001, meg_runtimedata_partly_refreshtoken = 6002,
      meg_runtimedata_startcasttop = 6003, MSG_RuntimeData_refreshToken_chverfailed = 6004;

    /// <summary>Network requests, beside the literal 9014 (paid app list) and 9015 (free app list).</summary>
    public const ushort MSG_SubAppDataSwitch_SubscribeState = 9016;
  }
}
