/*
 * Runs CountManager and the cloud app-list flow against an AppServer.Server on a loopback port,
 * and checks both what the client keeps locally and what the server recorded in Downloads, Users,
 * Logs and Files. Each test gets a new instance: the constructor writes the app catalogue, links
 * the res folder, starts the server, loads the httpconfig.json found above the build directory
 * with its port changed, and sets the paid and free bucket ids. Dispose stops the server and
 * resets every WebConfig entry, the bucket ids and the user slot. Tests wait for asynchronous
 * requests with EngineHost.RunUntil or a fixed number of frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AppServer;
using ObdaZa;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>CountManager and the cloud app list against the app server stand-in on a free loopback port.</summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// The catalogue the server reads: paid1 is the APPID bucket and free1 the free one; u2 has
        /// bought castle and holds a subscription, and other users have neither.
        /// </summary>
        const string Data = @"{
            ""apps"": {
                ""free1"": [ { ""Cid"": ""zoo_free"", ""Cname"": ""Zoo"", ""Url"": ""http://old/f/zoo_free/"", ""free"": true } ],
                ""paid1"": [ { ""Cid"": ""castle"", ""Cname"": ""Castle"", ""Url"": ""http://old/castle/"", ""free"": false },
                             { ""Cid"": ""ocean"", ""Cname"": ""Ocean"", ""Url"": ""http://old/p/ocean/"", ""free"": false },
                             { ""Cid"": ""demo_free"", ""Cname"": ""Demo"", ""Url"": ""http://old/f/demo_free/"", ""free"": true } ] },
            ""purchases"": { ""u2"": [ ""castle"" ] },
            ""subscriptions"": { ""u2"": [ ""SUBSCRIBE_ACCOUNT_ID"" ] } }";

        readonly TestScene scene = new TestScene();
        readonly string dataFile;
        readonly int port;
        Server server;

        public ServerTests()
        {
            dataFile = Path.Combine(scene.Folder, "apps.json");
            File.WriteAllText(dataFile, Data);
            // The shipped res folder; ocean's files (res/paid/p/ocean/) are missing.
            Directory.CreateSymbolicLink(scene.Folder + "res", AppContext.BaseDirectory + "res");
            port = new Uri(TestScene.LoopbackUrl()).Port;
            server = new Server(dataFile);
            server.Start(port);
            // The shipped settings, moved to this port.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up through parent folders until BuildSupport/httpconfig.json is found; if no
            // ancestor has it, dir becomes null and the next check throws.
            while (!File.Exists(Path.Combine(dir.FullName, "BuildSupport/httpconfig.json")))
                dir = dir.Parent;
            string settings = File.ReadAllText(Path.Combine(dir.FullName, "BuildSupport/httpconfig.json"));
            JsonHelper.loadHttpConfigJSON(settings.Replace("127.0.0.1:5080", "127.0.0.1:" + port));
            ExtConfig.APPID = "paid1";
            ExtConfig.FREEBUCKET = "free1";
        }

        public void Dispose()
        {
            server.Stop();
            // The WebConfig fields are static and tests change them, so each one is reset to an
            // empty entry.
            foreach (var f in typeof(WebConfig).GetFields())
                f.SetValue(null, new WebConfigEntry());
            ExtConfig.APPID = ExtConfig.FREEBUCKET = "";
            new DataBase("userbean").Value = null;
            scene.Dispose();
        }

        static CountManager Counts => CountManager.Instance;

        /// <summary>CountManager's private record of the user's app info, as the server last answered it.</summary>
        static ResponseBean.GetAppInfoBean Bean => (ResponseBean.GetAppInfoBean)typeof(CountManager)
            .GetField("AppUserInfoBean", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Counts);

        /// <summary>
        /// The server keys its counts as "mid/cid" with mid paid1, and a missing key reads as 0.
        /// </summary>
        int Downloads(string cid) => server.Downloads.TryGetValue("paid1/" + cid, out int n) ? n : 0;

        /// <summary>The app as the sub-app controller last announced it.</summary>
        static SubAppBean App(ObdaZaTests.Probe bus, string id) =>
            bus.Of(MSGType.meg_appstatedata_dbaddapp).OfType<SubAppBean>().LastOrDefault(a => a.appid == id);

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
                EngineHost.RunFrame();
        }

        [Fact]
        public void UpdateAppDownloadCount_CountsPerApp()
        {
            // Each call sends its own request, so castle counts 2 and ocean 1; success leaves
            // nothing in the count cache.
            Counts.UpdateAppDownloadCount("castle");
            Counts.UpdateAppDownloadCount("castle");
            Counts.UpdateAppDownloadCount("ocean");
            Assert.True(EngineHost.RunUntil(() => Downloads("castle") == 2 && Downloads("ocean") == 1));
            Assert.Empty(DBHelper.GetAllCountCache());
        }

        [Fact]
        public void FailedCounts_AreCachedAndSentAgain_DeletedOnlyOnSuccess()
        {
            // With the server down, the request is cached with requesttype 0 and "connect error",
            // and its URL plus parameters start with the updateAppDownloadCount root followed by
            // mid and cid.
            server.Stop();
            Counts.UpdateAppDownloadCount("castle");
            Assert.True(EngineHost.RunUntil(() => DBHelper.GetAllCountCache().Count == 1));
            var cached = DBHelper.GetAllCountCache()[0];
            Assert.Equal((0, "connect error"), (cached.requesttype, cached.errormsg));
            Assert.StartsWith(WebConfig.updateAppDownloadCount.rooturl + "mid=paid1&cid=castle&", cached.url + cached.paramsstr);

            server.Start(port);
            Counts.UpdateAppDownloadCount(""); // the server refuses it: cached with its errmsg
            Assert.True(EngineHost.RunUntil(() => DBHelper.GetAllCountCache().Count == 2));
            Assert.Equal("mid and cid are required", DBHelper.GetAllCountCache()[1].errormsg);

            // On resend the castle row succeeds, counts one download and is deleted; the refused
            // row fails again and stays, and ten more frames change nothing.
            Counts.SendCacheCountInfo();
            Assert.True(EngineHost.RunUntil(() => DBHelper.GetAllCountCache().Count == 1));
            Frames(10);
            Assert.Equal(1, Downloads("castle"));
            Assert.Equal("mid and cid are required", Assert.Single(DBHelper.GetAllCountCache()).errormsg);
        }

        [Fact]
        public void UseInfo_SendsMinutesAndMergedProgress()
        {
            // First use: the server's progress is empty, so the local one is sent as is.
            PlayerPrefs.SetString("castleUseProgress", "0101");
            // Fetches the server record into Bean, and a set openId shows the reply has arrived;
            // StartCountTime begins timing the use.
            Counts.GetAppUserCountInfo("u2", "castle");
            Counts.StartCountTime();
            Assert.True(EngineHost.RunUntil(() => Bean.openId != null));
            var record = server.Users[Bean.openId];
            Assert.Equal(("paid1", "u2", "castle", "0"), (record.Mid, record.UnionId, record.Cid, Bean.usedTime));
            // 9000 frames of use, after which the server records a UsedTime of 2.
            Frames(150 * 60);
            Counts.UpdateSubAppUseInfo("u2", "castle");
            Assert.True(EngineHost.RunUntil(() => Bean == null)); // cleared on success
            Assert.Equal((2, "0101"), (record.UsedTime, record.UseProgress));

            // Same length: merged digit by digit, 2 becomes 1; under a minute counts as one.
            PlayerPrefs.SetString("castleUseProgress", "0110");
            Counts.GetAppUserCountInfo("u2", "castle");
            Counts.StartCountTime();
            Assert.True(EngineHost.RunUntil(() => Bean.openId != null));
            Assert.Equal(("2", "0101", "50"), (Bean.usedTime, Bean.useProgress, Bean.percent));
            Counts.UpdateSubAppUseInfo("u2", "castle");
            Assert.True(EngineHost.RunUntil(() => Bean == null));
            Assert.Equal((3, "0111"), (record.UsedTime, record.UseProgress));

            // An openId the server doesn't know, in a reply without useProgress: its errmsg is cached for a PUT retry.
            Counts.GetAppUserCountInfo("u2", "castle");
            Assert.True(EngineHost.RunUntil(() => Bean.openId != null));
            Bean.useProgress = null;
            server.Stop();
            // A new Server read from the same file has an empty Users map, so the openId from the
            // old one is unknown to it.
            server = new Server(dataFile);
            server.Start(port);
            Counts.UpdateSubAppUseInfo("u2", "castle");
            Assert.True(EngineHost.RunUntil(() => DBHelper.GetAllCountCache().Count == 1));
            var cached = DBHelper.GetAllCountCache()[0];
            Assert.Equal((1, "uploadAppUserInfo", WebConfig.updateAppUserInfo.rooturl), (cached.requesttype, cached.tag, cached.url));
            Assert.StartsWith("unknown openId", cached.errormsg);
        }

        [Fact]
        public void UploadLogFile_IsLinkedToTheUser()
        {
            string log = Path.Combine(scene.Folder, "app.log");
            File.WriteAllText(log, "started\nstopped\n");
            // The upload is linked to u2: the server lists one file id for the user and stores
            // exactly the log's bytes.
            Counts.UploadLogFile("u2", log);
            Assert.True(EngineHost.RunUntil(() => server.Logs.ContainsKey("u2")));
            int id = Assert.Single(server.Logs["u2"]);
            Assert.Equal(File.ReadAllBytes(log), server.Files[id]);
        }

        [Fact]
        public void QueryCache_FillsCloudAppsAndAnswersSubscribeState()
        {
            TestScene.Add<NetDataController>("net");
            TestScene.Add<SubAppDataController>("subapps");
            var bus = TestScene.Add<ObdaZaTests.Probe>("bus");
            WebConfig.freeResRoot.rooturl = "http://cdn/free/";
            WebConfig.resRoot.rooturl = "http://cdn/paid/";

            // User type 1 reads the free bucket: zoo_free arrives with isBuy 1, and no
            // subscription answer is sent.
            new DataBase("userbean", new UserInfoBean { type = 1 });
            bus.Send(new MessageBase(MSGType.MSG_SubAppDataSwitch_QueryCache));
            Assert.True(EngineHost.RunUntil(() => App(bus, "zoo_free") != null));
            var zoo = App(bus, "zoo_free");
            Assert.Equal(("Zoo", "http://cdn/free/f/zoo_free/", 1), (zoo.name, zoo.dlurl, zoo.isBuy));
            Assert.False(bus.Of(MSGType.MSG_SubAppDataSwitch_SubscribedTheAccount).Any() || bus.Of(MSGType.MSG_SubAppDataSwitch_UnSubscribedToTheAccount).Any());

            // Type 2 with u2 reads paid1: castle, which u2 bought, gets isBuy 1 and ocean 0, and
            // u2's subscription gives SubscribedTheAccount.
            new DataBase("userbean").Value = new UserInfoBean { type = 2, unionid = "u2" };
            bus.Send(new MessageBase(MSGType.MSG_SubAppDataSwitch_QueryCache));
            Assert.True(EngineHost.RunUntil(() => App(bus, "ocean") != null && bus.Of(MSGType.MSG_SubAppDataSwitch_SubscribedTheAccount).Any()));
            Assert.Equal(("http://cdn/paid/castle/", 1), (App(bus, "castle").dlurl, App(bus, "castle").isBuy));
            Assert.Equal(0, App(bus, "ocean").isBuy);
            Assert.Null(App(bus, "demo_free")); // a free app is not in the paid list

            // u3 has no subscription, so the answer is UnSubscribedToTheAccount.
            new DataBase("userbean").Value = new UserInfoBean { type = 2, unionid = "u3" };
            bus.Send(new MessageBase(MSGType.MSG_SubAppDataSwitch_QueryCache));
            Assert.True(EngineHost.RunUntil(() => bus.Of(MSGType.MSG_SubAppDataSwitch_UnSubscribedToTheAccount).Any()));
        }

        [Fact]
        public void UserInfo_AvatarLoadedFromTheServer()
        {
            TestScene.Add<WXUserDataController>("wx");
            TestScene.Add<ResLoadController>("resload");
            var bus = TestScene.Add<ObdaZaTests.Probe>("bus");
            // headimgurl points into the server's res folder; ResLoadController fetches it, and
            // the user ends up with an 8 by 6 texture.
            bus.Obj(MSGType.MSG_UserInfo_UserInfo, new UserInfoBean { unionid = "u2", headimgurl = server.BaseUrl + "res/headimg.png" });
            var user = (UserInfoBean)new DataBase("userbean").Value;
            Assert.True(EngineHost.RunUntil(() => user.headImgTexture != null));
            Assert.Equal((8, 6), (user.headImgTexture.width, user.headImgTexture.height));
        }

        [Fact]
        public void QueryCache_LoadsEachAppsFilesFromTheServer()
        {
            TestScene.Add<NetDataController>("net");
            TestScene.Add<SubAppDataController>("subapps");
            TestScene.Add<ResLoadController>("resload");
            var bus = TestScene.Add<ObdaZaTests.Probe>("bus");
            new DataBase("userbean", new UserInfoBean { type = 2, unionid = "u2" });
            bus.Send(new MessageBase(MSGType.MSG_SubAppDataSwitch_QueryCache));
            // Waits for four applistupdate messages and then 50 more frames for the rest of the
            // files; castle's fields come from its files, while ocean keeps only its catalogue
            // name.
            Assert.True(EngineHost.RunUntil(() => bus.Of(MSGType.meg_appstatedata_applistupdate).Count == 4));
            EngineHost.RunUntil(() => false, 50);
            var castle = App(bus, "castle");
            Assert.Equal(("Castle", "1.2.0", "6 MB", "r13", "Demo Studio", "Walk through a medieval castle.\n", 4),
                (castle.name, castle.version, castle.sizeinfo, castle.releaseid, castle.authorname, castle.intruduction, castle.iconTexture.width));
            Assert.All(bus.Of(MSGType.meg_appstatedata_applistupdate), a => Assert.Same(castle, a));
            Assert.Equal(("Ocean", null, null), (App(bus, "ocean").name, App(bus, "ocean").version, App(bus, "ocean").iconTexture));
        }
    }
}
