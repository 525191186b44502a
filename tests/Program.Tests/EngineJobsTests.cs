/*
 * Tests single engine-facing components one at a time, each inside a TestScene that is disposed
 * when the test ends. Destruction, Start and Update work, and asynchronous captures or page loads
 * take effect only when a test advances frames with EngineHost.RunFrame or RunUntil, so every
 * assertion after such work follows one of those calls. RoundTrip is shared by the two ES2 tests:
 * it writes a value into a memory stream, rewinds it, reads it back through the same ES2Type and
 * requires every written byte to be consumed. Several tests set engine-wide values such as the
 * screen size or the camera device's supported focus modes before adding components.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JallaTra;
using ObdaZa;
using UnityEngine;
using UnityEngine.UI;
using Vuforia;
using Xunit;

namespace Program.Tests
{
    public class EngineJobsTests
    {
        [Fact]
        public void ObjectsRecorderRestoresSnapshotAndSkipsDestroyed()
        {
            using var scene = new TestScene();
            var box = new GameObject("box").transform;
            var gone = new GameObject("gone").transform;
            box.localPosition = new Vector3(1, 2, 3);
            box.localRotation = new Quaternion(0, 0.7071068f, 0, 0.7071068f);
            // The snapshot is taken here, after the box got position (1, 2, 3) and a quarter turn
            // about Y. Apply must undo every change below: position, rotation, a scale of two and
            // the inactive flag.
            using var recorder = new ObjectsRecorder(new[] { box, gone });
            box.localPosition = Vector3.zero;
            box.localRotation = Quaternion.identity;
            box.localScale = new Vector3(2, 2, 2);
            box.gameObject.SetActive(false);
            gone.localPosition = new Vector3(4, 4, 4);
            // Destroy only takes effect in the frame run next. Apply must then skip the destroyed
            // object rather than fail, so gone keeps the (4, 4, 4) that was set after the
            // snapshot.
            UnityEngine.Object.Destroy(gone.gameObject);
            EngineHost.RunFrame();

            recorder.Apply();

            Assert.Equal(new Vector3(1, 2, 3), box.localPosition);
            Assert.True(box.localRotation == new Quaternion(0, 0.7071068f, 0, 0.7071068f));
            Assert.Equal(Vector3.one, box.localScale);
            Assert.True(box.gameObject.activeSelf);
            Assert.Equal(new Vector3(4, 4, 4), gone.localPosition);
        }

        [Fact]
        public void ProjectFilesManagerCountsAppliesClearsAndPrunes()
        {
            using var scene = new TestScene();
            var cwd = Directory.GetCurrentDirectory();
            var project = scene.Folder + "project/";
            Directory.CreateDirectory(project);
            var files = TestScene.Add<ProjectFilesManager>("files");
            var changed = new List<string>();
            files.FileCurrentPathChanged += (key, path) => changed.Add(key + "=" + path);
            // The project path ends in a slash, and keys are "./"-relative names resolved against
            // it. With no current path set, "./b.data" resolves to project + "b.data".
            files.ProjectPath = project;
            files.ProjectFiles = new[] { "./a.data", "./b.data" };
            Assert.Equal(project + "b.data", files.GetCurrentAbsolutePath("./b.data"));

            // The temporary path lies in a "_" subfolder of the project, and the call creates that
            // folder.
            var temp = files.GenerateTemporaryAbsolutePath();
            Assert.Equal(project + "_", Path.GetDirectoryName(temp));
            Assert.True(Directory.Exists(project + "_"));
            File.WriteAllText(temp, "mesh");
            files.SetCurrentAbsolutePath("./a.data", temp);
            // "./c.data" gets a current path but is never in ProjectFiles and never registered, so
            // after the clear it resolves to an empty string.
            files.SetCurrentAbsolutePath("./c.data", temp);
            // "./a.data" is registered twice and unregistered once. "./b.data" is unregistered
            // twice and registered once, yet it still survives the clear below, and one more
            // unregister later lets it be dropped. So the test expects extra unregisters not to
            // push a key below what a single register restores.
            files.RegisterFile("./a.data");
            files.RegisterFile("./a.data");
            files.UnregisterFile("./a.data");
            files.UnregisterFile("./b.data");
            files.UnregisterFile("./b.data");
            files.RegisterFile("./b.data");

            // Applying puts the temporary file's contents at project + "a.data". It also raises
            // FileCurrentPathChanged with the key and its new absolute path.
            files.ApplyTemporaryFiles();
            files.ClearUselessFiles();

            Assert.Equal("mesh", File.ReadAllText(project + "a.data"));
            Assert.Equal(project + "a.data", files.GetCurrentAbsolutePath("./a.data"));
            Assert.Contains("./a.data=" + project + "a.data", changed);
            Assert.Equal(new[] { "./a.data", "./b.data" }, files.ProjectFiles.OrderBy(k => k));
            Assert.Equal(string.Empty, files.GetCurrentAbsolutePath("./c.data"));
            files.UnregisterFile("./b.data");
            files.ClearUselessFiles();
            Assert.Equal(new[] { "./a.data" }, files.ProjectFiles);

            // Pruning leaves the table's file: the dropped key's file and the applied temporary go.
            File.WriteAllText(project + "b.data", "");
            // After pruning, the "_" folder is gone too, since the recursive listing holds only
            // a.data. The process working directory must also be unchanged.
            files.PruneProjectPath();
            Assert.Equal(new[] { project + "a.data" }, Directory.GetFileSystemEntries(project, "*", SearchOption.AllDirectories));
            Assert.Equal(cwd, Directory.GetCurrentDirectory());
        }

        [Fact]
        public void CameraImageReaderGivesOneScreenshotToEveryQueuedCallback()
        {
            using var scene = new TestScene();
            EngineHost.SetScreen(8, 4);
            var reader = TestScene.Add<CameraImageReader>("reader");
            reader.TargetCamera = TestScene.Add<Camera>("main");
            var shots = new List<Texture2D>();
            // Both requests are queued before any frame runs, so both callbacks must receive the
            // very same 8 by 4 texture, the size of the screen.
            reader.TakeImage(shots.Add);
            reader.TakeImage(shots.Add);

            Assert.True(EngineHost.RunUntil(() => shots.Count == 2, 5));
            Assert.Same(shots[0], shots[1]);
            Assert.Equal((8, 4), (shots[0].width, shots[0].height));
            var later = new List<Texture2D>();
            // A request made after the first capture gets a new texture. The earlier callbacks are
            // not called again, so shots stays at two.
            reader.TakeImage(later.Add);
            Assert.True(EngineHost.RunUntil(() => later.Count == 1, 5));
            Assert.Equal(2, shots.Count);
            Assert.NotSame(shots[0], later[0]);
            // A request made inside a callback gets its own capture.
            reader.TakeImage(t => reader.TakeImage(later.Add));
            Assert.True(EngineHost.RunUntil(() => later.Count == 2, 5));
            // No camera object named "Take Image Camera" may remain once all captures are done.
            Assert.Null(GameObject.Find("Take Image Camera"));
        }

        [Fact]
        public void EasySaveLoadLightWritesThenReadsWithAndWithoutCookie()
        {
            using var scene = new TestScene();
            var light = TestScene.Add<Light>("lamp");
            light.intensity = 2.5f;
            light.color = new Color(1, 0.5f, 0.25f);
            light.type = LightType.Spot;
            light.shadowResolution = UnityEngine.Rendering.LightShadowResolution.High;
            light.cullingMask = 5;

            // No cookie was set, so the copy's cookie must read back as null. Intensity, color,
            // type, culling mask and shadow resolution must all survive the round trip.
            var copy = (Light)RoundTrip(new EasySaveLoadLight(), light);
            Assert.Equal((2.5f, new Color(1, 0.5f, 0.25f), LightType.Spot, 5), (copy.intensity, copy.color, copy.type, copy.cullingMask));
            Assert.Equal(UnityEngine.Rendering.LightShadowResolution.High, copy.shadowResolution);
            Assert.Null(copy.cookie);

            // The cookie is two pixels wide, and the round trip must reproduce its raw pixel
            // values exactly.
            var cookie = new Texture2D(2, 1);
            cookie.SetPixels32(new[] { new Color32(1, 2, 3, 4), new Color32(5, 6, 7, 8) });
            light.cookie = cookie;
            copy = (Light)RoundTrip(new EasySaveLoadLight(), light);
            Assert.Equal(cookie.GetPixels32(), ((Texture2D)copy.cookie).GetPixels32());
        }

        [Fact]
        public void EasySaveLoadMaterialWritesThenReadsTexturesColorsFloats()
        {
            using var scene = new TestScene();
            var material = new Material(Shader.Find("Standard"));
            var texture = new Texture2D(1, 2);
            texture.SetPixels32(new[] { new Color32(9, 8, 7, 6), new Color32(0, 0, 0, 255) });
            material.SetTexture("_MainTex", texture);
            material.SetTextureOffset("_MainTex", new Vector2(0.5f, 0.25f));
            material.SetTextureScale("_MainTex", new Vector2(2, 3));
            // The bump map is a RenderTexture, not a Texture2D. The test expects it not to come
            // back, so the copy has no _BumpMap property at all.
            material.SetTexture("_BumpMap", new RenderTexture(1, 1, 0));
            material.SetColor("_Color", new Color(0.1f, 0.2f, 0.3f, 0.4f));
            material.SetFloat("_Metallic", 0.75f);

            // The material travels wrapped in a JallaTraMaterial, and the copy is unwrapped from
            // the value that Read returns.
            var copy = ((JallaTraMaterial)RoundTrip(new EasySaveLoadMaterial(), new JallaTraMaterial(material))).material;

            Assert.Equal("Standard", copy.shader.name);
            Assert.Equal(texture.GetPixels32(), ((Texture2D)copy.GetTexture("_MainTex")).GetPixels32());
            Assert.Equal((new Vector2(0.5f, 0.25f), new Vector2(2, 3)), (copy.GetTextureOffset("_MainTex"), copy.GetTextureScale("_MainTex")));
            Assert.False(copy.HasProperty("_BumpMap"));
            Assert.Equal(new Color(0.1f, 0.2f, 0.3f, 0.4f), copy.GetColor("_Color"));
            Assert.Equal(0.75f, copy.GetFloat("_Metallic"));
        }

        /// <summary>
        /// Writes data through type into a fresh memory stream and disposes the writer before
        /// rewinding. It then reads with a new ES2Reader and returns the result. The length check
        /// fails if Read consumes fewer or more bytes than Write produced, so both must keep the
        /// same layout.
        /// </summary>
        static object RoundTrip(ES2Type type, object data)
        {
            var stream = new MemoryStream();
            using (var writer = new ES2Writer(stream))
                type.Write(data, writer);
            stream.Position = 0;
            var read = type.Read(new ES2Reader(stream));
            Assert.Equal(stream.Length, stream.Position);
            return read;
        }

        [Fact]
        public void AnimationTransferBuildsClipAndIdFromJsonAndSetsState()
        {
            using var scene = new TestScene();
            // The keys arrive out of order, with two keys at time 1. The clip must sort them by
            // time and keep the first value at time 1 (2, not 9), giving (0, 1) and (1, 2). The
            // wrap mode numbers 2 and 8 are WrapMode.Loop and WrapMode.ClampForever.
            const string json = """
                {"id":"cube","version":"1","animationClipCurveDatas":[{"path":"arm","propertyName":"m_LocalPosition.x",
                "type":"UnityEngine.Transform","curve":{"preWrapMode":2,"postWrapMode":8,
                "keys":[{"time":1,"value":2},{"time":0,"value":1},{"time":1,"value":9}]}}]}
                """;
            var transfer = TestScene.Add<AnimationTransfer>("anim");

            Assert.Equal("cube", transfer.GetIdFromJson(json));
            var clip = transfer.GetClipFromJson(json);
            Assert.True(clip.legacy);
            var (path, type, property, curve) = Assert.Single(clip.curves);
            Assert.Equal(("arm", typeof(Transform), "m_LocalPosition.x"), (path, type, property));
            Assert.Equal(new[] { (0f, 1f), (1f, 2f) }, curve.keys.Select(k => (k.time, k.value)));
            Assert.Equal((WrapMode.Loop, WrapMode.ClampForever), (curve.preWrapMode, curve.postWrapMode));
            // An empty JSON string yields null for both the clip and the id instead of throwing.
            Assert.Null(transfer.GetClipFromJson(""));
            Assert.Null(transfer.GetIdFromJson(""));
            // A type whose first part names no assembly is found in the referenced ones.
            Assert.Equal(typeof(VuforiaBehaviour), transfer.GetClipFromJson(json.Replace("UnityEngine.Transform", "Vuforia.VuforiaBehaviour")).curves.Single().type);

            var animation = transfer.gameObject.AddComponent<Animation>();
            animation.AddClip(clip, "wave");
            // setAnimationState returns the Animation it was given, with the named state's time
            // set to 0.5 and speed set to 2. A state name with no clip, such as "run", ends in a
            // NullReferenceException.
            Assert.Same(animation, transfer.setAnimationState(animation, "wave", 0.5f, 2f));
            Assert.Equal((0.5f, 2f), (animation["wave"].time, animation["wave"].speed));
            Assert.Throws<NullReferenceException>(() => transfer.setAnimationState(animation, "run", 0, 1));
        }

        [Fact]
        public void ReadByteReadsFile()
        {
            using var scene = new TestScene();
            var path = scene.Folder + "model.bin";
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            // The component must be added first, because GetBytes is reached through
            // ReadByte.Instance.
            TestScene.Add<ReadByte>("bytes");

            Assert.Equal(new byte[] { 1, 2, 3 }, ReadByte.Instance.GetBytes(path));
        }

        /// <summary>
        /// Test subclass that assigns the inherited dropdown and intEvent fields directly, so each
        /// case can be built without the inspector.
        /// </summary>
        class DropdownProbe : DropdownValueEvent
        {
            public void Wire(Dropdown d, JallaTra.IntEvent e) { dropdown = d; intEvent = e; }
        }

        [Fact]
        public void DropdownValueEventPassesIndexOnlyWithLiveDropdown()
        {
            using var scene = new TestScene();
            var probe = TestScene.Add<DropdownProbe>("dropdown");
            var dropdown = probe.gameObject.AddComponent<Dropdown>();
            var values = new List<int>();
            var intEvent = new JallaTra.IntEvent();
            intEvent.AddListener(values.Add);
            // Three invokes: with no dropdown, with a live dropdown at value 3, and after that
            // dropdown is destroyed. Only the middle one may pass a value, so the list ends as
            // just 3.
            probe.Wire(null, intEvent);
            probe.Invoke();
            dropdown.value = 3;
            probe.Wire(dropdown, intEvent);
            probe.Invoke();
            UnityEngine.Object.Destroy(dropdown);
            EngineHost.RunFrame();
            probe.Invoke();

            Assert.Equal(new[] { 3 }, values);
        }

        [Fact]
        public void AdaptiveScreenScalesStartHeightByWindowHeight()
        {
            using var scene = new TestScene();
            EngineHost.SetScreen(960, 540);
            var adaptive = TestScene.Add<AdaptiveScreen>("panel");
            // On a 960 by 540 screen, a start position of (5, 540, 7) must become (0, 270, 7)
            // after two frames: x zeroed, y halved, z kept.
            adaptive.transform.position = new Vector3(5, 540, 7);

            EngineHost.RunFrame();
            EngineHost.RunFrame();

            Assert.Equal(new Vector3(0, 270, 7), adaptive.transform.position);
        }

        [Fact]
        public void CameraFocusFallsBackToTriggerFocus()
        {
            using var scene = new TestScene();
            var camera = CameraDevice.Instance;
            // Only trigger autofocus is supported at first, so that mode must be chosen. Once
            // continuous autofocus is added, the next frame must switch to it, so the choice is
            // made again each frame.
            camera.SupportedModes = new HashSet<CameraDevice.FocusMode> { CameraDevice.FocusMode.FOCUS_MODE_TRIGGERAUTO };
            TestScene.Add<CameraFocus>("focus");
            TestScene.Add<VuforiaBehaviour>("vuforia");

            EngineHost.RunFrame();
            Assert.Equal(CameraDevice.FocusMode.FOCUS_MODE_TRIGGERAUTO, camera.CurrentMode);
            camera.SupportedModes.Add(CameraDevice.FocusMode.FOCUS_MODE_CONTINUOUSAUTO);
            EngineHost.RunFrame();
            Assert.Equal(CameraDevice.FocusMode.FOCUS_MODE_CONTINUOUSAUTO, camera.CurrentMode);
        }

        [Fact]
        public void ReporterGUIForwardsEachOnGUIToReporter()
        {
            using var scene = new TestScene();
            var reporter = TestScene.Add<Reporter>("reporter");
            reporter.gameObject.AddComponent<ReporterGUI>();

            // Each frame's OnGUI is forwarded once, so two frames give a draw count of two.
            EngineHost.RunFrame();
            EngineHost.RunFrame();

            Assert.Equal(2, reporter.DrawCount);
        }

        [Fact]
        public void CallbackFromWebToUnityForwardsLoadEventsMessagesAndDestroys()
        {
            using var scene = new TestScene();
            EngineHost.SetScreen(800, 600);
            var page = scene.Folder + "page.html";
            File.WriteAllText(page, "<html></html>");
            var bridge = TestScene.Add<CallbackFromWebToUnity>("bridge");
            var events = new List<string>();
            bridge.OnPageStarted.AddListener(s => events.Add("start " + s));
            bridge.OnPageFinished.AddListener(s => events.Add("finish " + s));
            bridge.OnPageErrorReceived.AddListener(s => events.Add("error " + s));

            // Loading from a file with edge Left and offsets 10 and 20 must give a frame at (10,
            // 20) of the full 800 by 600 screen. The view must be visible, with the back button
            // and toolbar off. The page raises a start event, then a finish event with code 200
            // and the path.
            bridge.LoadFromFile(page, (int)UniWebViewTransitionEdge.Left, 10, 20);
            Assert.True(EngineHost.RunUntil(() => events.Count == 2, 10));
            var view = bridge._webView;
            Assert.Equal(new[] { "start " + page, "finish 200@" + page }, events);
            Assert.Equal((new Rect(10, 20, 800, 600), true, UniWebViewTransitionEdge.Left), (view.Frame, view.Visible, view.Edge));
            Assert.False(view.BackButtonEnabled || view.ToolbarShown);

            // A second load reuses the same web view. A missing file reports an error whose text
            // starts with -1100 and the path.
            bridge.LoadFromFile(scene.Folder + "missing.html", 0, 0, 0, 100, 50);
            Assert.True(EngineHost.RunUntil(() => events.Count == 4, 10));
            Assert.Same(view, bridge._webView);
            Assert.StartsWith("error -1100@", events[3]);

            bridge.OnReceived.AddListener(s => events.Add("message " + s));
            bridge.OnKeyCodeReceived.AddListener(k => events.Add("key " + k));
            // A URL with the uniwebview scheme is handed to OnReceived as a message instead of
            // being loaded. Key code 4 from the view reaches OnKeyCodeReceived.
            bridge.LoadFromFile("uniwebview://close?from=page", 0, 0, 0);
            view.RaiseKeyCode(4);
            Assert.Equal(new[] { "message uniwebview://close?from=page", "key 4" }, events.Skip(4));

            // destroy clears _webView and destroys the view component after the frame, but leaves
            // the "WebView" GameObject in place until DestroyWebView runs. The == null check uses
            // the engine's destroyed-object equality, while Visible is still read from the managed
            // object.
            bridge.destroy();
            EngineHost.RunFrame();
            Assert.Null(bridge._webView);
            Assert.True(view == null && !view.Visible);
            Assert.NotNull(GameObject.Find("WebView"));
            bridge.DestroyWebView();
            EngineHost.RunFrame();
            Assert.Null(GameObject.Find("WebView"));
        }

        [Fact]
        public void SingletonKeepsFirstInstance()
        {
            using var scene = new TestScene();
            // With two instances, the first one added stays the singleton. Destroying the second
            // changes nothing, and destroying the first leaves no instance initialized.
            var first = TestScene.Add<ReadByte>("first");
            var second = TestScene.Add<ReadByte>("second");
            Assert.Same(first, ReadByte.Instance);

            UnityEngine.Object.Destroy(second);
            EngineHost.RunFrame();
            Assert.Same(first, ReadByte.Instance);
            UnityEngine.Object.Destroy(first);
            EngineHost.RunFrame();
            Assert.False(ReadByte.IsInitialized);
        }

        [Fact]
        public void AndroidHelperCallsActivityAndAnswersMemory()
        {
            using var scene = new TestScene();
            var activity = AndroidHelper.CurrentActivity;
            AndroidHelper.CallPhone("10086");
            AndroidHelper.ShowSplashView();
            AndroidHelper.HideSplashView();
            // The second HideSplashView records no call, so only three activity calls appear in
            // order. The phone number is passed as the first argument.
            AndroidHelper.HideSplashView();
            Assert.Equal(new[] { "CallPhone", "ShowSplashView", "HideSplashView" }, activity.calls.Select(c => c.method));
            Assert.Equal("10086", activity.calls[0].args[0]);

            EngineHost.NetworkType = 2;
            Assert.Equal(2, AndroidHelper.GetNetState());
            // One byte fits in the folder's free space, while long.MaxValue bytes does not.
            Assert.True(AndroidHelper.hasEnoughMemory(scene.Folder, 1));
            Assert.False(AndroidHelper.hasEnoughMemory(scene.Folder, long.MaxValue));
            // Switching the navigation bar sets AndroidStatusBar's state. Its control window is
            // the same object that the activity's getWindow returns.
            AndroidHelper.SwitchSystemNavigationBar(AndroidBarStates.Hidden);
            Assert.Equal(AndroidBarStates.Hidden, AndroidStatusBar.navigationBarState);
            Assert.Same(activity.Call<AndroidJavaObject>("getWindow"), AndroidStatusBar.CurControlWindow);
        }
    }
}
