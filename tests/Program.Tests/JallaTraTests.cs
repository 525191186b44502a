/*
 * Drives whole projects through StudioDataManager: Studio builds every manager on its own
 * GameObject and runs one frame for their Start, and NewAndSave builds a scene and saves it.
 * Loading is asynchronous, so RunUntilLoaded advances frames until LoadFinished fires, and
 * AssertScene then checks the restored objects, materials, animation, timelines, viewport and
 * marker. Other tests cover replacing the timelines list, a timeline item following scene objects
 * and keeping its image key in use, an empty or broken project, starting a new project after a
 * load, and the animation-loaded event firing once.
 */
using System;
using System.IO;
using System.Linq;
using JallaTra;
using UIWidgets;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class JallaTraTests
    {
        /// <summary>
        /// One curve on the root path that moves local x from 0 to 2 over one second. Its id "Cube"
        /// becomes the state name that AssertScene looks up on the loaded cube.
        /// </summary>
        const string Animation = "{\"id\":\"Cube\",\"version\":\"1\",\"animationClipCurveDatas\":[{\"path\":\"\","
            + "\"propertyName\":\"m_LocalPosition.x\",\"type\":\"UnityEngine.Transform\",\"curve\":{\"keys\":["
            + "{\"time\":0,\"value\":0},{\"time\":1,\"value\":2}]}}]}";

        // The managers of a project, each on its own GameObject, after the frame that runs their Start.
        static StudioDataManager Studio()
        {
            var studio = TestScene.Add<StudioDataManager>("Studio");
            TestScene.Add<ProjectFilesManager>("Files");
            TestScene.Add<SceneObjectsManager>("Objects");
            TestScene.Add<TimelinesManager>("Timelines");
            TestScene.Add<ThreadToParse>("Parser");
            TestScene.Add<AnimationManager>("Animations").gameObject.AddComponent<AnimationTransfer>();
            TestScene.Add<ViewPortManager>("ViewPorts");
            TestScene.Add<MarkerManager>("Markers");
            TestScene.Add<InfoPointManager>("InfoPoints");
            TestScene.Add<PageManager>("Pages");
            TestScene.Add<RoamingServiceManager>("RoamingServices");
            EngineHost.RunFrame();
            return studio;
        }

        // LoadFinished comes only from ThreadToParse.Update, in a later frame than the load call.
        static bool RunUntilLoaded(StudioDataManager studio, Action load)
        {
            // The listener is attached before load runs, and the assertion right after proves the
            // event is not raised inside the call itself.
            var loaded = false;
            studio.LoadFinished.AddListener(() => loaded = true);
            load();
            Assert.False(loaded);
            return EngineHost.RunUntil(() => loaded);
        }

        static ObjectsRecorder.Recorder StateOf(TimelineItemDescription item, Component obj)
        {
            // Single throws if the item recorded the object's transform zero times or more than
            // once.
            return item.Recorder.Recorders.Single(r => r.Transform == obj.transform);
        }

        // A cube with a textured material and an animation, a hidden lamp with a light under it, two
        // timelines with an image, each taken with the cube elsewhere, a viewport and a marker on the cube.
        static void NewAndSave(StudioDataManager studio, string folder)
        {
            // New sets the project file first, so the objects, animation and file keys below
            // belong to this project.
            studio.New(folder + "project.sproj");
            var cube = new GameObject("Cube");
            var texture = new Texture2D(2, 1);
            texture.SetPixels32(new[] { new Color32(1, 2, 3, 4), new Color32(5, 6, 7, 8) });
            var material = new Material(Shader.Find("Standard"));
            material.SetTexture("_MainTex", texture);
            material.SetColor("_Color", new Color(0.5f, 0.25f, 1));
            cube.AddComponent<MeshRenderer>().material = material;
            // Cube and Lamp are added in this order, which AssertScene expects back after a load.
            // Lamp is a hidden child of Cube at local (1, 2, 3).
            SceneObjectsManager.Instance.Add(cube.AddComponent<ObjectData>());
            var lamp = new GameObject("Lamp");
            lamp.AddComponent<Light>().intensity = 3;
            lamp.transform.SetParent(cube.transform);
            lamp.transform.localPosition = new Vector3(1, 2, 3);
            lamp.SetActive(false);
            SceneObjectsManager.Instance.Add(lamp.AddComponent<ObjectData>());
            AnimationManager.Instance.Add(Animation);

            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "timeline.png"), folder + "timeline.png");
            // The key "./timeline.png" is mapped to the copied file, and both timelines refer to
            // the image through that key.
            ProjectFilesManager.Instance.SetCurrentAbsolutePath("./timeline.png", folder + "timeline.png");
            var timelines = new ObservableList<TimelineItemDescription>();
            // Each item records the scene when it is created: Start sees the cube at the origin
            // and Moved sees it at (5, 0, 0). The second move repeats the same position, so the
            // saved scene also holds (5, 0, 0).
            foreach (var name in new[] { "Start", "Moved" })
            {
                timelines.Add(new TimelineItemDescription { Name = name, ImagePath = "./timeline.png" });
                cube.transform.localPosition = new Vector3(5, 0, 0);
            }
            TimelinesManager.Instance.Timelines = timelines;
            ViewPortManager.Instance.Create().name = "View";
            // The marker is parented under the cube, so a load must restore both its parent and
            // its local offset.
            var marker = MarkerManager.Instance.Create().transform;
            marker.SetParent(cube.transform);
            marker.localPosition = new Vector3(0, 1, 0);
            studio.Save();
        }

        static void AssertScene()
        {
            // Checks the loaded scene against the one NewAndSave built: object order, the cube's
            // material color and texture pixels, and the single animation curve. It also checks
            // the lamp's parent, offset, inactive flag and intensity, then each timeline's
            // recorded cube position and the viewport and marker.
            var objects = SceneObjectsManager.Instance.Objects;
            Assert.Equal(new[] { "Cube", "Lamp" }, objects.Select(o => o.name));
            var cube = objects[0];
            var lamp = objects[1];
            Assert.Equal(new Vector3(5, 0, 0), cube.transform.localPosition);
            var material = cube.GetComponent<Renderer>().material;
            Assert.Equal("Standard", material.shader.name);
            Assert.Equal(new Color(0.5f, 0.25f, 1), material.GetColor("_Color"));
            Assert.Equal(new[] { new Color32(1, 2, 3, 4), new Color32(5, 6, 7, 8) }, ((Texture2D)material.GetTexture("_MainTex")).GetPixels32());
            var curve = cube.GetComponent<Animation>()["Cube"].clip.curves.Single();
            Assert.Equal(("m_LocalPosition.x", typeof(Transform)), (curve.propertyName, curve.type));
            Assert.Same(cube.transform, lamp.transform.parent);
            Assert.Equal(new Vector3(1, 2, 3), lamp.transform.localPosition);
            Assert.False(lamp.gameObject.activeSelf);
            Assert.Equal(3, lamp.GetComponent<Light>().intensity);

            var timelines = TimelinesManager.Instance.Timelines;
            Assert.Equal(new[] { "Start", "Moved" }, timelines.Select(t => t.Name));
            Assert.Equal(Vector3.zero, StateOf(timelines[0], cube).LocalPosition);
            Assert.Equal(new Vector3(5, 0, 0), StateOf(timelines[1], cube).LocalPosition);
            Assert.Equal("View", ViewPortManager.Instance.Components.Single().name);
            var marker = MarkerManager.Instance.Components.Single().transform;
            Assert.Same(cube.transform, marker.parent);
            Assert.Equal(new Vector3(0, 1, 0), marker.localPosition);
        }

        [Fact]
        public void NewSaveLoadGivesBackTheScene()
        {
            using var scene = new TestScene();
            var studio = Studio();
            NewAndSave(studio, scene.Folder);

            // A plain Load rereads the project that Save just wrote, while the objects it built
            // are still in the scene.
            Assert.True(RunUntilLoaded(studio, studio.Load));
            AssertScene();
            Assert.Single(AnimationManager.Instance.Animations);
            // The old objects are gone, and the timelines' image key resolves in the project folder.
            Assert.Single(EngineHost.GameObjects, g => g.name == "Cube");
            // The image is read through its key from the project folder, so the timeline image's
            // first pixel must match the copied file.
            Assert.Equal(new Color32(255, 0, 0, 255), TimelinesManager.Instance.Timelines[1].Image.GetPixels32()[0]);
        }

        [Fact]
        public void LoadFromMobileReadsTheSavedFolder()
        {
            using var scene = new TestScene();
            NewAndSave(Studio(), scene.Folder);
            // The engine is reset between saving and loading, so the second set of managers finds
            // only what is on disk.
            EngineHost.Reset();

            var studio = Studio();
            Assert.True(RunUntilLoaded(studio, () => studio.LoadFromMobile(scene.Folder)));
            AssertScene();
        }

        [Fact]
        public void ReplacingTimelinesDisposesTheOldItems()
        {
            using var scene = new TestScene();
            var objects = TestScene.Add<SceneObjectsManager>("Objects");
            TestScene.Add<ProjectFilesManager>("Files");
            var manager = TestScene.Add<TimelinesManager>("Timelines");
            var old = new TimelineItemDescription();
            manager.Timelines = new ObservableList<TimelineItemDescription> { old };
            var raised = 0;
            manager.TimelinesLoaded += () => raised++;
            var next = new ObservableList<TimelineItemDescription> { new TimelineItemDescription() };

            // Assigning a different list disposes the old items (their recorder becomes null) and
            // raises TimelinesLoaded once.
            manager.Timelines = next;
            Assert.Same(next, manager.Timelines);
            Assert.Equal(1, raised);
            Assert.Null(old.Recorder);
            // The disposed item no longer follows the scene objects; the new one does.
            objects.Add(TestScene.Add<ObjectData>("A"));
            Assert.Single(next[0].Recorder.Recorders);
            // The same list assigned back keeps its items.
            manager.Timelines = next;
            Assert.Single(Assert.Single(next).Recorder.Recorders);
        }

        [Fact]
        public void TimelineFollowsObjectsAndCountsItsImageKey()
        {
            using var scene = new TestScene();
            var objects = TestScene.Add<SceneObjectsManager>("Objects");
            var files = TestScene.Add<ProjectFilesManager>("Files");
            // The item is never given to the manager. It still follows SceneObjectsManager: adds
            // and removes change its recorders, and Clear empties them and destroys the object in
            // the next frame.
            var item = new TimelineItemDescription();
            var obj = TestScene.Add<ObjectData>("A");

            objects.Add(obj);
            Assert.Equal(obj.transform, item.Recorder.Recorders.Single().Transform);
            objects.Remove(obj);
            Assert.Empty(item.Recorder.Recorders);
            objects.Add(obj);
            objects.Clear();
            Assert.Empty(item.Recorder.Recorders);
            EngineHost.RunFrame();
            Assert.True(obj == null);

            files.SetCurrentAbsolutePath("./a.png", scene.Folder + "a.png");
            // A non-null ImagePath counts as a use of the key, so ClearUselessFiles keeps it.
            // Setting the path to null releases it.
            item.ImagePath = "./a.png";
            files.ClearUselessFiles();
            Assert.Contains("./a.png", files.ProjectFiles);
            item.ImagePath = null;
            files.ClearUselessFiles();
            Assert.DoesNotContain("./a.png", files.ProjectFiles);

            // A dropped shallow copy leaves the recorder alone; a replaced Groups list no longer raises.
            objects.Add(obj = TestScene.Add<ObjectData>("B"));
            // Copy runs in a separate method that is never inlined, so no reference to the copy
            // survives in this frame. Collection and pending finalizers then run before the
            // original's recorder is checked.
            DropCopy(item);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Single(item.Recorder.Recorders);
            var old = item.Groups;
            item.Groups = new ObservableList<State.KeyframeItemDescription>();
            // Any PropertyChanged from here on fails the test, both when the old Groups list is
            // added to and while Dispose runs.
            item.PropertyChanged += (s, e) => Assert.Fail(e.PropertyName);
            old.Add(null);
            item.Dispose();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void DropCopy(TimelineItemDescription item) => item.Copy();

        [Fact]
        public void EmptyAnimatorFileFinishesLoadAndAFailingLoadReadsOnce()
        {
            using var scene = new TestScene();
            var studio = Studio();
            studio.New(scene.Folder + "a.sproj");
            studio.Save();
            // A project with no animations still writes a four-byte animator.data, and loading it
            // must finish with no scene objects.
            Assert.Equal(4, new FileInfo(scene.Folder + "animator.data").Length);
            Assert.True(RunUntilLoaded(studio, studio.Load));
            Assert.Empty(SceneObjectsManager.Instance.Objects);

            // A missing data file ends the load with one error, not with one each frame.
            File.Delete(scene.Folder + "page.data");
            studio.Load();
            var read = 0;
            // The listener is attached after Load is called, because TimelinesLoaded is only
            // raised in later frames. Sixty frames then pass, and the count must stay at one.
            TimelinesManager.Instance.TimelinesLoaded += () => read++;
            EngineHost.RunUntil(() => false, 60);
            Assert.Equal(1, read);
        }

        [Fact]
        public void NewAfterLoadLeavesNothingOfTheOldProject()
        {
            using var scene = new TestScene();
            var studio = Studio();
            NewAndSave(studio, scene.Folder);
            Assert.True(RunUntilLoaded(studio, studio.Load));
            Directory.CreateDirectory(scene.Folder + "b");
            // The new project lives in folder b. Apart from .data keys, only its own project file
            // remains, and data keys resolve under b/.
            studio.New(scene.Folder + "b/b.sproj");
            var files = ProjectFilesManager.Instance;
            Assert.Equal(new[] { "./b.sproj" }, files.ProjectFiles.Where(k => !k.EndsWith(".data")));
            Assert.StartsWith(scene.Folder + "b/", files.GetCurrentAbsolutePath("./model.data"));

            studio.Save();
            // The save and load after New must bring back an empty project. The eleven GameObjects
            // left are the eleven managers that Studio adds.
            Assert.True(RunUntilLoaded(studio, studio.Load));
            // Only the managers' GameObjects are left.
            Assert.Equal(11, EngineHost.GameObjects.Count());
            Assert.Empty(TimelinesManager.Instance.Timelines);
            Assert.Empty(AnimationManager.Instance.Animations);
        }

        [Fact]
        public void ThreadAnimationParseAndLoadRaiseOnAnimationLoadedOnce()
        {
            using var scene = new TestScene();
            var studio = Studio();
            NewAndSave(studio, scene.Folder);
            var parser = ThreadToParse.Instance;
            var raised = 0;
            parser.OnAnimationLoaded += () => raised++;
            // A direct animation parse and a full Load must each raise OnAnimationLoaded exactly
            // once, even after sixty more frames have run.
            foreach (var load in new Action[] { () => parser.ThreadAnimationParse(scene.Folder + "animator.data"), studio.Load })
            {
                raised = 0;
                load();
                Assert.True(EngineHost.RunUntil(() => raised > 0));
                EngineHost.RunUntil(() => false, 60);
                Assert.Equal(1, raised);
            }
        }
    }
}
