using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ObdaZa;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>The ObdaZa controllers on the message bus, with their database in the scene's folder.</summary>
    public class ObdaZaTests : IDisposable
    {
        /// <summary>Registered for every id after the controllers: records what they send; sends as the app does.</summary>
        public class Probe : DataControllerBase
        {
            public readonly List<MessageBase> Got = new List<MessageBase>();
            public void Send(MessageBase msg) => SendMsg(msg);
            public void ListenAll() => RegisterSelf(this, typeof(MSGType).GetFields().Select(f => (ushort)f.GetValue(null)).ToArray());
            public override bool HandleMessage(MessageBase msg)
            {
                Got.Add(msg);
                return true;
            }
            public List<object> Values(ushort id) => Got.Where(m => m.msgID == id)
                .Select(m => m is ObjectMessage o ? o.value : m is StringMessage s ? s.value : m).ToList();
        }

        /// <summary>Serves Body on loopback (404 for /missing); requests wait while Gate is reset.</summary>
        sealed class FileServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
            public readonly byte[] Body = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            public readonly string Url = LoopbackUrl();

            public FileServer()
            {
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        var ctx = await listener.GetContextAsync();
                        _ = Task.Run(() =>
                        {
                            Gate.Wait();
                            if (ctx.Request.Url.AbsolutePath == "/missing")
                                ctx.Response.StatusCode = 404;
                            else
                                ctx.Response.OutputStream.Write(Body);
                            ctx.Response.Close();
                        });
                    }
                });
            }

            public void Dispose()
            {
                Gate.Set();
                listener.Close();
            }
        }

        public void Dispose()
        {
            ExtConfig.customappid = "";
            WebConfig.updateAppDownloadCount = new WebConfigEntry();
            new DataBase("userbean").Value = null;
        }

        static string LoopbackUrl()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://" + IPAddress.Loopback + ":" + port + "/";
        }

        static Probe Bus()
        {
            var probe = TestScene.Add<Probe>("probe");
            probe.ListenAll();
            return probe;
        }

        static object Ask(Probe bus, ushort id, string key)
        {
            object[] got = null;
            bus.Send(new EventMessage(id, d => got = d, key));
            return Assert.Single(got);
        }

        static ushort[] Ids(TypeTags tags) => tags.types.Select(t => t.id).ToArray();

        static PacketResConfig Cfg(string id, params ushort[] tags)
        {
            var c = new PacketResConfig { packetid = id };
            foreach (var t in tags)
                c.Tags.AddType(new TypeBase(t));
            return c;
        }

        static Probe LoadPackets(params PacketResConfig[] configs)
        {
            foreach (var c in configs)
                DBHelper.InsertOrReplacePacketConfigInfo(c);
            TestScene.Add<PacketDataController>("packets");
            var bus = Bus();
            bus.Send(new MessageBase(MSGType.meg_packetdata_loadalldata));
            return bus;
        }

        static PacketResConfig Stored(string id) => DBHelper.GetPacketsDic()[id];

        [Fact]
        public void PacketData_LoadAll_ChecksEveryConfigAndAnnouncesDownloadedOnes()
        {
            using var scene = new TestScene();
            var bus = LoadPackets(Cfg("p1", TypeID.NeedDownloadPacket), Cfg("p2"));
            Assert.Equal(new[] { "p1", "p2" }, bus.Values(MSGType.meg_packetdata_needcheckpacket).Select(v => ((PacketResConfig)v).packetid));
            var announced = (PacketResConfig)Assert.Single(bus.Values(MSGType.meg_packetdata_haveexistpacket));
            Assert.Equal(new[] { TypeID.NeedDownloadPacket }, Ids(announced.Tags));
        }

        [Fact]
        public void PacketData_VersionInfo_ReplacesConfigWithNeedUpdate()
        {
            using var scene = new TestScene();
            var bus = LoadPackets(Cfg("p1", TypeID.BoughtPacket));
            bus.Send(new ObjectMessage(MSGType.meg_packetdata_packetverinfo, new PacketVerInfo { packetid = "p1", Rooturl = "res/p1/" }));
            Assert.Equal(("res/p1/", new[] { TypeID.PacketNeedUpdateType }), (Stored("p1").url, Ids(Stored("p1").Tags)));
        }

        [Fact]
        public void PacketData_BoughtInstalledUpdated_NewestStateWins()
        {
            using var scene = new TestScene();
            var bus = LoadPackets(Cfg("p1"));
            foreach (var id in new[] { MSGType.meg_packetdata_bought, MSGType.meg_packetdata_installed, MSGType.meg_packetdata_updated })
                bus.Send(new ObjectMessage(id, new OrderBase { CreatorID = "p1" }));
            Assert.Equal(302, Stored("p1").Tags.GetOneType(TypeID.ResStateType));
            bus.Send(new ObjectMessage(MSGType.meg_packetdata_bought, new OrderBase { CreatorID = "p1" }));
            bus.Send(new ObjectMessage(MSGType.meg_packetdata_bought, new OrderBase { CreatorID = "zz" }));
            Assert.Equal(new ushort[] { TypeID.NeedDownloadPacket, 302, TypeID.BoughtPacket }, Ids(Stored("p1").Tags));
            Assert.Equal(TypeID.BoughtPacket, Stored("p1").Tags.GetOneType(TypeID.ResStateType));
            Assert.Single(DBHelper.GetPacketsDic());
        }

        [Fact]
        public void PacketData_CheckExistResInfo_ReadsJsonIntoConfig()
        {
            using var scene = new TestScene();
            var bus = LoadPackets(Cfg("p1"));
            var order = new OrderBase { CreatorID = "p1" };
            order.needhandleRes.Add(new ResloadInfo { data = "{\"appid\":\"p1\",\"appname\":\"P\",\"template\":\"t\",\"icon\":\"i.png\",\"maxver\":\"3\",\"minver\":1}" });
            bus.Send(new ObjectMessage(MSGType.meg_packetdata_checkExistresinfoneedhandle, order));
            var c = Stored("p1");
            Assert.Equal(("P", "t", "i.png", 3, 1), (c.packetname, c.scenetemplate, c.packeticonpath, c.maxver, c.minver));
            Assert.Equal("P", ((PacketResConfig)Assert.Single(bus.Values(MSGType.meg_packetdata_haveexistpacket))).packetname);
        }

        [Fact]
        public void PacketData_ErrorReset_SendsTaggedConfigThenForgetsIt()
        {
            using var scene = new TestScene();
            var bus = LoadPackets(Cfg("p1"), Cfg("p2"));
            bus.Send(new StringMessage(MSGType.meg_packetdata_errortask_reset, "p1"));
            bus.Send(new StringMessage(MSGType.meg_packetdata_errortask_reset, "zz"));
            Assert.True(((PacketResConfig)Assert.Single(bus.Values(MSGType.meg_packetdata_error))).Tags.hasType(TypeID.ResError));
            Assert.Equal(new[] { "p2" }, DBHelper.GetPacketsDic().Keys);
            Assert.Null(Ask(bus, MSGType.meg_packetdata_packetresconfig, "p1"));
        }

        [Fact]
        public void PacketData_ConfigQuery_AnswersOneSlot()
        {
            using var scene = new TestScene();
            var bus = LoadPackets(Cfg("p1"));
            Assert.Equal("p1", ((PacketResConfig)Ask(bus, MSGType.meg_packetdata_packetresconfig, "p1")).packetid);
            Assert.Null(Ask(bus, MSGType.meg_packetdata_packetresconfig, "zz"));
            Assert.Null(Ask(bus, MSGType.meg_packetdata_packetresconfig, ""));
        }

        static Probe SubApps(int usertype)
        {
            new DataBase("userbean", new UserInfoBean { type = usertype, unionid = "u1" });
            TestScene.Add<PacketDataController>("packets");
            TestScene.Add<SubAppDataController>("subapps");
            var bus = Bus();
            bus.Send(new MessageBase(MSGType.meg_packetdata_loadalldata));
            return bus;
        }

        static void Import(Probe bus, params string[] ids) => bus.Send(new ObjectMessage(MSGType.MSG_SubAppDataSwitch_ImportAppInfo,
            ids.Select(id => new AppInfoBean { Cid = id, Cname = id.ToUpper(), Url = "apps/" + id, Has = true }).ToList()));

        static SubAppBean App(Probe bus, string id) => (SubAppBean)Ask(bus, MSGType.MSG_SubAppDataSwitch_SubappInfo, id);

        static Dictionary<string, SubAppBean> Haved(Probe bus)
        {
            bus.Got.Clear();
            bus.Send(new MessageBase(MSGType.MSG_SubAppDataSwitch_QueryHaved));
            return (Dictionary<string, SubAppBean>)bus.Values(MSGType.meg_appstatedata_dbaddapp).Last();
        }

        [Fact]
        public void SubApp_LoadDB_KeepsTheAccountsAppsStatedByTheirPacket()
        {
            using var scene = new TestScene();
            foreach (var id in new[] { "a_free", "b_free", "c" })
                DBHelper.CreateApp(new SubAppBean { appid = id });
            DBHelper.InsertOrReplacePacketConfigInfo(Cfg("a_free", TypeID.BoughtPacket, TypeID.NeedDownloadPacket));
            DBHelper.InsertOrReplacePacketConfigInfo(Cfg("c", TypeID.PacketNeedUpdateType));
            var bus = SubApps(1);
            bus.Send(new MessageBase(MSGType.MSG_SubAppDataSwitch_LoadDB));
            var added = (SubAppBean)Assert.Single(bus.Values(MSGType.meg_appstatedata_dbaddapp));
            Assert.Equal(("a_free", (ushort)SubAppState.upgrade), (added.appid, added.type));
            Assert.Null(DBHelper.GetSingleAppByAppID("b_free"));
            Assert.Equal(new[] { "a_free" }, Haved(bus).Keys);

            new DataBase("userbean").Value = new UserInfoBean { type = 2 };
            bus.Send(new MessageBase(MSGType.MSG_SubAppDataSwitch_LoadDB));
            Assert.Equal((ushort)SubAppState.pause, ((SubAppBean)Assert.Single(bus.Values(MSGType.meg_appstatedata_dbaddapp))).type);
            Assert.Equal(new[] { "c" }, Haved(bus).Keys);
            Assert.NotNull(DBHelper.GetSingleAppByAppID("a_free"));
        }

        [Fact]
        public void SubApp_QueryCache_DefaultAccountPlaysCustomIds()
        {
            using var scene = new TestScene();
            var bus = SubApps(0);
            bus.Send(new MessageBase(MSGType.MSG_SubAppDataSwitch_QueryCache));
            Assert.Single(bus.Values(MSGType.MSG_SubAppDataSwitch_NoApp));
            Assert.Single(bus.Values(MSGType.MSG_SubAppDataSwitch_SubscribedTheAccount));

            ExtConfig.customappid = "a,,b";
            bus.Send(new MessageBase(MSGType.MSG_SubAppDataSwitch_QueryCache));
            var apps = bus.Values(MSGType.meg_appstatedata_dbaddapp).Cast<SubAppBean>().ToList();
            Assert.Equal(new[] { "a", "b" }, apps.Select(a => a.appid));
            Assert.All(apps, a => Assert.Equal(("file://" + EngineHost.StreamingAssetsPath + "/customsubapp/vercache/",
                (ushort)SubAppState.ifinstall, new[] { (ushort)SubAppOriginType.custom }), (a.dlurl, a.type, Ids(a.tags))));
            Assert.Equal(apps, bus.Values(MSGType.meg_resload_app));
        }

        [Fact]
        public void SubApp_ImportAppInfo_AddsNewAndBuildsUpOriginTags()
        {
            using var scene = new TestScene();
            var bus = SubApps(0);
            ExtConfig.customappid = "x";
            bus.Send(new MessageBase(MSGType.MSG_SubAppDataSwitch_QueryCache));
            bus.Send(new StringMessage(MSGType.MSG_SubAppDataSwitch_CacheUpdate, "x"));
            Import(bus, "x", "y");
            var apps = Haved(bus);
            Assert.Equal(("X", 1, (ushort)SubAppState.upgrade, new[] { (ushort)SubAppOriginType.custom, (ushort)SubAppOriginType.import }),
                (apps["x"].name, apps["x"].isBuy, apps["x"].type, Ids(apps["x"].tags)));
            Assert.Equal(((ushort)SubAppState.ifinstall, "apps/y"), (apps["y"].type, apps["y"].dlurl));
        }

        [Fact]
        public void SubApp_BoughtSuc_StartsCastOnceNoAppNeedsUpgrade()
        {
            using var scene = new TestScene();
            var bus = SubApps(0);
            Import(bus, "x", "y");
            bus.Send(new StringMessage(MSGType.MSG_SubAppDataSwitch_CacheUpdate, "x"));
            bus.Send(new StringMessage(MSGType.meg_subappdata_boughtsuc, "y"));
            Assert.Empty(bus.Values(MSGType.meg_runtimedata_startcasttop));
            bus.Send(new StringMessage(MSGType.meg_subappdata_boughtsuc, "x"));
            Assert.Single(bus.Values(MSGType.meg_runtimedata_startcasttop));
            Assert.Equal((ushort)SubAppState.ifinstall, App(bus, "x").type);
            Assert.Null(DBHelper.GetSingleAppByAppID("x"));
        }

        [Fact]
        public void SubApp_SubappInfo_FromMemoryThenDatabase()
        {
            using var scene = new TestScene();
            var bus = SubApps(0);
            Import(bus, "x");
            DBHelper.CreateApp(new SubAppBean { appid = "z", name = "Z" });
            Assert.Same(bus.Values(MSGType.meg_appstatedata_dbaddapp).Last(), App(bus, "x"));
            Assert.Equal("Z", App(bus, "z").name);
            Assert.Null(App(bus, "zz"));
        }

        [Fact]
        public void SubApp_AppInfoDict_AnnouncesOneHeldApp()
        {
            using var scene = new TestScene();
            var bus = SubApps(0);
            Import(bus, "x", "y");
            bus.Got.Clear();
            bus.Send(new StringMessage(MSGType.meg_subapp_appinfodict, "y"));
            bus.Send(new StringMessage(MSGType.meg_subapp_appinfodict, "zz"));
            Assert.Equal("y", ((SubAppBean)Assert.Single(bus.Values(MSGType.meg_appstatedata_dbaddapp))).appid);
        }

        [Fact]
        public void SubApp_BoughtInstalled_StoresStateAndCountsTheDownload()
        {
            using var scene = new TestScene();
            WebConfig.updateAppDownloadCount = new WebConfigEntry { rooturl = LoopbackUrl() + "?" };
            var bus = SubApps(0);
            Import(bus, "x");
            bus.Send(new ObjectMessage(MSGType.meg_packetdata_bought, new OrderBase { CreatorID = "x" }));
            Assert.Equal((ushort)SubAppState.downloading, DBHelper.GetSingleAppByAppID("x").type);
            bus.Send(new ObjectMessage(MSGType.meg_packetdata_installed, new OrderBase { CreatorID = "x" }));
            Assert.Equal((ushort)SubAppState.upgrade, DBHelper.GetSingleAppByAppID("x").type);
            Assert.True(EngineHost.RunUntil(() => DBHelper.GetAllCountCache().Count == 1));
            Assert.Contains("cid=x", DBHelper.GetAllCountCache()[0].paramsstr);
        }

        [Fact]
        public void SubApp_ErrorAndCacheUpdate_StoreState()
        {
            using var scene = new TestScene();
            var bus = SubApps(0);
            Import(bus, "x");
            bus.Send(new StringMessage(MSGType.MSG_SubAppDataSwitch_Error, "x"));
            bus.Send(new StringMessage(MSGType.MSG_SubAppDataSwitch_Error, "zz"));
            Assert.Equal((ushort)SubAppState.downloaderror, DBHelper.GetSingleAppByAppID("x").type);
            bus.Send(new StringMessage(MSGType.MSG_SubAppDataSwitch_CacheUpdate, "x"));
            Assert.Equal((ushort)SubAppState.upgrade, DBHelper.GetSingleAppByAppID("x").type);
            Assert.Single(DBHelper.GetAppsDic());
        }

        [Fact]
        public void SubApp_AppInfoReplies_FillTheApp()
        {
            using var scene = new TestScene();
            var bus = SubApps(0);
            Import(bus, "x");
            bus.Got.Clear();
            var tex = new Texture2D(2, 2);
            foreach (var reply in new ResloadInfo[] {
                new ResloadInfo { dataid = "x", Tag = "x@texture", data = tex },
                new SubAppReleaseInfo { dataid = "x", Tag = "x@release", data = "{\"releaseid\":\"r1\",\"releasedate\":\"2020-01-02\",\"authorname\":\"A\"}" },
                new SubAppConfigInfo { dataid = "x", Tag = "x@config", data = "{\"appname\":\"App\",\"sizeinfo\":\"1MB\",\"DownSize\":\"9KB\",\"previewImageUrls\":\"p.png\",\"Version\":\"1.2\"}" },
                new ResloadInfo { dataid = "x", Tag = "x@readme", data = "hello" },
                new ResloadInfo { dataid = "zz", Tag = "zz@readme", data = "no" } })
                bus.Send(new ObjectMessage(MSGType.MSG_SubAppDataSwitch_AppInfo, reply));
            var x = App(bus, "x");
            Assert.Same(tex, x.iconTexture);
            Assert.Equal(("r1", "2020-01-02", "A", "App", "1MB", "9KB", "p.png", "1.2", "hello"),
                (x.releaseid, x.releasedate, x.authorname, x.name, x.sizeinfo, x.DownSize, x.previewImageUrls, x.version, x.intruduction));
            Assert.Single(bus.Values(MSGType.meg_appstatedata_applist));
            Assert.Equal(4, bus.Values(MSGType.meg_appstatedata_applistupdate).Count);
        }

        [Fact]
        public void SubApp_WifiOnly_PausesDownloadingApps()
        {
            using var scene = new TestScene();
            var bus = SubApps(0);
            Import(bus, "x", "y");
            App(bus, "x").tags.AddType(new TypeBase(TypeID.AppDownLoad));
            var wifionly = new ObjectMessage(MSGType.meg_systemconfigdataswitch_setting_down, new PlayerPrefsBean { Key = "OnlyWiFiDown", IntValue = 1 });
            bus.Send(wifionly);
            EngineHost.NetworkType = (int)NetState.WIFI;
            bus.Send(new ObjectMessage(MSGType.meg_systemconfigdataswitch_setting_down, new PlayerPrefsBean { Key = "OnlyWiFiDown", IntValue = 0 }));
            Assert.Empty(bus.Values(MSGType.meg_appstatemanager_pausetask));
            bus.Send(wifionly);
            Assert.Equal(new object[] { "x" }, bus.Values(MSGType.meg_appstatemanager_pausetask));
            Assert.Equal(((ushort)SubAppState.pause, (ushort)SubAppState.ifinstall), (App(bus, "x").type, App(bus, "y").type));

            bus.Got.Clear();
            new DataBase("userbean").Value = new UserInfoBean { isonlywifi = 1 };
            bus.Send(new MessageBase(MSGType.meg_systemconfigdataswitch_initover));
            Assert.Equal(new object[] { "x" }, bus.Values(MSGType.meg_appstatemanager_pausetask));
        }

        [Fact]
        public void SubApp_TokenRefresh_PausesAndFixedDropsIcons()
        {
            using var scene = new TestScene();
            var bus = SubApps(0);
            Import(bus, "x", "y");
            App(bus, "x").tags.AddType(new TypeBase(TypeID.AppDownLoad));
            App(bus, "y").iconTexture = new Texture2D(1, 1);
            bus.Send(new MessageBase(MSGType.meg_runtimedata_partly_refreshtoken));
            Assert.NotNull(App(bus, "y").iconTexture);
            bus.Send(new MessageBase(MSGType.meg_runtimedata_fixed_refreshtoken));
            Assert.Equal(new object[] { "x", "x" }, bus.Values(MSGType.meg_appstatemanager_pausetask));
            Assert.Null(App(bus, "y").iconTexture);
        }

        static string SecondsAgo(double seconds) =>
            ((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds - seconds).ToString(CultureInfo.InvariantCulture);

        static void StoreUser(string lasttime) => DBHelper.CreateUserinfo(new UserInfoBean
            { unionid = "u1", username = "N", refreshtoken = "r", lasttime = lasttime, type = (int)LoginType.WxLogin });

        static Probe WxUser(bool init = true)
        {
            TestScene.Add<WXUserDataController>("wx");
            var bus = Bus();
            if (init)
                bus.Send(new MessageBase(MSGType.MSG_UserInfo_Init));
            return bus;
        }

        static UserInfoBean CurrentUser => (UserInfoBean)new DataBase("userbean").Value;

        [Fact]
        public void WxUser_Init_LoadsLastUserAndJudgesTheToken()
        {
            using var scene = new TestScene();
            var bus = WxUser();
            Assert.Empty(bus.Values(MSGType.MSG_Guide_InitUser));
            foreach (var (lasttime, expired) in new[] { (SecondsAgo(60), 0), (SecondsAgo(ExtConfig.TOKEN_EXPIRED_TIME), 1), ("never", 1) })
            {
                StoreUser(lasttime);
                bus.Got.Clear();
                bus.Send(new MessageBase(MSGType.MSG_UserInfo_Init));
                var u = (UserInfoBean)Assert.Single(bus.Values(MSGType.MSG_Guide_InitUser));
                Assert.Equal(("u1", "r", expired, 1), (u.unionid, u.refreshtoken, u.tokenexpired, u.isonlywifi));
                Assert.Same(u, CurrentUser);
            }
        }

        [Fact]
        public void WxUser_UserInfo_SavesLastUserAndOrdersHeadImage()
        {
            using var scene = new TestScene();
            var bus = WxUser(false);
            PlayerPrefs.SetInt("u1ONLYWIFI", 0);
            bus.Send(new ObjectMessage(MSGType.MSG_UserInfo_UserInfo, new UserInfoBean { unionid = "u2", refreshtoken = "r2" }));
            bus.Send(new ObjectMessage(MSGType.MSG_UserInfo_UserInfo, new UserInfoBean { unionid = "u1", refreshtoken = "r1", lasttime = "100", headimgurl = "img/h.png" }));
            bus.Send(new ObjectMessage(MSGType.MSG_UserInfo_UserInfo, new UserInfoBean { unionid = "u1", username = "N2", refreshtoken = "" }));
            var u = DBHelper.GetLastUser((int)LoginType.WxLogin);
            Assert.Equal(("u1", "N2", "r1", "100", 0), (u.unionid, u.username, u.refreshtoken, u.lasttime, u.isonlywifi));
            Assert.Same(CurrentUser, bus.Values(MSGType.MSG_UserInfo_UserInfo).Skip(1).Select(_ => CurrentUser).First());
            var order = (ResLoadOrder)bus.Values(MSGType.meg_downloadmanager_createorder)[1];
            var info = (ResloadInfo)Assert.Single(order.needhandleRes);
            Assert.Equal(("wx@icon", "img/h.png", "@userhead", InfoType.TextureInfo, true, true), (order.CreatorID, info.path, info.Tag, info.type, order.autoAssignTask, order.autoStartTask));
            Assert.Equal(new[] { MSGType.MSG_UserInfo_GetUserHeadImgTexture, MSGType.MSG_SystemConfig_UpdateUserHeadImgTexture }, order.updateOrderTargetMsgID);
        }

        [Fact]
        public void WxUser_InitOver_ClearsUserAndStopsSystemConfigMessages()
        {
            using var scene = new TestScene();
            StoreUser(SecondsAgo(60));
            var bus = WxUser();
            bus.Send(new MessageBase(MSGType.meg_systemconfigdataswitch_setting_update));
            Assert.Single(bus.Values(MSGType.MSG_RuntimeData_refreshToken_chverfailed));
            bus.Send(new MessageBase(MSGType.MSG_UserInfo_InitOver));
            bus.Send(new MessageBase(MSGType.meg_systemconfigdataswitch_setting_update));
            Assert.Single(bus.Values(MSGType.MSG_RuntimeData_refreshToken_chverfailed));
            Assert.Null(CurrentUser);
        }

        [Fact]
        public void WxUser_OnlyWifiSettings_StoredPerUser()
        {
            using var scene = new TestScene();
            StoreUser(SecondsAgo(60));
            var bus = WxUser();
            bus.Send(new StringMessage(MSGType.MSG_UserInfo_SetISOnlyWifi, "0"));
            Assert.Equal(0, PlayerPrefs.GetInt("u1ONLYWIFI", 1));
            bus.Send(new ObjectMessage(MSGType.meg_systemconfigdataswitch_setting_down, new PlayerPrefsBean { Key = "Other", IntValue = 1 }));
            Assert.Equal(0, PlayerPrefs.GetInt("u1ONLYWIFI", 1));
            bus.Send(new ObjectMessage(MSGType.meg_systemconfigdataswitch_setting_down, new PlayerPrefsBean { Key = "OnlyWiFiDown", IntValue = 1 }));
            Assert.Equal((1, 1), (PlayerPrefs.GetInt("u1ONLYWIFI", 0), CurrentUser.isonlywifi));
        }

        [Fact]
        public void WxUser_HeadTexture_OnlyFromTextureReplies()
        {
            using var scene = new TestScene();
            StoreUser(SecondsAgo(60));
            var bus = WxUser();
            var tex = new Texture2D(1, 1);
            bus.Send(new ObjectMessage(MSGType.MSG_UserInfo_GetUserHeadImgTexture, new ResloadInfo { Tag = "@userhead", data = tex }));
            Assert.Null(CurrentUser.headImgTexture);
            bus.Send(new ObjectMessage(MSGType.MSG_UserInfo_GetUserHeadImgTexture, new ResloadInfo { Tag = "@userhead@texture", data = tex }));
            Assert.Same(tex, CurrentUser.headImgTexture);
        }

        [Fact]
        public void WxUser_GetUserBean_AnswersTheCurrentUser()
        {
            using var scene = new TestScene();
            StoreUser(SecondsAgo(60));
            var bus = WxUser();
            Assert.Same(CurrentUser, Ask(bus, MSGType.MSG_UserInfo_GetUserBean, null));
        }

        static DownResTask NewTask(string url, string folder, TaskType type = TaskType.HttpDownTask) =>
            new DownResTask { url = url, savepath = folder + "dl/file.bin", type = type };

        static void Start(Probe bus, DownResTask task)
        {
            bus.Send(new ObjectMessage(MSGType.meg_downloadmanager_createtask, task));
            bus.Send(new ObjectMessage(MSGType.meg_downloadmanager_orderstart, task));
        }

        static Probe Downloads()
        {
            TestScene.Add<ResDownloadCtrl>("downloads");
            return Bus();
        }

        [Fact]
        public void Download_FromLoopback_WritesFileAndReportsUpdates()
        {
            using var scene = new TestScene();
            using var server = new FileServer();
            var bus = Downloads();
            var task = NewTask(server.Url + "file", scene.Folder);
            Start(bus, task);
            Assert.True(EngineHost.RunUntil(() => task.isDone));
            Assert.Equal(server.Body, File.ReadAllBytes(task.savepath));
            var updates = bus.Values(MSGType.meg_asynloadmanager_stream_updata);
            Assert.True(updates.Count >= 2 && updates.All(u => u == task) && task.progress == 1);
            Assert.Empty(bus.Values(MSGType.meg_downloadmanager_taskerror));
        }

        [Fact]
        public void Download_PauseAndStop_EndTheTransfer()
        {
            using var scene = new TestScene();
            using var server = new FileServer();
            var bus = Downloads();
            server.Gate.Reset();
            var paused = NewTask(server.Url + "a", scene.Folder + "a/");
            var stopped = NewTask(server.Url + "b", scene.Folder + "b/");
            Start(bus, paused);
            Start(bus, stopped);
            bus.Send(new ObjectMessage(MSGType.meg_downloadmanager_orderpause, paused));
            bus.Send(new ObjectMessage(MSGType.meg_downloadmanager_orderstop, stopped));
            server.Gate.Set();
            EngineHost.RunUntil(() => false, 30);
            Assert.False(paused.isDone || stopped.isDone || File.Exists(paused.savepath) || File.Exists(stopped.savepath));
            Assert.Empty(bus.Values(MSGType.meg_downloadmanager_taskerror));
            bus.Send(new ObjectMessage(MSGType.meg_downloadmanager_orderstart, paused));
            Assert.True(EngineHost.RunUntil(() => paused.isDone));
        }

        [Fact]
        public void Download_Errors_MapByTaskType()
        {
            using var scene = new TestScene();
            using var server = new FileServer();
            var bus = Downloads();
            var tasks = new[] {
                NewTask(LoopbackUrl() + "file", scene.Folder + "0/", TaskType.WWWDownTask),
                NewTask(server.Url + "missing", scene.Folder + "1/", TaskType.HttpDownTask),
                NewTask(server.Url + "missing", scene.Folder + "2/", TaskType.StreamDataTask) };
            foreach (var t in tasks)
                Start(bus, t);
            Assert.True(EngineHost.RunUntil(() => bus.Values(MSGType.meg_downloadmanager_taskerror).Count == 3));
            Assert.Equal(new object[] { tasks[0], tasks[1] }, bus.Values(MSGType.MSG_DownloadManager_ResTaskError).OrderBy(t => Array.IndexOf(tasks, t)));
            Assert.Equal(new object[] { tasks[2] }, bus.Values(MSGType.meg_asynloadmanager_stream_error));
            Assert.Contains("404", tasks[1].error);
            Assert.False(tasks.Any(t => t.isDone));
        }

        [Fact]
        public void Download_StopAll_EndsEveryTask()
        {
            using var scene = new TestScene();
            using var server = new FileServer();
            var bus = Downloads();
            server.Gate.Reset();
            var tasks = new[] { NewTask(server.Url + "a", scene.Folder + "a/"), NewTask(server.Url + "b", scene.Folder + "b/") };
            foreach (var t in tasks)
                Start(bus, t);
            bus.Send(new MessageBase(MSGType.meg_downloadmanager_updatemanagerdatas));
            server.Gate.Set();
            EngineHost.RunUntil(() => false, 30);
            Assert.False(tasks.Any(t => t.isDone));
            Assert.Empty(bus.Values(MSGType.meg_downloadmanager_taskerror));
        }

        [Fact]
        public void Download_OrderError_ReachesHandleErrorAndDeliveryGoesOn()
        {
            using var scene = new TestScene();
            var bus = Downloads();
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                bus.Send(new ObjectMessage(MSGType.meg_downloadmanager_ordererror, "order-7"));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("message " + MSGType.meg_downloadmanager_ordererror + ": order-7", log.ToString());
            Assert.Single(bus.Values(MSGType.meg_downloadmanager_ordererror));
        }

        [Fact]
        public void PacketResDownloadOrder_DeletesEveryResOfThePath()
        {
            var order = new PacketResDownloadOrder();
            var infos = new[] { "a", "b", "a" }.Select(p => new PacketResInfo { path = p }).ToList();
            order.needhandleRes.AddRange(infos);
            order.deleteNeedHandleRes("a");
            Assert.Equal(new InfoBase[] { infos[1] }, order.needhandleRes);
            Assert.Equal((OrderType.downloadResOrder, ResState.ResState_UseRemote, ResState.ResState_UseRemote), (order.type, infos[0].state, infos[2].state));
            order.deleteself();
            Assert.Empty(order.needhandleRes);
        }

        [Fact]
        public void JsonHelper_StringsByAppid_MissingFileKeyOrNonString()
        {
            using var scene = new TestScene();
            Dictionary<string, string> got = new Dictionary<string, string>();
            JsonHelper.getStringsByAppid("a1", new[] { "name" }, r => got = r);
            Assert.Null(got);
            Directory.CreateDirectory(scene.Folder + "cache/a1");
            File.WriteAllText(scene.Folder + "cache/a1/a1.json", "{\"name\":\"N\",\"size\":3}");
            JsonHelper.getStringsByAppid("a1", new[] { "name", "missing" }, r => got = r);
            Assert.Equal(new Dictionary<string, string> { ["name"] = "N" }, got);
            JsonHelper.getStringsByAppid("a1", new[] { "size" }, r => got = r);
            Assert.Null(got);
        }

        [Fact]
        public void JsonHelper_ReadPacketResConfig_FillsTheGivenConfig()
        {
            var c = new PacketResConfig();
            Assert.Same(c, JsonHelper.ReadPacketResConfig("{\"appid\":\"p1\",\"appname\":\"P\",\"template\":\"t\",\"icon\":\"i\",\"maxver\":\"3\",\"minver\":1}", c));
            Assert.Equal(("p1", "P", "t", "i", 3, 1), (c.packetid, c.packetname, c.scenetemplate, c.packeticonpath, c.maxver, c.minver));
            Assert.ThrowsAny<Exception>(() => JsonHelper.ReadPacketResConfig("{\"appid\":\"p1\"}", c));
        }

        [Fact]
        public void JsonHelper_SaveThenLoad_RoundTripsSettings()
        {
            using var scene = new TestScene();
            string cwd = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(scene.Folder + "BuildSupport");
            Directory.SetCurrentDirectory(scene.Folder);
            try
            {
                (ExtConfig.APPID, ExtConfig.TOKEN_EXPIRED_TIME, WebConfig.getAppList.rooturl) = ("m1", 60, "list/");
                JsonHelper.saveExtConfigToJson();
                JsonHelper.saveHttpConfigToJson();
                JsonHelper.saveErrorStrToJson();
                (ExtConfig.APPID, ExtConfig.TOKEN_EXPIRED_TIME, WebConfig.getAppList) = ("", 0, new WebConfigEntry());
                var errors = TipString.errors;
                JsonHelper.loadExtConfigJSON(File.ReadAllText("BuildSupport/extconfig.json"));
                JsonHelper.loadHttpConfigJSON(File.ReadAllText("BuildSupport/httpconfig.json"));
                JsonHelper.loadErrorStrConfigJSON(File.ReadAllText("BuildSupport/errorstr.json"));
                Assert.Equal(("m1", 60, "list/"), (ExtConfig.APPID, ExtConfig.TOKEN_EXPIRED_TIME, WebConfig.getAppList.rooturl));
                Assert.NotSame(errors, TipString.errors);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                (ExtConfig.APPID, ExtConfig.TOKEN_EXPIRED_TIME, WebConfig.getAppList) = ("", 2592000, new WebConfigEntry());
            }
        }
    }
}
