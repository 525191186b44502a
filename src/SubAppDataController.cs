/*
 * Maintains the in-memory list of sub-apps keyed by app id and keeps each entry's state value in
 * step with packet, download and network messages. The list is first loaded from the database and
 * filtered by the current user's account type, with PacketDataController's configs deciding each
 * app's state. It is then filled from custom ids, network queries or imported data through
 * handleAppinfos, which announces every app and asks for its details. Later messages change states
 * and persist them, fill in details from loaded resources, or pause apps tagged for download when
 * the Wi-Fi-only rule or a token refresh calls for it.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using ObdaZa;
using System.Collections;
using LitJson;

public class SubAppDataController : DataControllerBase
{
    /// <summary>
    /// Replaced as a whole by the database load. Most handlers look an app id up here first and
    /// ignore ids that are missing.
    /// </summary>
    private Dictionary<string, SubAppBean> datas;//AppID和AppInfoBean

    private void Awake()
    {
        // Starts empty so lookups work before the database load replaces it.
        datas = new Dictionary<string, SubAppBean>();
        // Some IDs here, such as meg_packetdata_updated, have no case below and only return true.
        msgids = new ushort[] {
                MSGType.MSG_SubAppDataSwitch_LoadDB,
                MSGType.MSG_SubAppDataSwitch_Error,
                MSGType.meg_subappdata_boughtsuc,
                MSGType.MSG_SubAppDataSwitch_QueryHaved,
                MSGType.MSG_SubAppDataSwitch_SubappInfo,
                MSGType.MSG_SubAppDataSwitch_QueryCache,
                MSGType.MSG_SubAppDataSwitch_ImportAppInfo,
                MSGType.MSG_SubAppDataSwitch_AppInfo,
                MSGType.MSG_SubAppDataSwitch_CacheUpdate,
                MSGType.meg_packetdata_bought,
                MSGType.meg_packetdata_installed,
                MSGType.meg_packetdata_updated,

                MSGType.meg_runtimedata_partly_refreshtoken,
                MSGType.meg_runtimedata_fixed_refreshtoken,

                MSGType.meg_systemconfigdataswitch_setting_down,
                MSGType.MSG_SubAppDataSwitch_NetChverfailed,
                MSGType.meg_subapp_appinfodict, MSGType.meg_systemconfigdataswitch_initover,

        };

        RegisterSelf(this, msgids);
        ConvertInstance();
    }

    public override bool HandleMessage(MessageBase msg)
    {
        ushort type = msg.msgID;
        switch (type)
        {
            case MSGType.MSG_SubAppDataSwitch_LoadDB:
                {
                    // Replaces any apps already in memory with the database rows. The user bean
                    // read next is the one WXUserDataController publishes under the same
                    // "userbean" key.
                    datas = DBHelper.GetAppsDic();

                    List<SubAppBean> needRemove = new List<SubAppBean>();

                    DataBase userdata = new DataBase("userbean");//向上查询，一定会有

                    UserInfoBean curUserBean = userdata.Value as UserInfoBean;
                    Debug.LogError("====="+curUserBean.type);
                    //更新数据 查询网络副应用版本信息
                    List<string> tempCidlist = new List<string>();
                    switch (curUserBean.type)
                    {
                        // Account type 1 keeps only app ids containing "_free", and type 2 keeps
                        // only the others. For example, with type 1 an id "x_free" is checked
                        // against its packet config while "x" is queued for removal. Any other
                        // type changes nothing.
                        case 1:
                            foreach (SubAppBean item in datas.Values)
                            {
                                if (item.appid.Contains("_free"))
                                {
                                    // Asks PacketDataController for this app's config. The
                                    // callback gets a one-element array whose slot 0 is null when
                                    // no config exists.
                                    SendMsg(new EventMessage(MSGType.meg_packetdata_packetresconfig, delegate (object[] configdata)
                                    {
                                        PacketResConfig config = configdata[0] as PacketResConfig;
                                        if (config != null)
                                        {
                                            // The config's state tag picks the app state:
                                            // BoughtPacket gives downloading, NeedDownloadPacket
                                            // upgrade, PacketNeedUpdateType pause and ResError
                                            // ifinstall. Any other tag leaves the type as loaded,
                                            // and the app is announced either way.
                                            switch (config.Tags.GetOneType(TypeID.ResStateType))
                                            {
                                                case TypeID.BoughtPacket:
                                                    item.type = (ushort)SubAppState.downloading;
                                                    break;
                                                case TypeID.NeedDownloadPacket:
                                                    item.type = (ushort)SubAppState.upgrade;
                                                    break;
                                                case TypeID.PacketNeedUpdateType:
                                                    item.type = (ushort)SubAppState.pause;
                                                    break;
                                                case TypeID.ResError:
                                                    item.type = (ushort)SubAppState.ifinstall;
                                                    break;
                                            }

                                            SendMsg(new ObjectMessage(MSGType.meg_appstatedata_dbaddapp, item));
                                        }
                                        else
                                        {
                                            // Without a config, the app is deleted from the
                                            // database at once, while its removal from datas waits
                                            // for the loop after the switch.
                                            needRemove.Add(item);
                                            DBHelper.DelApp(item.appid);
                                        }
                                    }, item.appid));

                                    Debug.Log("item type === " + item.type);
                                }
                                else
                                {
                                    tempCidlist.Add(item.appid);
                                }
                            }
                            break;
                        case 2:
                            foreach (SubAppBean item in datas.Values)
                            {
                                if (!item.appid.Contains("_free"))
                                {
                                    // Same handling as the type 1 branch, for apps whose id lacks
                                    // "_free".
                                    SendMsg(new EventMessage(MSGType.meg_packetdata_packetresconfig, delegate (object[] configdata)
                                    {
                                        PacketResConfig config = configdata[0] as PacketResConfig;
                                        if (config != null)
                                        {
                                            switch (config.Tags.GetOneType(TypeID.ResStateType))
                                            {
                                                case TypeID.BoughtPacket:
                                                    item.type = (ushort)SubAppState.downloading;
                                                    break;
                                                case TypeID.NeedDownloadPacket:
                                                    item.type = (ushort)SubAppState.upgrade;
                                                    break;
                                                case TypeID.PacketNeedUpdateType:
                                                    item.type = (ushort)SubAppState.pause;
                                                    break;
                                                case TypeID.ResError:
                                                    item.type = (ushort)SubAppState.ifinstall;
                                                    break;
                                            }
                                            SendMsg(new ObjectMessage(MSGType.meg_appstatedata_dbaddapp, item));
                                        }
                                        else
                                        {
                                            needRemove.Add(item);
                                            DBHelper.DelApp(item.appid);
                                        }
                                    }, item.appid));
                                    Debug.Log("item type === " + item.type);
                                }
                                else
                                {
                                    tempCidlist.Add(item.appid);
                                }
                            }
                            break;
                        default:
                            break;
                    }
                    // Removal is deferred to this point because a Dictionary cannot be changed
                    // while its Values are being enumerated by the foreach above.
                    for (int i = 0; i < needRemove.Count; i++)
                    {
                        datas.Remove(needRemove[i].appid);
                        needRemove[i] = null;
                    }
                    for (int i = 0; i < tempCidlist.Count; i++)
                    {
                        datas.Remove(tempCidlist[i]);
                    }
                    tempCidlist.Clear();
                    tempCidlist = null;
                    needRemove.Clear();
                    needRemove = null;
                    break;
                }
            case MSGType.MSG_SubAppDataSwitch_QueryCache:
                {
                    DataBase userdata = new DataBase("userbean");//向上查询，一定会有
                    UserInfoBean curUserBean = userdata.Value as UserInfoBean;
                    Debug.Log(curUserBean.type);
                    // mid stays 0 unless account type 1 or 2 sets it.
                    ushort mid = 0;
                    ArrayList reqData = new ArrayList();
                    switch (curUserBean.type)
                    {
                        // Account type 0 builds entries from the comma-separated customappid
                        // setting, all pointing at the same local streaming-assets path. It
                        // returns at once, so no network request or subscribe query is sent. For
                        // example, "a,b" yields two entries with Cids "a" and "b".
                        case 0://默认账户播放自定义的id
                            string appidstr = ExtConfig.customappid;
                            List<AppInfoBean> appInfos = new List<AppInfoBean>();
                            if (!string.IsNullOrEmpty(appidstr))
                            {
                                string[] subappids = appidstr.Split(',');
                                for (int i = 0; i < subappids.Length; i++)
                                {
                                    AppInfoBean appinfo = new AppInfoBean();
                                    appinfo.Cid = subappids[i];
                                    string url = "customsubapp/vercache/";
                                    appinfo.Url = Config.PlatformStreamingAssetPath(url);
                                    Debug.Log(" appinfo.Url = " + appinfo.Url);
                                    appInfos.Add(appinfo);
                                }
                            }
                            // An empty or missing customappid still calls handleAppinfos with an
                            // empty list, which reports no apps if nothing was loaded earlier.
                            handleAppinfos(appInfos, SubAppOriginType.custom);
                            return true;
                        case 1://免费账户播放免费appid
                            // Types 1 and 2 build one request bean per comma-separated id, all
                            // sent under the request ID held in mid. Type 2 beans also carry the
                            // user's union id.
                            mid = 9015;
                            string[] appids = ExtConfig.FREEBUCKET.Split(',');
                            for (int i = 0; i < appids.Length; i++)
                            {
                                RequestBean.FreeAppBean requestBean = new RequestBean.FreeAppBean();
                                requestBean.mid = appids[i];
                                Debug.LogWarning("free app = " + requestBean.mid);
                                reqData.Add(requestBean);
                            }
                            break;
                        case 2://收费账户播放收费APPID
                            mid = 9014;
                            string[] subAppIds = ExtConfig.APPID.Split(',');
                            for (int i = 0; i < subAppIds.Length; i++)
                            {
                                RequestBean.LoginBean loginBean = new RequestBean.LoginBean();
                                loginBean.mid = subAppIds[i];
                                loginBean.union_id = curUserBean.unionid;
                                reqData.Add(loginBean);
                            }
                            break;
                        default:
                            break;
                    }
                    // Only account type 2 queries the subscribe state. The callback reads just the
                    // first response entry, and a value other than "0" or "1" sends nothing.
                    if(curUserBean.type==2)
                    {
                        RequestBean.GetUserSubscribeStateBean bean = new RequestBean.GetUserSubscribeStateBean();

                        bean.mid = "SUBSCRIBE_ACCOUNT_ID";
                        bean.union_id = curUserBean.unionid;
                        SendMsg(new NetMessage(MSGType.MSG_SubAppDataSwitch_SubscribeState, bean, delegate (object _list) {
                            List<ResponseBean.getUserSubscribeStateBean> l = _list as List<ResponseBean.getUserSubscribeStateBean>;
                            switch (l[0].subscribe)
                            {
                                case "0":
                                    Debug.LogWarning("The user don't subscribe the account!");
                                    SendMsg(new MessageBase(MSGType.MSG_SubAppDataSwitch_UnSubscribedToTheAccount));
                                    break;
                                case "1":
                                    Debug.Log("SubscribeState >>> The user has subscribed the account!");
                                    SendMsg(new MessageBase(MSGType.MSG_SubAppDataSwitch_SubscribedTheAccount));
                                    break;
                            }
                        }));
                    }
                    // For an account type not handled above, reqData stays empty and nothing is
                    // sent. Each response is merged on its own.
                    for (int i = 0; i < reqData.Count; i++)
                    {
                        SendMsg(new NetMessage(mid, reqData[i], delegate (object list)
                        {
                            // Each response list is merged as cloud data, which also rewrites
                            // every URL to its newest form.
                            List<AppInfoBean> appInfos = list as List<AppInfoBean>;
                            handleAppinfos(appInfos, SubAppOriginType.cloud);

                        }));
                    }

                    break;
                }
            case MSGType.MSG_SubAppDataSwitch_ImportAppInfo:
                {
                    ObjectMessage om = msg as ObjectMessage;

                    // Imported lists go through the same merge as cloud and custom ones, tagged
                    // with the import origin.
                    handleAppinfos(om.value as List<AppInfoBean>,SubAppOriginType.import);
                    break;
                }

            case MSGType.meg_subappdata_boughtsuc:
                {
                    // The bought app is marked ifinstall and its database row is deleted, but it
                    // stays in datas.
                    string bought = (msg as StringMessage).value;
                    if (datas != null && datas.ContainsKey(bought))
                    {
                        SubAppBean info = datas[bought];
                        info.type = (ushort)SubAppState.ifinstall;
                        DBHelper.DelApp(bought);
                        bool isallfreeinstall=true;
                        // If no app in datas is still in the upgrade state, startcasttop is sent.
                        // For example, one other app in the upgrade state blocks it.
                        foreach (SubAppBean item in datas.Values)
                        {
                            if (item.type == (ushort)SubAppState.upgrade)
                            {
                                isallfreeinstall = false;
                            }
                        }
                        if(isallfreeinstall)
                            SendMsg(new MessageBase(MSGType.meg_runtimedata_startcasttop));
                    }
                    else
                    {
                        Debug.LogError("Delete SubappInfos has not this id");
                        return true;
                    }
                    break;
                }

            case MSGType.MSG_SubAppDataSwitch_QueryHaved:
                {
                    // Sends the whole dictionary as the payload, whereas the other dbaddapp
                    // messages in this class carry a single SubAppBean.
                    ObjectMessage om = new ObjectMessage(MSGType.meg_appstatedata_dbaddapp, datas);
                    SendMsg(om);
                    break;
                }
            case MSGType.MSG_SubAppDataSwitch_SubappInfo:
                {
                    EventMessage em = msg as EventMessage;
                    // The caller puts the app id in datas[0]. It is replaced by the in-memory
                    // bean, or by the database lookup when the id is not in memory, and the same
                    // array is handed back through the callback.
                    string appid=em.datas[0] as string;
                    if (datas != null && datas.ContainsKey(appid))
                    {
                        em.datas[0]=datas[appid];
                    }
                    else
                    {
                        em.datas[0] = DBHelper.GetSingleAppByAppID(appid);
                    }
                    em.callback(em.datas);
                    break;
                }
            case MSGType.meg_subapp_appinfodict:
                {
                    // A single app is announced by id; an unknown id only logs an error.
                    if (datas != null &&  datas.ContainsKey((msg as StringMessage).value))
                    {
                        ObjectMessage om = new ObjectMessage(MSGType.meg_appstatedata_dbaddapp, datas[(msg as StringMessage).value]);
                        SendMsg(om);
                    }
                    else
                    {
                        Debug.LogError("The requestData [" + (msg as StringMessage).value + "] has not in SubAppDataController!");
                    }
                    break;
                }

            case MSGType.meg_packetdata_bought:
                {
                    ObjectMessage om = msg as ObjectMessage;
                    OrderBase target = om.value as OrderBase;
                    // Known apps move to downloading and are written back through CreateApp;
                    // unknown order creators are ignored.
                    if (datas.ContainsKey(target.CreatorID))
                    {
                        SubAppBean item = datas[target.CreatorID];
                        item.type = (ushort)SubAppState.downloading;
                        DBHelper.CreateApp(datas[target.CreatorID]);
                    }
                    break;
                }

            case MSGType.meg_packetdata_installed:
                {
                    ObjectMessage om = msg as ObjectMessage;
                    OrderBase target = om.value as OrderBase;
                    if (datas.ContainsKey(target.CreatorID))
                    {
                        SubAppBean item = datas[target.CreatorID];
                        // After installation the app goes to the upgrade state and its download
                        // count is updated.
                        item.type = (ushort)SubAppState.upgrade;
                        DBHelper.CreateApp(datas[target.CreatorID]);
                        CountManager.Instance.UpdateAppDownloadCount(target.CreatorID);
                    }
                    break;
                }

            case MSGType.MSG_SubAppDataSwitch_Error:
                {
                    string appid = (msg as StringMessage).value;
                    if (datas.ContainsKey(appid))
                    {
                        SubAppBean subAppBean = datas[appid];
                        // The app id sent with the error message is marked downloaderror and
                        // saved; unknown ids are ignored.
                        subAppBean.type = (ushort)SubAppState.downloaderror;
                        DBHelper.CreateApp(subAppBean);
                    }
                }
                break;
            case MSGType.MSG_SubAppDataSwitch_CacheUpdate:
                {
                    string appid = (msg as StringMessage).value;
                    if (datas.ContainsKey(appid))
                    {
                        SubAppBean subAppBean = datas[appid];
                        // A cache update returns the app to the upgrade state and saves it.
                        subAppBean.type = (ushort)SubAppState.upgrade;
                        DBHelper.CreateApp(subAppBean);
                    }
                }
                break;
            case MSGType.MSG_SubAppDataSwitch_AppInfo:
                {
                    ObjectMessage msg_0 = msg as ObjectMessage;
                    ResloadInfo reload = msg_0.value as ResloadInfo;
                    // Details arrive as a ResloadInfo keyed by dataid, and its tag decides which
                    // fields are filled. The checks run in order, so a tag containing both
                    // "texture" and "config" is treated as a texture.
                    if(reload!=null&& datas.ContainsKey(reload.dataid))
                    {
                        SubAppBean subAppBean=datas[reload.dataid];
                        if (reload.Tag.Contains("texture"))
                        {
                            subAppBean.iconTexture = reload.data as Texture2D;

                            // Texture results also send applist, so a matching texture sends two
                            // messages.
                            ObjectMessage omm = new ObjectMessage(MSGType.meg_appstatedata_applist, subAppBean);
                            SendMsg(omm);
                        }
                        else if (reload.Tag.Contains("release"))
                        {
                            // handleText runs before the release fields are read; the config
                            // branch below does the same.
                            SubAppReleaseInfo info = reload as SubAppReleaseInfo;
                            info.handleText();
                            subAppBean.releaseid = info.releaseid;
                            subAppBean.releasedate = info.releasedate;
                            subAppBean.authorname = info.authorname;
                        }
                        else if (reload.Tag.Contains("config"))
                        {
                            SubAppConfigInfo info = reload as SubAppConfigInfo;
                            info.handleText();
                            subAppBean.name = info.appname;
                            subAppBean.sizeinfo = info.sizeinfo;
                            subAppBean.DownSize = info.DownSize;
                            subAppBean.previewImageUrls = info.previewImageUrls;
                            subAppBean.version = info.Version;
                        }
                        else if(reload.Tag.Contains("readme"))
                        {
                            subAppBean.intruduction = reload.data as string;
                        }
                        
                        // Every result for a known app id, even one whose tag matched none of the
                        // checks, sends applistupdate with the bean.
                        ObjectMessage om = new ObjectMessage(MSGType.meg_appstatedata_applistupdate, subAppBean);
                        SendMsg(om);
                    }

                }
                break;

            case MSGType.meg_systemconfigdataswitch_setting_down:
                {
                    ObjectMessage omsm = msg as ObjectMessage;
                    PlayerPrefsBean bean = omsm.value as PlayerPrefsBean;
                    // Pauses only when OnlyWiFiDown is set to 1 and the network state is not WIFI. The
                    // new state is kept in memory only, and nothing is written to the database.
                    if (bean.Key.Equals("OnlyWiFiDown")&&bean.IntValue == 1 && Config.getNetState()!=(int)NetState.WIFI)
                    {
                        // Does the same as PauseInstallOrder, but only under the condition above.
                        foreach (SubAppBean item in datas.Values)
                        {
                            if(item.tags.hasType(TypeID.AppDownLoad))
                            {
                                item.type = (ushort)SubAppState.pause;
                                SendMsg(new StringMessage(MSGType.meg_appstatemanager_pausetask, item.appid));
                            }
                        }
                    }
                    break;
                }

            case MSGType.meg_systemconfigdataswitch_initover:
                {
                    DataBase data = new DataBase("userbean");//向上查询，一定会有
                    UserInfoBean bean = data.Value as UserInfoBean;
                    // isonlywifi comes from the user's stored preference, which
                    // WXUserDataController sets to 1 when none is stored.
                    if (bean.isonlywifi == 1)
                    {
                        PauseInstallOrder();
                    }
                    break;
                }

            case MSGType.meg_runtimedata_partly_refreshtoken:
                {
                    // Both token refresh messages pause apps tagged for download; the fixed
                    // refresh also drops every cached icon texture.
                    PauseInstallOrder();
                    break;
                }
            case MSGType.meg_runtimedata_fixed_refreshtoken:
                {
                    PauseInstallOrder();
                    foreach (SubAppBean item in datas.Values)
                    {
                        item.iconTexture = null;
                    }
                    break;
                }
        }
        return true;
    }



    /// <summary>
    /// Merges a list of app infos into datas, tagging each app with its origin, then announces
    /// every app in datas and asks for its details. It runs once per network response, so each call
    /// re-announces all apps gathered so far. For example, if datas held nothing else, two cloud
    /// responses of three different apps each lead to three and then six announcements.
    /// </summary>
    private void handleAppinfos(List<AppInfoBean> appinfos, SubAppOriginType type)
    {
        Debug.Log("handleAppinfos = " + appinfos.Count);
        for (ushort i = 0; i < appinfos.Count; i++)
        {
            AppInfoBean appinfo = appinfos[i];
            // Entries without a Cid are skipped, such as one from an empty segment in a custom id
            // list like "a,,b".
            if (string.IsNullOrEmpty(appinfo.Cid))
            {
                continue;
            }
            if (type == SubAppOriginType.cloud)
            {
                // Cloud URLs are rewritten: ids containing "_free" go through FreeURLToNewestURL,
                // and all others through baseURLToNewestURL.
                if (appinfo.Cid.Contains("_free"))
                {
                    appinfo.Url = Config.FreeURLToNewestURL(appinfo.Url);
                }
                else
                {
                    appinfo.Url = Config.baseURLToNewestURL(appinfo.Url);
                }
            }
            if (!datas.ContainsKey(appinfo.Cid))
            {
                // A new app starts in the ifinstall state. isBuy is 1 when the info's Has flag is
                // true, otherwise 0.
                SubAppBean subApp = new SubAppBean();
                subApp.type = (ushort)SubAppState.ifinstall;
                subApp.tags.AddType(new TypeBase((ushort)type));
                subApp.appid = appinfo.Cid;
                subApp.name = appinfo.Cname;
                subApp.dlurl = appinfo.Url;
                subApp.isBuy = appinfo.Has ?1:0;
                datas[subApp.appid] = subApp;
            }
            else
            {
                // An existing app keeps its current state. Its name, URL and purchase flag are
                // overwritten, and the origin tag is added.
                SubAppBean subApp = datas[appinfo.Cid];
                subApp.name = appinfo.Cname;
                subApp.tags.AddType(new TypeBase((ushort)type));
                subApp.dlurl = appinfo.Url;
                subApp.isBuy = appinfo.Has ? 1 : 0;
            }
            Debug.Log(appinfos[i].Cname);
        }
        // The emptiness test is on datas, not on the incoming list, so an empty response still
        // announces apps loaded earlier. With no apps at all, the view is told there are none and
        // also sent SubscribedTheAccount, and the cache count is not sent.
        if (datas.Count == 0)
        {
            SendMsg(new MessageBase(MSGType.MSG_SubAppDataSwitch_NoApp));//通知view层无副应用
            SendMsg(new MessageBase(MSGType.MSG_SubAppDataSwitch_SubscribedTheAccount));
            return;
        }
        else
        {
            foreach (SubAppBean item in datas.Values)
            {
                SendMsg(new ObjectMessage(MSGType.meg_appstatedata_dbaddapp, item));
                // Each app is announced before its resource load is requested.
                loadSubAppConfig(item);
            }
        }
        CountManager.Instance.SendCacheCountInfo();
    }

    public void loadSubAppConfig(SubAppBean data)
    {
        SendMsg(new ObjectMessage(MSGType.meg_resload_app, data));
    }

    /// <summary>
    /// Sets every app tagged AppDownLoad to pause and asks the state manager to pause its task by
    /// app id. The new state stays in memory and is not saved.
    /// </summary>
    private void PauseInstallOrder()
    {
        foreach (SubAppBean item in datas.Values)
        {
            if (item.tags.hasType(TypeID.AppDownLoad))
            {
                item.type = (ushort)SubAppState.pause;
                SendMsg(new StringMessage(MSGType.meg_appstatemanager_pausetask, item.appid));
            }
        }
    }


    public override void HandleError(MessageException e)
    {
        base.HandleError(e);
    }


   

}
