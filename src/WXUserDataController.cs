/*
 * Holds the current user's profile, loads it from the database at start-up, saves new profile
 * data, and publishes it under the "userbean" data key. Loading a stored user registers for
 * system-config messages. InitOver clears the published value and unregisters them, so those
 * handlers run only between the two. Saving a profile also creates a download order for the user's
 * head image that targets the head-image texture message.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;
using ObdaZa;
using Object = UnityEngine.Object;
using UnityEngine.Rendering;

public class WXUserDataController : DataControllerBase
{
    /// <summary>
    /// The published user value, read elsewhere through a DataBase with the same key. It is null
    /// before a user is loaded and after InitOver.
    /// </summary>
    private DataBase data = null;

    /// <summary>
    /// Kept after InitOver even though the published value is cleared, so later settings and
    /// head-image results still apply to it.
    /// </summary>
    private UserInfoBean curUserBean;


    private void Awake()
    {
        // The system-config IDs are left out here and registered only once a stored user has been
        // loaded.
        msgids = new ushort[] { MSGType.MSG_UserInfo_Init, MSGType.MSG_UserInfo_InitOver, MSGType.MSG_UserInfo_GetUserInfo, MSGType.MSG_UserInfo_UserInfo, MSGType.MSG_UserInfo_GetUserBean, MSGType.MSG_UserInfo_SetISOnlyWifi, MSGType.MSG_UserInfo_GetUserHeadImgTexture };
        RegisterSelf(this, msgids);
        ConvertInstance();
    }

    public override bool HandleMessage(MessageBase msg)
    {
        switch (msg.msgID)
        {
            case MSGType.MSG_UserInfo_Init:
                {
                    initUserInfo();
                    break;
                }
            case MSGType.MSG_UserInfo_UserInfo:
                {
                    ObjectMessage objectMessage = msg as ObjectMessage;
                    UserInfoBean userbean = objectMessage.value as UserInfoBean;
                    saveUserInfo(userbean);
                    break;
                }

            case MSGType.MSG_UserInfo_InitOver:
                {
                    clearCurUserInfo();
                    UnRegisterSelf(this, MSGType.meg_systemconfigdataswitch_setting_down, MSGType.meg_systemconfigdataswitch_initover, MSGType.meg_systemconfigdataswitch_setting_update);
                    break;
                }
            case MSGType.MSG_UserInfo_GetUserInfo:
                {
                    break;
                }

            case MSGType.MSG_UserInfo_SetISOnlyWifi:
                {
                    StringMessage sm = msg as StringMessage;
                    string isOnlyWifi = sm.value;
                    // Before a user is loaded or logged in there is no union id to keep it under.
                    if (curUserBean == null)
                        break;
                    // The value must be a whole-number string such as "0" or "1". The preference
                    // key joins the union id and a suffix, so union id "abc" gives "abcONLYWIFI".
                    curUserBean.isonlywifi = Convert.ToInt32(isOnlyWifi);
                    Debug.LogWarning("isonleywifi  setting = " + isOnlyWifi);
                    UnityEngine.PlayerPrefs.SetInt(curUserBean.unionid + "ONLYWIFI", curUserBean.isonlywifi);
                }
                break;
            case MSGType.meg_systemconfigdataswitch_setting_down:
                {
                    ObjectMessage omsm = msg as ObjectMessage;
                    PlayerPrefsBean bean = omsm.value as PlayerPrefsBean;
                    Debug.LogWarning("SystemConfigDataSwitch");
                    if (bean.Key.Equals("OnlyWiFiDown"))
                    {
                        // curUserBean is set here because this ID is registered only after
                        // initUserInfo has loaded a user.
                        curUserBean.isonlywifi = bean.IntValue;
                        Debug.LogWarning("isonleywifi  setting = " + curUserBean.unionid + "ONLYWIFI");
                        UnityEngine.PlayerPrefs.SetInt(curUserBean.unionid + "ONLYWIFI", curUserBean.isonlywifi);
                    }
                    break;
                }
            case MSGType.MSG_UserInfo_GetUserHeadImgTexture:
                {
                    ObjectMessage om = msg as ObjectMessage;
                    ResloadInfo reload = om.value as ResloadInfo;
                    // Only a result whose tag contains "@texture" is stored as the head image;
                    // other tags are ignored.
                    if (reload.Tag.Contains("@texture"))
                    {
                        curUserBean.headImgTexture = reload.data as Texture2D;
                    }
                }
                break;
            case MSGType.MSG_UserInfo_GetUserBean:
                {
                    EventMessage event_msg = msg as EventMessage;
                    // Replies through the caller's callback with slot 0 replaced by the current
                    // bean, null when there is none.
                    event_msg.datas[0] = data == null ? null : data.Value;
                    event_msg.callback(event_msg.datas);
                    break;
                }
            // Either a settings update or the end of config initialisation sends the token-refresh
            // check-failed message.
            case MSGType.meg_systemconfigdataswitch_setting_update:
            case MSGType.meg_systemconfigdataswitch_initover:
                {
                    SendMsg(new MessageBase(MSGType.MSG_RuntimeData_refreshToken_chverfailed));
                    break;
                }

        }
        return true;
    }

    void Start()
    {

    }

    void Update()
    {

    }

    public void initUserInfo()
    {
        // Loads the last user of this login type. With none, nothing is published and no
        // system-config IDs are registered.
        curUserBean = DBHelper.GetLastUser((int)LoginType.WxLogin);
        if (curUserBean != null)
        {
            Debug.Log("curUserBean != null");
            // Wi-Fi-only defaults to 1 when no preference is stored for this union id.
            curUserBean.isonlywifi = UnityEngine.PlayerPrefs.GetInt(curUserBean.unionid + "ONLYWIFI", 1);
            try
            {
                // lasttime holds seconds since the Unix epoch, and the token counts as expired
                // once the elapsed time reaches TOKEN_EXPIRED_TIME. For example, lasttime 1000,
                // now 5000 and a limit of 3600 give 4000, which is at least 3600. An unparsable or
                // null lasttime also marks it expired.
                double lasttime = Double.Parse(curUserBean.lasttime);
                if ((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds - lasttime >= ExtConfig.TOKEN_EXPIRED_TIME)
                {
                    curUserBean.tokenexpired = 1;
                }
            }
            catch (Exception)
            {
                curUserBean.tokenexpired = 1;
            }
            data = new DataBase("userbean", curUserBean);
            RegisterSelf(this, MSGType.meg_systemconfigdataswitch_setting_down, MSGType.meg_systemconfigdataswitch_initover, MSGType.meg_systemconfigdataswitch_setting_update);
            SendMsg(new ObjectMessage(MSGType.MSG_Guide_InitUser, curUserBean));
        }
    }

    private void saveUserInfo(UserInfoBean userbean)
    {
        if (curUserBean == null)
        {
            curUserBean = new UserInfoBean();
        }
            // Token and timestamp are replaced only when a new refresh token is supplied, so a
            // profile-only update keeps the old ones. The expired flag is still reset to 0.
            if (!string.IsNullOrEmpty(userbean.refreshtoken))
            {
                curUserBean.refreshtoken = userbean.refreshtoken;
                curUserBean.lasttime = userbean.lasttime;
            }
            curUserBean.username = userbean.username;
            curUserBean.unionid = userbean.unionid;
            curUserBean.headimgurl = userbean.headimgurl;
            curUserBean.Country = userbean.Country;
            curUserBean.Sex = userbean.Sex;
            curUserBean.Province = userbean.Province;
            curUserBean.lastuser = 1;
            curUserBean.tokenexpired = 0;
            curUserBean.type = (int)LoginType.WxLogin;
            curUserBean.Privilege = userbean.Privilege;
            // Re-read after unionid is updated, so the preference of the user being saved is used.
            curUserBean.isonlywifi = UnityEngine.PlayerPrefs.GetInt(curUserBean.unionid + "ONLYWIFI", 1);
        // Reuses the published DataBase when there is one, so holders of that object see the new
        // bean.
        if (data != null)
            {
                data.Value = curUserBean;
            }
            else
            {
                data = new DataBase("userbean", curUserBean);
            }
            DBHelper.CreateUserinfo(curUserBean);


        CreateUserConfigdataOrder(curUserBean);

    }

    public void clearCurUserInfo()//每次使用完清空用户信息
    {
        if (data == null)
            return;
        // Value is cleared before the reference is dropped, so code still holding this DataBase
        // object sees null.
        data.Value = null;
        data = null;
    }

    private ResLoadOrder CreateUserConfigdataOrder(UserInfoBean bean)
    {
        Debug.Log("CreateUserConfigdataOrder");
        Debug.Log("CreateUserConfigdataOrder\n bean.Headimgurl=" + bean.headimgurl);
        ResLoadOrder order = new ResLoadOrder();
        // The order's creator id is the game object name plus "@icon". Its single texture resource
        // comes from headimgurl with "@userhead" appended to the tag. autoAssignTask and
        // autoStartTask are set, and updates target both listed message IDs.
        order.CreatorID = gameObject.name + "@icon";
        ResloadInfo resinfo = new ResloadInfo();
        resinfo.path = bean.headimgurl;
        resinfo.Tag += "@userhead";
        resinfo.type = InfoType.TextureInfo;
        order.needhandleRes.Add(resinfo);
        order.autoAssignTask = true;
        order.autoStartTask = true;
        order.updateOrderTargetMsgID.Add(MSGType.MSG_UserInfo_GetUserHeadImgTexture);
        order.updateOrderTargetMsgID.Add(MSGType.MSG_SystemConfig_UpdateUserHeadImgTexture);
        ObjectMessage order_msg = new ObjectMessage(MSGType.meg_downloadmanager_createorder, order);
        SendMsg(order_msg);
        return order;
    }
}
