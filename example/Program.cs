// The engine's part for this app, on the engine stand-in: it loads the settings (BuildSupport/) as the app does at boot,
// builds in code the scene that the app's components need, invokes [ContextMenu] entries as the editor would, runs the
// player loop and prints the scene's hierarchy.
// Usage: Example ["Menu Label" ...] projectFolder    e.g. "New Project" "Save Project" demo   or   "Load Project" demo
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using JallaTra;
using ObdaZa;
using UnityEngine;
using Vuforia;

static class Example
{
    /// <summary>
    /// Upper bound on the frames RunUntil runs for one menu entry while it waits for a finished
    /// event; at 600 the entry is reported as unfinished and the next one runs.
    /// </summary>
    const int FrameLimit = 600;

    static int Main(string[] args)
    {
        LoadSettings();
        var studio = BuildScene();
        // With no arguments, nothing is invoked: three frames run, the hierarchy is printed and
        // the exit code is 0.
        if (args.Length == 0)
        {
            for (int i = 0; i < 3; i++)
                EngineHost.RunFrame();
            PrintHierarchy();
            return 0;
        }
        // The last argument is the project folder and every earlier one is a menu label; the full
        // path gets a trailing slash, so "demo" run from /work becomes "/work/demo/".
        string folder = Path.GetFullPath(args[^1]) + "/";
        Directory.CreateDirectory(folder);
        // The folder is written into the projectPath field before the first frame runs.
        Serialize(studio, "projectPath", folder);
        EngineHost.RunFrame();
        bool finished = false;
        // All three events set the one shared flag, so a new, load or save finishing ends the wait
        // for whichever entry is running.
        studio.NewFinished.AddListener(() => finished = true);
        studio.LoadFinished.AddListener(() => finished = true);
        studio.SaveFinished.AddListener(() => finished = true);
        foreach (string label in args[..^1])
        {
            // Scans every MonoBehaviour of every GameObject for parameterless instance methods,
            // public or not, whose ContextMenu label equals the argument; one label can match on
            // several components, and each match is invoked in turn.
            var entries = EngineHost.GameObjects.SelectMany(g => g.GetComponents<MonoBehaviour>())
                .SelectMany(c => c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.GetParameters().Length == 0 && m.GetCustomAttribute<ContextMenu>()?.menuItem == label)
                    .Select(m => (c, m))).ToList();
            // An unknown label ends the run with exit code 1, after any earlier labels have
            // already run.
            if (entries.Count == 0)
            {
                Console.Error.WriteLine("No context-menu entry \"" + label + "\" in the scene.");
                return 1;
            }
            foreach (var (component, method) in entries)
            {
                // Cleared before each invocation so that an event raised by an earlier entry does
                // not end this entry's wait.
                finished = false;
                Console.WriteLine("> " + component.GetType().Name + ": " + label);
                method.Invoke(component, null);
                Console.WriteLine(EngineHost.RunUntil(() => finished, FrameLimit) ? "  finished" : "  no finished event after " + FrameLimit + " frames");
            }
        }
        PrintHierarchy();
        return 0;
    }

    /// <summary>
    /// Each controller gets its own GameObject named after it, while the managers share one
    /// "Managers" object; the StudioDataManager is returned so Main can set its path and listen to
    /// its events.
    /// </summary>
    static StudioDataManager BuildScene()
    {
        Add<WXUserDataController>("WXUserDataController");
        Add<PacketDataController>("PacketDataController");
        Add<SubAppDataController>("SubAppDataController");
        Add<ResDownloadCtrl>("ResDownloadCtrl");
        Add<ResLoadController>("ResLoadController");
        Add<NetDataController>("NetDataController");
        Add<SenseBehaviourHandler>("SenseBehaviourHandler");

        var managers = new GameObject("Managers");
        var studio = managers.AddComponent<StudioDataManager>();
        managers.AddComponent<ProjectFilesManager>();
        managers.AddComponent<SceneObjectsManager>();
        managers.AddComponent<TimelinesManager>();
        managers.AddComponent<ThreadToParse>();
        managers.AddComponent<AnimationManager>();
        managers.AddComponent<AnimationTransfer>();
        managers.AddComponent<ViewPortManager>();
        managers.AddComponent<MarkerManager>();
        managers.AddComponent<InfoPointManager>();
        managers.AddComponent<PageManager>();
        managers.AddComponent<RoamingServiceManager>();

        var camera = new GameObject("Main Camera");
        var mainCamera = camera.AddComponent<Camera>();
        // Links the reader to the Camera on the same GameObject by reflection, as a serialized
        // scene reference would.
        Serialize(camera.AddComponent<CameraImageReader>(), "targetCamera", mainCamera);
        camera.AddComponent<CameraFocus>();
        Add<VuforiaBehaviour>("ARCamera");

        Add<AdaptiveScreen>("Canvas").transform.position = new Vector3(0, 540, 0);
        var reporter = new GameObject("Reporter");
        reporter.AddComponent<Reporter>();
        reporter.AddComponent<ReporterGUI>();
        Add<CallbackFromWebToUnity>("WebBridge");
        return studio;
    }

    /// <summary>As the app does at boot: each settings file that exists (relative to the working folder) is loaded.</summary>
    static void LoadSettings()
    {
        // Loaded in this order; a file missing from the working folder is skipped without a
        // message.
        foreach (var (file, load) in new (string, Action<string>)[] { ("BuildSupport/httpconfig.json", JsonHelper.loadHttpConfigJSON),
            ("BuildSupport/extconfig.json", JsonHelper.loadExtConfigJSON), ("BuildSupport/errorstr.json", JsonHelper.loadErrorStrConfigJSON) })
            if (File.Exists(file))
                load(File.ReadAllText(file));
    }

    static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    /// <summary>Sets a serialized field as the scene file would.</summary>
    static void Serialize(object component, string field, object value)
    {
        // Walks from the concrete type down through its base types, because GetField does not
        // return a private field declared on a base class; the first match is set, and if no type
        // declares the field nothing happens.
        for (var type = component.GetType(); type != null; type = type.BaseType)
        {
            var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null)
            {
                info.SetValue(component, value);
                return;
            }
        }
    }

    static void PrintHierarchy()
    {
        Console.WriteLine("Scene hierarchy:");
        // Only parentless objects start a branch; their descendants are reached through Print's
        // recursion.
        foreach (var g in EngineHost.GameObjects.Where(g => g.transform.parent == null))
            Print(g, 1);
    }

    static void Print(GameObject g, int depth)
    {
        // Indents two spaces per level, marks objects whose own active flag is off, then lists the
        // type names of their components in brackets.
        Console.WriteLine(new string(' ', depth * 2) + g.name + (g.activeSelf ? "" : " (inactive)") + " ["
            + string.Join(", ", g.GetComponents<Component>().Select(c => c.GetType().Name)) + "]");
        // Children are found by scanning the whole GameObject list at each level, so they print in
        // that list's order.
        foreach (var child in EngineHost.GameObjects.Where(c => c.transform.parent == g.transform))
            Print(child, depth + 1);
    }
}
