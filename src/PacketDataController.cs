/*
 * Keeps an in-memory dictionary of packet resource configs keyed by packet id, loaded from the
 * database and kept in step with it. Messages drive every change. Loading announces each config.
 * State messages add a tag and write the changed config back. An error reset drops a packet from
 * memory and the database. A lookup request is answered through the caller's callback. The
 * load-all message must be handled before any other, because every other case reads configs.
 */
using System.Collections.Generic;
using UnityEngine;
using ObdaZa;

public class PacketDataController : DataControllerBase
{
    

    /// <summary>
    /// Maps packet id to config. It is assigned only by the load-all case; the other cases add,
    /// change or remove entries in place.
    /// </summary>
    private Dictionary<string, PacketResConfig> configs;


    private void Awake()
    {
        // Each ID listed here has a matching case in HandleMessage.
        msgids = new ushort[] {
                MSGType.meg_packetdata_loadalldata,
                MSGType.meg_packetdata_packetverinfo,
                MSGType.meg_packetdata_bought,
                MSGType.meg_packetdata_installed,
                MSGType.meg_packetdata_updated,
                MSGType.meg_packetdata_checkExistresinfoneedhandle,
                MSGType.meg_packetdata_errortask_reset,
                MSGType.meg_packetdata_packetresconfig };
        RegisterSelf(this, msgids);
        ConvertInstance();
        Debug.Log("Application.version" + Application.version);
    }

    public override bool HandleMessage(MessageBase msg)
    {
        switch (msg.msgID)
        {
            case MSGType.meg_packetdata_loadalldata:
                // Replaces the dictionary object as a whole, discarding the one held before.
                configs = DBHelper.GetPacketsDic();
                // Iterates a copy of the values, so the loop keeps working if a handler reached
                // through SendMsg adds or removes configs entries.
                List<PacketResConfig> configlist = new List<PacketResConfig>(configs.Values);
                foreach (PacketResConfig config in configlist)
                {
                    // Every config is announced for checking. Those already tagged
                    // NeedDownloadPacket are also announced as existing packets.
                    ObjectMessage msg_0 = new ObjectMessage(MSGType.meg_packetdata_needcheckpacket, config);
                    this.SendMsg(msg_0);
                    if (config.Tags.hasType(TypeID.NeedDownloadPacket))
                    {
                        ObjectMessage msg0 = new ObjectMessage(MSGType.meg_packetdata_haveexistpacket, config);
                        this.SendMsg(msg0);
                    }
                }
                configlist.Clear();
                break;
            case MSGType.meg_packetdata_packetresconfig:
                EventMessage sm = msg as EventMessage;
                // The caller passes the packet id in datas[0] and reads the answer from slot 0 of
                // the callback array.
                string appid = sm.datas[0] as string;
                if (!string.IsNullOrEmpty(appid) && configs.ContainsKey(appid))
                {
                    sm.callback(new object[] { configs[appid] });
                }
                else
                {
                    // A one-element array holding null tells the caller there is no config.
                    // SubAppDataController treats that as a stale app and deletes it.
                    sm.callback(new object[1]);
                    Debug.Log("packet configs not have this "+appid);

                }
                break;
            case MSGType.meg_packetdata_packetverinfo:
                ObjectMessage om_0 = msg as ObjectMessage;
                PacketVerInfo packetverinfo = om_0.value as PacketVerInfo;

                // Builds a fresh config rather than updating the existing one. Any tags held in
                // memory for this packet id are therefore replaced by the single
                // PacketNeedUpdateType tag.
                PacketResConfig packetConfig = new PacketResConfig();
                packetConfig.packetid = packetverinfo.packetid;
                configs[packetverinfo.packetid] = packetConfig;
                packetConfig.url = packetverinfo.Rooturl;
                packetConfig.Tags.AddType(new TypeBase(TypeID.PacketNeedUpdateType));
                DBHelper.InsertOrReplacePacketConfigInfo(packetConfig);
                break;
            case MSGType.meg_packetdata_bought:
                ObjectMessage om_1 = msg as ObjectMessage;
                OrderBase orderBase = om_1.value as OrderBase;
                // Orders whose CreatorID is not a known packet id are ignored. Otherwise the tag
                // is added and the whole config is written back.
                if (configs.ContainsKey(orderBase.CreatorID))
                {
                    configs[orderBase.CreatorID].Tags.AddType(new TypeBase(TypeID.BoughtPacket));
                    DBHelper.InsertOrReplacePacketConfigInfo(configs[orderBase.CreatorID]);
                }
                break;
            case MSGType.meg_packetdata_installed:
                ObjectMessage om_2 = msg as ObjectMessage;
                OrderBase orderBase1 = om_2.value as OrderBase;
                if (configs.ContainsKey(orderBase1.CreatorID))
                {
                    configs[orderBase1.CreatorID].Tags.AddType(new TypeBase(TypeID.NeedDownloadPacket));
                    DBHelper.InsertOrReplacePacketConfigInfo(configs[orderBase1.CreatorID]);
                }
                break;
            case MSGType.meg_packetdata_updated:
                ObjectMessage om_3 = msg as ObjectMessage;
                OrderBase orderBase2 = om_3.value as OrderBase;
                if (configs.ContainsKey(orderBase2.CreatorID)) {
                    configs[orderBase2.CreatorID].Tags.AddType(new TypeBase(302));
                    DBHelper.InsertOrReplacePacketConfigInfo(configs[orderBase2.CreatorID]);
                }
                break;
            case MSGType.meg_packetdata_checkExistresinfoneedhandle:
                ObjectMessage om_4 = msg as ObjectMessage;
                OrderBase orderBase4 = om_4.value as OrderBase;
                List<InfoBase> needhandlelist = orderBase4.needhandleRes;
                for (int i = 0; i < needhandlelist.Count; i++)
                {
                    ResloadInfo resloadInfo = needhandlelist[i] as ResloadInfo;
                    // Each pending entry's data is read as JSON into a config, with the current
                    // config for CreatorID passed in. CreatorID must already be a key, because the
                    // indexer throws KeyNotFoundException otherwise.
                    PacketResConfig require_config = JsonHelper.ReadPacketResConfig(resloadInfo.data as string, configs[orderBase4.CreatorID]);
                    DBHelper.InsertOrReplacePacketConfigInfo(require_config);
                    ObjectMessage packets = new ObjectMessage(MSGType.meg_packetdata_haveexistpacket, require_config);
                    SendMsg(packets);
                }
                break;
            case MSGType.meg_packetdata_errortask_reset:
                StringMessage ssm = msg as StringMessage;
                // The error message is sent while the config is still present and carries the
                // ResError tag. Only afterwards is the packet removed from the dictionary and
                // deleted from the database.
                if (configs.ContainsKey(ssm.value))
                {
                    configs[ssm.value].Tags.AddType(new TypeBase(TypeID.ResError));
                    SendMsg(new ObjectMessage(MSGType.meg_packetdata_error, configs[ssm.value]));
                    configs.Remove(ssm.value);
                    DBHelper.DelPacketConfig(ssm.value);
                }
                break;
            default:
                break;
        }
        // Every message, handled or not, reports true.
        return true;
    }

}
