/*
 * Drives the controllers that talk over the message bus, and a few static helpers, through a
 * TestScene, asserting on what they store through DBHelper and on the messages they send back.
 * Controller tests build their scene through a helper that adds the controllers, then a Probe, and
 * then sends the message that starts them. Ask puts a question to a controller and returns its one
 * answer, and Of picks a kind of message out of the Probe's record. The download tests share one
 * HttpListener on a loopback port, which serves a fixed body for any path and a 404 for /missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ObdaZa;
using UnityEngine;
using Xunit;
using static ObdaZa.MSGType;

namespace Program.Tests
{
    public class ObdaZaTests
    {
        /// <summary>Added after the controllers, it hears every id: records what they send, and sends as the app does.</summary>
        public class Probe : DataControllerBase
        {
            /// <summary>
            /// Every message HandleMessage received, in arrival order; tests clear it when they
            /// want to look only at what a later step sends.
            /// </summary>
            public readonly List<MessageBase> Got = new List<MessageBase>();
            /// <summary>
            /// Reads each public field of MSGType with GetValue(null) and unboxes it to ushort, so
            /// each such field must be a static ushort; an id added to MSGType is heard with no
            /// change here.
            /// </summary>
            void Awake() => RegisterSelf(this, typeof(MSGType).GetFields().Select(f => (ushort)f.GetValue(null)).ToArray());
            public void Send(MessageBase msg) => SendMsg(msg);
            public void Msg(ushort id) => SendMsg(new MessageBase(id));
            public void Obj(ushort id, object value) => SendMsg(new ObjectMessage(id, value));
            public void Str(ushort id, string value) => SendMsg(new StringMessage(id, value));
            public override bool HandleMessage(MessageBase msg)
            {
                // Keeps the message object itself, so tests can compare payloads by reference
                // (Assert.Same) with what the controllers sent.
                Got.Add(msg);
                return true;
            }
            /// <summary>
            /// Unwraps each matching message to its payload: an ObjectMessage gives its value, a
            /// StringMessage its string, and any other message is returned as is.
            /// </summary>
            public List<object> Of(ushort id) => Got.Where(m => m.msgID == id)
                .Select(m => m is ObjectMessage o ? o.value : m is StringMessage s ? s.value : m).ToList();
        }

        /// <summary>
        /// 300000 bytes counting 0 to 255 over and over, since the cast to byte wraps; the file
        /// test compares the saved file with it byte for byte and expects at least two progress
        /// updates while it downloads.
        /// </summary>
        static readonly byte[] Body = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
        /// <summary>
        /// Lazy, so the listener starts only when a download test first reads Server.Value, and
        /// then only once for all tests; the listener is local to this lambda and nothing stops it.
        /// </summary>
        static readonly Lazy<string> Server = new Lazy<string>(() =>
        {
            var listener = new HttpListener();
            // Callers build request URLs as Server.Value plus a name, so the prefix must end in
            // '/', which HttpListener also requires.
            listener.Prefixes.Add(TestScene.LoopbackUrl());
            listener.Start();
            // The accept loop runs in the background; each request is answered on its own task, so
            // several downloads started in one test are served at the same time.
            Task.Run(async () =>
            {
                while (true)
                {
                    var ctx = await listener.GetContextAsync();
                    _ = Task.Run(() =>
                    {
                        // Any path other than /missing gets the same Body, so tests can use names
                        // such as file, a, b and c freely; /missing gets a 404, which the error
                        // test expects to find in the task's error text.
                        if (ctx.Request.Url.AbsolutePath == "/missing")
                            ctx.Response.StatusCode = 404;
                        else
                            ctx.Response.OutputStream.Write(Body);
                        // Closing the response ends it; in the 404 branch this sends the status
                        // with no body.
                        ctx.Response.Close();
                    });
                }
            });
            // The prefix itself is returned, so a test appends only a path to it.
            return listener.Prefixes.First();
        });

        /// <summary>
        /// The EventMessage carries a callback that stores the answer array, and the controller
        /// must call it before SendMsg returns; Assert.Single then fails if the callback never ran
        /// (got is still null) or gave other than exactly one item.
        /// </summary>
        static object Ask(Probe bus, ushort id, string key)
        {
            object[] got = null;
            bus.Send(new EventMessage(id, d => got = d, key));
            return Assert.Single(got);
        }

        /// <summary>
        /// Tag ids are joined in list order, so tags with ids 304 then 303 give "304,303";
        /// assertions depend on that order.
        /// </summary>
        static string Ids(TypeTags tags) => string.Join(",", tags.types.Select(t => t.id));

        /// <summary>
        /// SubApp states are compared with ushort type fields, hence the cast.
        /// </summary>
        static ushort St(SubAppState s) => (ushort)s;

        static PacketResConfig Cfg(string id, params ushort[] tags)
        {
            var c = new PacketResConfig { packetid = id };
            foreach (var t in tags)
                c.Tags.AddType(new TypeBase(t));
            return c;
        }

        /// <summary>
        /// Reads the stored config back through DBHelper; the indexer throws KeyNotFoundException
        /// if the id has been removed.
        /// </summary>
        static PacketResConfig Stored(string id) => DBHelper.GetPacketsDic()[id];

        /// <summary>
        /// Configs are inserted first, so the load finds them, and the controller is added before
        /// the Probe.
        /// </summary>
        static Probe Packets(params PacketResConfig[] configs)
        {
            foreach (var c in configs)
                DBHelper.InsertOrReplacePacketConfigInfo(c);
            TestScene.Add<PacketDataController>("packets");
            var bus = TestScene.Add<Probe>("probe");
            // Starts the controller; whatever it sends in reply lands in bus.Got.
            bus.Msg(meg_packetdata_loadalldata);
            return bus;
        }

        [Fact]
        public void PacketData_LoadAllAndConfigQuery()
        {
            using var scene = new TestScene();
            // p1 carries NeedDownloadPacket and p2 has no tags: both are sent for checking, in
            // insertion order, while haveexistpacket fires only once, for a config whose tags read
            // "303".
            var bus = Packets(Cfg("p1", TypeID.NeedDownloadPacket), Cfg("p2"));
            Assert.Equal(new[] { "p1", "p2" }, bus.Of(meg_packetdata_needcheckpacket).Select(v => ((PacketResConfig)v).packetid));
            Assert.Equal("303", Ids(((PacketResConfig)Assert.Single(bus.Of(meg_packetdata_haveexistpacket))).Tags));
            Assert.Equal("p2", ((PacketResConfig)Ask(bus, meg_packetdata_packetresconfig, "p2")).packetid);
            // An unknown key and an empty key both get one null answer, not a callback that never
            // runs.
            Assert.Null(Ask(bus, meg_packetdata_packetresconfig, "zz"));
            Assert.Null(Ask(bus, meg_packetdata_packetresconfig, ""));
        }

        [Fact]
        public void PacketData_StateMessages_NewestWins()
        {
            using var scene = new TestScene();
            var bus = Packets(Cfg("p1", TypeID.BoughtPacket));
            // packetverinfo stores Rooturl as the url, and the stored tags then read exactly
            // "304".
            bus.Obj(meg_packetdata_packetverinfo, new PacketVerInfo { packetid = "p1", Rooturl = "r/" });
            Assert.Equal(("r/", "304"), (Stored("p1").url, Ids(Stored("p1").Tags)));
            // Bought, installed and updated each set the ResStateType value; after all three it is
            // 302.
            foreach (var id in new[] { meg_packetdata_bought, meg_packetdata_installed, meg_packetdata_updated })
                bus.Obj(id, new OrderBase { CreatorID = "p1" });
            Assert.Equal(302, Stored("p1").Tags.GetOneType(TypeID.ResStateType));
            // Sending bought again makes it the newest state, and the list keeps all four ids in
            // the order asserted; the order for unknown zz adds no row, so only one config is
            // stored.
            bus.Obj(meg_packetdata_bought, new OrderBase { CreatorID = "p1" });
            bus.Obj(meg_packetdata_bought, new OrderBase { CreatorID = "zz" });
            Assert.Equal(("304,303,302,301", TypeID.BoughtPacket, 1), (Ids(Stored("p1").Tags), Stored("p1").Tags.GetOneType(TypeID.ResStateType), DBHelper.GetPacketsDic().Count));
        }

        [Fact]
        public void PacketData_CheckExistResInfo()
        {
            using var scene = new TestScene();
            var bus = Packets(Cfg("p1"));
            var order = new OrderBase { CreatorID = "p1" };
            // The controller parses this JSON into the stored config: maxver arrives as a string
            // and minver as a number, and both end up as the ints 3 and 1.
            order.needhandleRes.Add(new ResloadInfo { data = "{\"appid\":\"p1\",\"appname\":\"P\",\"template\":\"t\",\"icon\":\"i\",\"maxver\":\"3\",\"minver\":1}" });
            bus.Obj(meg_packetdata_checkExistresinfoneedhandle, order);
            var c = Stored("p1");
            Assert.Equal(("P", "t", "i", 3, 1), (c.packetname, c.scenetemplate, c.packeticonpath, c.maxver, c.minver));
            Assert.Equal("P", ((PacketResConfig)Assert.Single(bus.Of(meg_packetdata_haveexistpacket))).packetname);
        }

        [Fact]
        public void PacketData_ErrorReset()
        {
            using var scene = new TestScene();
            var bus = Packets(Cfg("p1"), Cfg("p2"));
            // Resetting p1 reports it once on meg_packetdata_error with tags "305" and deletes its
            // row, so a later lookup answers null; resetting unknown zz sends no error.
            bus.Str(meg_packetdata_errortask_reset, "p1");
            bus.Str(meg_packetdata_errortask_reset, "zz");
            Assert.Equal("305", Ids(((PacketResConfig)Assert.Single(bus.Of(meg_packetdata_error))).Tags));
            Assert.Equal(new[] { "p2" }, DBHelper.GetPacketsDic().Keys);
            Assert.Null(Ask(bus, meg_packetdata_packetresconfig, "p1"));
        }

        /// <summary>
        /// Sets the user type in the shared userbean slot before the controllers start, loads
        /// packet data and imports the app infos with Cname set to the upper-cased Cid (y is named
        /// Y), then clears Got so a test sees only its own traffic.
        /// </summary>
        static Probe SubApps(int usertype = 0, params string[] imported)
        {
            new DataBase("userbean", new UserInfoBean { type = usertype });
            TestScene.Add<PacketDataController>("packets");
            TestScene.Add<SubAppDataController>("subapps");
            var bus = TestScene.Add<Probe>("probe");
            bus.Msg(meg_packetdata_loadalldata);
            bus.Obj(MSG_SubAppDataSwitch_ImportAppInfo, imported.Select(id => new AppInfoBean { Cid = id, Cname = id.ToUpper() }).ToList());
            bus.Got.Clear();
            return bus;
        }

        /// <summary>
        /// Returns the controller's own SubAppBean; some tests change it directly (tags,
        /// iconTexture).
        /// </summary>
        static SubAppBean App(Probe bus, string id) => (SubAppBean)Ask(bus, MSG_SubAppDataSwitch_SubappInfo, id);

        static ushort StoredState(string id) => DBHelper.GetSingleAppByAppID(id).type;

        /// <summary>
        /// QueryHaved answers on meg_appstatedata_dbaddapp with a dictionary keyed by appid; Got is
        /// cleared first so that Single sees only this answer.
        /// </summary>
        static IEnumerable<string> Haved(Probe bus)
        {
            bus.Got.Clear();
            bus.Msg(MSG_SubAppDataSwitch_QueryHaved);
            return ((Dictionary<string, SubAppBean>)Assert.Single(bus.Of(meg_appstatedata_dbaddapp))).Keys;
        }

        [Fact]
        public void SubApp_LoadDB_FreeThenPaidAccount()
        {
            using var scene = new TestScene();
            // Three stored apps: a_free is bought and needs download, c needs an update, and
            // b_free has no config at all.
            foreach (var id in new[] { "a_free", "b_free", "c" })
                DBHelper.CreateApp(new SubAppBean { appid = id });
            DBHelper.InsertOrReplacePacketConfigInfo(Cfg("a_free", TypeID.BoughtPacket, TypeID.NeedDownloadPacket));
            DBHelper.InsertOrReplacePacketConfigInfo(Cfg("c", TypeID.PacketNeedUpdateType));
            // With user type 1 the load announces one app, in upgrade state, reports only a_free
            // as haved and deletes b_free from the database.
            var bus = SubApps(1);
            bus.Msg(MSG_SubAppDataSwitch_LoadDB);
            Assert.Equal(St(SubAppState.upgrade), ((SubAppBean)Assert.Single(bus.Of(meg_appstatedata_dbaddapp))).type);
            Assert.Equal(new[] { "a_free" }, Haved(bus));
            Assert.Null(DBHelper.GetSingleAppByAppID("b_free"));

            // After the switch to type 2 a reload announces one paused app and reports only c, yet
            // a_free is still stored.
            new DataBase("userbean").Value = new UserInfoBean { type = 2 };
            bus.Got.Clear();
            bus.Msg(MSG_SubAppDataSwitch_LoadDB);
            Assert.Equal(St(SubAppState.pause), ((SubAppBean)Assert.Single(bus.Of(meg_appstatedata_dbaddapp))).type);
            Assert.Equal(new[] { "c" }, Haved(bus));
            Assert.NotNull(DBHelper.GetSingleAppByAppID("a_free"));
        }

        [Fact]
        public void SubApp_QueryCache_DefaultAccount()
        {
            using var scene = new TestScene();
            var bus = SubApps();
            // With no custom ids, QueryCache answers with two messages split between NoApp and
            // SubscribedTheAccount; only their total is fixed.
            ExtConfig.customappid = "";
            bus.Msg(MSG_SubAppDataSwitch_QueryCache);
            Assert.Equal(2, bus.Of(MSG_SubAppDataSwitch_NoApp).Count + bus.Of(MSG_SubAppDataSwitch_SubscribedTheAccount).Count);
            // Empty entries between commas are skipped: "a,,b" gives apps a and b, each with the
            // vercache folder under StreamingAssetsPath as dlurl, state ifinstall and the single
            // tag 101, and each is also sent for loading on meg_resload_app.
            ExtConfig.customappid = "a,,b";
            bus.Msg(MSG_SubAppDataSwitch_QueryCache);
            var apps = bus.Of(meg_appstatedata_dbaddapp).Cast<SubAppBean>().ToList();
            Assert.Equal(new[] { "a", "b" }, apps.Select(a => a.appid));
            Assert.All(apps, a => Assert.Equal(("file://" + EngineHost.StreamingAssetsPath + "/customsubapp/vercache/", St(SubAppState.ifinstall), "101"),
                (a.dlurl, a.type, Ids(a.tags))));
            Assert.Equal(apps, bus.Of(meg_resload_app));
            // ExtConfig.customappid is static and shared between tests, so the test sets it back
            // to empty.
            ExtConfig.customappid = "";
        }

        [Fact]
        public void SubApp_ImportAppInfo_OriginTagsBuildUp()
        {
            using var scene = new TestScene();
            ExtConfig.customappid = "x";
            var bus = SubApps();
            // x first comes from the custom list with tag 101; CacheUpdate and the import with Has
            // = true then name it X, set isBuy to 1, add tag 103 and move it to upgrade.
            bus.Msg(MSG_SubAppDataSwitch_QueryCache);
            bus.Str(MSG_SubAppDataSwitch_CacheUpdate, "x");
            // y is imported without Has and still shows up in the haved set.
            bus.Obj(MSG_SubAppDataSwitch_ImportAppInfo, new List<AppInfoBean> { new AppInfoBean { Cid = "x", Cname = "X", Has = true }, new AppInfoBean { Cid = "y" } });
            var x = App(bus, "x");
            Assert.Equal(("X", 1, St(SubAppState.upgrade), "101,103"), (x.name, x.isBuy, x.type, Ids(x.tags)));
            Assert.Equal(new[] { "x", "y" }, Haved(bus));
            ExtConfig.customappid = "";
        }

        [Fact]
        public void SubApp_SubappInfoAndAppInfoDict()
        {
            using var scene = new TestScene();
            var bus = SubApps(0, "x", "y");
            // z is written straight to the database after the controller has loaded, yet
            // SubappInfo still finds it; unknown zz answers null.
            DBHelper.CreateApp(new SubAppBean { appid = "z", name = "Z" });
            Assert.Equal(("Y", "Z", null), (App(bus, "y").name, App(bus, "z").name, App(bus, "zz")));
            // appinfodict announces y as the same object SubappInfo returns; z, known only from
            // the database, is not announced.
            bus.Str(meg_subapp_appinfodict, "y");
            bus.Str(meg_subapp_appinfodict, "z");
            Assert.Same(App(bus, "y"), Assert.Single(bus.Of(meg_appstatedata_dbaddapp)));
        }

        [Fact]
        public void SubApp_StateMessages_Stored()
        {
            using var scene = new TestScene();
            // The count upload that installed starts goes to this URL; it is expected to end up in
            // the count cache with cid=x in its parameters.
            WebConfig.updateAppDownloadCount = new WebConfigEntry { rooturl = TestScene.LoopbackUrl() + "?" };
            var bus = SubApps(0, "x", "y");
            // Each message writes a new state to the app's row: bought sets downloading, Error
            // sets downloaderror and installed sets upgrade.
            bus.Obj(meg_packetdata_bought, new OrderBase { CreatorID = "x" });
            Assert.Equal(St(SubAppState.downloading), StoredState("x"));
            bus.Str(MSG_SubAppDataSwitch_Error, "x");
            Assert.Equal(St(SubAppState.downloaderror), StoredState("x"));
            // CacheUpdate and installed for unknown zz add no row, so only x is stored.
            bus.Str(MSG_SubAppDataSwitch_CacheUpdate, "zz");
            bus.Obj(meg_packetdata_installed, new OrderBase { CreatorID = "zz" });
            bus.Obj(meg_packetdata_installed, new OrderBase { CreatorID = "x" });
            Assert.Equal((St(SubAppState.upgrade), 1), (StoredState("x"), DBHelper.GetAppsDic().Count));
            // The count upload runs asynchronously, so the cache is polled until its row appears.
            Assert.True(EngineHost.RunUntil(() => DBHelper.GetAllCountCache().Count == 1));
            Assert.Contains("&cid=x&", DBHelper.GetAllCountCache()[0].paramsstr);
            WebConfig.updateAppDownloadCount = new WebConfigEntry();

            // boughtsuc for y, which has no row, sends nothing; for x it sends startcasttop, sets
            // x back to ifinstall and removes its row, leaving the table empty.
            bus.Str(meg_subappdata_boughtsuc, "y");
            Assert.Empty(bus.Of(meg_runtimedata_startcasttop));
            bus.Str(meg_subappdata_boughtsuc, "x");
            Assert.Single(bus.Of(meg_runtimedata_startcasttop));
            Assert.Equal((St(SubAppState.ifinstall), 0), (App(bus, "x").type, DBHelper.GetAppsDic().Count));
        }

        [Fact]
        public void SubApp_AppInfoReplies()
        {
            using var scene = new TestScene();
            var bus = SubApps(0, "x");
            var tex = new Texture2D(2, 2);
            // Each reply names its part after the '@' in Tag: texture gives iconTexture, release
            // and config carry JSON for authorname, name and version, and readme gives the
            // introduction; the reply for unknown zz changes nothing.
            foreach (var reply in new[] {
                new ResloadInfo { dataid = "x", Tag = "x@texture", data = tex },
                new SubAppReleaseInfo { dataid = "x", Tag = "x@release", data = "{\"authorname\":\"A\"}" },
                new SubAppConfigInfo { dataid = "x", Tag = "x@config", data = "{\"appname\":\"N\",\"Version\":\"1.2\"}" },
                new ResloadInfo { dataid = "x", Tag = "x@readme", data = "hi" },
                new ResloadInfo { dataid = "zz", Tag = "zz@readme" } })
                bus.Obj(MSG_SubAppDataSwitch_AppInfo, reply);
            var x = App(bus, "x");
            Assert.Equal((tex, "A", "N", "1.2", "hi"), (x.iconTexture, x.authorname, x.name, x.version, x.intruduction));
            // One applist and four applistupdate messages, matching the four replies for x.
            Assert.Equal((1, 4), (bus.Of(meg_appstatedata_applist).Count, bus.Of(meg_appstatedata_applistupdate).Count));
        }

        [Fact]
        public void SubApp_WifiOnlyAndTokenRefresh_Pause()
        {
            using var scene = new TestScene();
            var bus = SubApps(0, "x", "y");
            // x gets the AppDownLoad tag, so it counts as downloading; y gets a texture, so the
            // test can check when that texture is dropped.
            App(bus, "x").tags.AddType(new TypeBase(TypeID.AppDownLoad));
            App(bus, "y").iconTexture = new Texture2D(1, 1);
            var wifionly = new PlayerPrefsBean { Key = "OnlyWiFiDown", IntValue = 1 };
            // On WiFi, turning the WiFi-only setting on and then off pauses nothing.
            EngineHost.NetworkType = (int)NetState.WIFI;
            bus.Obj(meg_systemconfigdataswitch_setting_down, wifionly);
            bus.Obj(meg_systemconfigdataswitch_setting_down, new PlayerPrefsBean { Key = "OnlyWiFiDown" });
            Assert.Empty(bus.Of(meg_appstatemanager_pausetask));
            EngineHost.NetworkType = 0; // mobile data
            // From here on, the test expects four pause requests for x in total, across this
            // setting change, initover with isonlywifi set and the two token refreshes.
            bus.Obj(meg_systemconfigdataswitch_setting_down, wifionly);
            new DataBase("userbean").Value = new UserInfoBean { isonlywifi = 1 };
            bus.Msg(meg_systemconfigdataswitch_initover);
            bus.Msg(meg_runtimedata_partly_refreshtoken);
            // After a partial token refresh, x is paused, y stays ifinstall and keeps its texture;
            // only the fixed refresh below drops y's texture.
            Assert.Equal((St(SubAppState.pause), St(SubAppState.ifinstall)), (App(bus, "x").type, App(bus, "y").type));
            Assert.NotNull(App(bus, "y").iconTexture);
            bus.Msg(meg_runtimedata_fixed_refreshtoken);
            Assert.Equal(new object[] { "x", "x", "x", "x" }, bus.Of(meg_appstatemanager_pausetask));
            Assert.Null(App(bus, "y").iconTexture);
        }

        /// <summary>
        /// Seconds since the Unix epoch minus the offset, as invariant-culture text, which is how
        /// lasttime is stored: SecondsAgo(60) is one minute before now.
        /// </summary>
        static string SecondsAgo(double seconds) =>
            ((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds - seconds).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads the shared user slot again on each access, so it sees a user the controller has
        /// put in place of the old one.
        /// </summary>
        static UserInfoBean User => (UserInfoBean)new DataBase("userbean").Value;

        static void StoreUser(string lasttime) =>
            DBHelper.CreateUserinfo(new UserInfoBean { unionid = "u1", refreshtoken = "r", lasttime = lasttime, type = (int)LoginType.WxLogin });

        /// <summary>
        /// A null lasttime stores no user, so Init starts with an empty database.
        /// </summary>
        static Probe WxUser(string lasttime)
        {
            if (lasttime != null)
                StoreUser(lasttime);
            TestScene.Add<WXUserDataController>("wx");
            var bus = TestScene.Add<Probe>("probe");
            bus.Msg(MSG_UserInfo_Init);
            return bus;
        }

        [Fact]
        public void WxUser_Init_TokenValidOrExpired()
        {
            using var scene = new TestScene();
            // With no stored user, Init sends no MSG_Guide_InitUser, and GetUserBean answers null
            // even after SetISOnlyWifi.
            var bus = WxUser(null);
            Assert.Empty(bus.Of(MSG_Guide_InitUser));
            bus.Str(MSG_UserInfo_SetISOnlyWifi, "0");
            Assert.Null(Ask(bus, MSG_UserInfo_GetUserBean, null));
            // A lasttime one minute old keeps the token valid, while one at least
            // TOKEN_EXPIRED_TIME seconds old or text that is not a number marks it expired; each
            // pass stores the user again and re-runs Init, and isonlywifi reads 1 each time.
            foreach (var (lasttime, expired) in new[] { (SecondsAgo(60), 0), (SecondsAgo(ExtConfig.TOKEN_EXPIRED_TIME), 1), ("never", 1) })
            {
                StoreUser(lasttime);
                bus.Msg(MSG_UserInfo_Init);
                Assert.Same(User, bus.Of(MSG_Guide_InitUser).Last());
                Assert.Equal(("u1", "r", expired, 1), (User.unionid, User.refreshtoken, User.tokenexpired, User.isonlywifi));
            }
        }

        [Fact]
        public void WxUser_UserInfo_SavedWithHeadOrder()
        {
            using var scene = new TestScene();
            var bus = WxUser(null);
            // The preference key is the unionid followed by ONLYWIFI; the 0 stored here is what
            // the saved user's isonlywifi must read.
            PlayerPrefs.SetInt("u1ONLYWIFI", 0);
            // u2 is saved first, then u1 twice: the second u1 update sets username, while its
            // empty refreshtoken and its missing lasttime leave r1 and 100 in place, and
            // GetLastUser returns u1.
            bus.Obj(MSG_UserInfo_UserInfo, new UserInfoBean { unionid = "u2", refreshtoken = "r2" });
            bus.Obj(MSG_UserInfo_UserInfo, new UserInfoBean { unionid = "u1", refreshtoken = "r1", lasttime = "100", headimgurl = "h" });
            bus.Obj(MSG_UserInfo_UserInfo, new UserInfoBean { unionid = "u1", username = "N", refreshtoken = "" });
            var u = DBHelper.GetLastUser((int)LoginType.WxLogin);
            Assert.Equal(("u1", "N", "r1", "100", 0), (u.unionid, u.username, u.refreshtoken, u.lasttime, u.isonlywifi));
            // The second order created is the head-image request: one texture info for path h
            // tagged @userhead, whose results go to the two listed message ids.
            var order = (ResLoadOrder)bus.Of(meg_downloadmanager_createorder)[1];
            var info = (ResloadInfo)Assert.Single(order.needhandleRes);
            Assert.Equal(("wx@icon", "h", "@userhead", InfoType.TextureInfo), (order.CreatorID, info.path, info.Tag, info.type));
            Assert.Equal(new[] { MSG_UserInfo_GetUserHeadImgTexture, MSG_SystemConfig_UpdateUserHeadImgTexture }, order.updateOrderTargetMsgID);
        }

        [Fact]
        public void WxUser_OnlyWifiThenInitOver()
        {
            using var scene = new TestScene();
            var bus = WxUser(SecondsAgo(60));
            bus.Str(MSG_UserInfo_SetISOnlyWifi, "0");
            // A key other than OnlyWiFiDown leaves the preference alone; OnlyWiFiDown with
            // IntValue 1 sets both the preference and the live user.
            bus.Obj(meg_systemconfigdataswitch_setting_down, new PlayerPrefsBean { Key = "Other", IntValue = 1 });
            Assert.Equal(0, PlayerPrefs.GetInt("u1ONLYWIFI", 1));
            bus.Obj(meg_systemconfigdataswitch_setting_down, new PlayerPrefsBean { Key = "OnlyWiFiDown", IntValue = 1 });
            Assert.Equal((1, 1), (PlayerPrefs.GetInt("u1ONLYWIFI", 0), User.isonlywifi));
            // Two setting updates around InitOver and then turning WiFi-only off lead to exactly
            // one refreshToken_chverfailed and an empty user slot, while the preference keeps 1.
            bus.Msg(meg_systemconfigdataswitch_setting_update);
            bus.Msg(MSG_UserInfo_InitOver);
            bus.Msg(meg_systemconfigdataswitch_setting_update);
            bus.Obj(meg_systemconfigdataswitch_setting_down, new PlayerPrefsBean { Key = "OnlyWiFiDown" });
            Assert.Single(bus.Of(MSG_RuntimeData_refreshToken_chverfailed));
            Assert.Equal((null, 1), (User, PlayerPrefs.GetInt("u1ONLYWIFI", 0)));
        }

        [Fact]
        public void WxUser_HeadTextureAndGetUserBean()
        {
            using var scene = new TestScene();
            var bus = WxUser(SecondsAgo(60));
            var tex = new Texture2D(1, 1);
            // A Tag of just "@userhead" is ignored; only a reply tagged "@userhead@texture" sets
            // the head texture.
            bus.Obj(MSG_UserInfo_GetUserHeadImgTexture, new ResloadInfo { Tag = "@userhead", data = tex });
            Assert.Null(User.headImgTexture);
            bus.Obj(MSG_UserInfo_GetUserHeadImgTexture, new ResloadInfo { Tag = "@userhead@texture", data = tex });
            Assert.Same(tex, ((UserInfoBean)Ask(bus, MSG_UserInfo_GetUserBean, null)).headImgTexture);
        }

        /// <summary>
        /// Each task is created and then started; bus.Got.Count at that moment numbers the task's
        /// folder under the given one.
        /// </summary>
        static Probe Downloads(string folder, params (string url, TaskType type)[] tasks)
        {
            TestScene.Add<ResDownloadCtrl>("downloads");
            var bus = TestScene.Add<Probe>("probe");
            foreach (var (url, type) in tasks)
            {
                var task = new DownResTask { url = url, savepath = folder + bus.Got.Count + "/file", type = type };
                bus.Obj(meg_downloadmanager_createtask, task);
                bus.Obj(meg_downloadmanager_orderstart, task);
            }
            return bus;
        }

        /// <summary>
        /// The tasks are read back from the Probe's record of the createtask messages it sent, in
        /// creation order.
        /// </summary>
        static List<DownResTask> Tasks(Probe bus) => bus.Of(meg_downloadmanager_createtask).Cast<DownResTask>().ToList();

        [Fact]
        public void Download_FileWithUpdates()
        {
            using var scene = new TestScene();
            var bus = Downloads(scene.Folder, (Server.Value + "file", TaskType.HttpDownTask));
            var task = Tasks(bus)[0];
            Assert.True(EngineHost.RunUntil(() => task.isDone));
            Assert.Equal(Body, File.ReadAllBytes(task.savepath));
            var updates = bus.Of(meg_asynloadmanager_stream_updata);
            // At least two progress updates, each carrying this same task, and a final progress of
            // 1.
            Assert.True(updates.Count >= 2 && updates.All(u => u == task) && task.progress == 1);
        }

        [Fact]
        public void Download_PauseStopAndStopAll()
        {
            using var scene = new TestScene();
            // a is paused and b stopped; according to the assertions no task finishes, writes a
            // file or reports an error over the wait that follows, and starting a again lets it
            // complete.
            var bus = Downloads(scene.Folder, (Server.Value + "a", 0), (Server.Value + "b", 0), (Server.Value + "c", 0));
            var tasks = Tasks(bus);
            bus.Obj(meg_downloadmanager_orderpause, tasks[0]);
            bus.Obj(meg_downloadmanager_orderstop, tasks[1]);
            bus.Msg(meg_downloadmanager_updatemanagerdatas);
            // The condition never holds, so this only lets the given number of frames pass.
            EngineHost.RunUntil(() => false, 30);
            Assert.False(tasks.Any(t => t.isDone || File.Exists(t.savepath)));
            Assert.Empty(bus.Of(meg_downloadmanager_taskerror));
            bus.Obj(meg_downloadmanager_orderstart, tasks[0]);
            Assert.True(EngineHost.RunUntil(() => tasks[0].isDone));
        }

        [Fact]
        public void Download_ErrorsMapByTaskType()
        {
            using var scene = new TestScene();
            // Three failing tasks: a WWW task to a loopback URL and an Http task to /missing are
            // reported on ResTaskError, the stream task on stream_error, and all three on
            // taskerror.
            var bus = Downloads(scene.Folder, (TestScene.LoopbackUrl(), TaskType.WWWDownTask),
                (Server.Value + "missing", TaskType.HttpDownTask), (Server.Value + "missing", TaskType.StreamDataTask));
            var tasks = Tasks(bus);
            Assert.True(EngineHost.RunUntil(() => bus.Of(meg_downloadmanager_taskerror).Count == 3));
            // The errors arrive in no fixed order, so they are sorted by creation index before the
            // comparison.
            Assert.Equal(tasks.Take(2), bus.Of(MSG_DownloadManager_ResTaskError).OrderBy(t => tasks.IndexOf((DownResTask)t)));
            Assert.Equal(tasks[2], Assert.Single(bus.Of(meg_asynloadmanager_stream_error)));
            Assert.Contains("404", tasks[1].error);
        }

        [Fact]
        public void Download_OrderErrorReachesHandleError()
        {
            using var scene = new TestScene();
            var bus = Downloads(null);
            // Console output is captured to check that ordererror is logged with its id and
            // payload; the old writer is put back right after the send.
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            bus.Obj(meg_downloadmanager_ordererror, "order-7");
            Console.SetOut(console);
            Assert.Contains("message " + meg_downloadmanager_ordererror + ": order-7", log.ToString());
            Assert.Single(bus.Of(meg_downloadmanager_ordererror));
        }

        [Fact]
        public void PacketResDownloadOrder_DeleteByPath()
        {
            // A plain object, no scene: deleting by path removes both "a" entries and sets their
            // state to ResState_UseRemote, and deleteself then empties the rest.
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
        public void JsonHelper_StringsByAppid()
        {
            using var scene = new TestScene();
            var got = new Dictionary<string, string>();
            // Before the cache file exists, the callback gets null, which replaces the empty
            // dictionary.
            JsonHelper.getStringsByAppid("a1", new[] { "name" }, r => got = r);
            Assert.Null(got);
            Directory.CreateDirectory(scene.Folder + "cache/a1");
            File.WriteAllText(scene.Folder + "cache/a1/a1.json", "{\"name\":\"N\",\"size\":3}");
            // Only keys that are present come back, and missing ones are dropped; asking only for
            // the numeric size gives null, not an empty dictionary.
            JsonHelper.getStringsByAppid("a1", new[] { "name", "missing" }, r => got = r);
            Assert.Equal(new Dictionary<string, string> { ["name"] = "N" }, got);
            JsonHelper.getStringsByAppid("a1", new[] { "size" }, r => got = r);
            Assert.Null(got);
        }

        [Fact]
        public void JsonHelper_SaveThenLoad()
        {
            using var scene = new TestScene();
            // The save helpers write under BuildSupport in the working directory, so the test
            // moves the working directory into the scene folder and moves it back before
            // asserting.
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Directory.CreateDirectory(scene.Folder + "BuildSupport").Parent.FullName);
            (ExtConfig.APPID, WebConfig.getAppList.rooturl) = ("m1", "list/");
            JsonHelper.saveExtConfigToJson();
            JsonHelper.saveHttpConfigToJson();
            JsonHelper.saveErrorStrToJson();
            (ExtConfig.APPID, WebConfig.getAppList) = ("", new WebConfigEntry());
            var errors = TipString.errors;
            JsonHelper.loadExtConfigJSON(File.ReadAllText("BuildSupport/extconfig.json"));
            JsonHelper.loadHttpConfigJSON(File.ReadAllText("BuildSupport/httpconfig.json"));
            JsonHelper.loadErrorStrConfigJSON(File.ReadAllText("BuildSupport/errorstr.json"));
            Directory.SetCurrentDirectory(cwd);
            Assert.Equal(("m1", "list/"), (ExtConfig.APPID, WebConfig.getAppList.rooturl));
            Assert.NotSame(errors, TipString.errors);
            (ExtConfig.APPID, WebConfig.getAppList) = ("", new WebConfigEntry());
        }
    }
}
