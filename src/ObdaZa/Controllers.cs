namespace ObdaZa {
  using System.Collections;
  using System.Collections.Generic;
  using System.IO;
  using UnityEngine;
  using UnityEngine.Networking;

  /// <summary>
  /// The message bus: a registry shared by all controllers. SendMsg delivers at once to every
  /// controller registered for the id, in the order they registered.
  /// </summary>
  public abstract class ControllerBase : MonoBehaviour {
    private static readonly Dictionary<ushort, List<ControllerBase>> registry = new Dictionary<ushort, List<ControllerBase>>();

    public abstract bool HandleMessage(MessageBase msg);

    public virtual void HandleError(MessageException e) {
      Debug.LogError(name + " failed on message " + e.errorentry.errormsg.msgID + ": " + e.errorentry.info);
    }

    protected void RegisterSelf(ControllerBase self, params ushort[] msgs) {
      foreach (ushort id in msgs) {
        List<ControllerBase> list;
        if (!registry.TryGetValue(id, out list)) {
          registry[id] = list = new List<ControllerBase>();
        }
        if (!list.Contains(self)) {
          list.Add(self);
        }
      }
    }

    protected void UnRegisterSelf(ControllerBase self, params ushort[] msgs) {
      foreach (ushort id in msgs) {
        List<ControllerBase> list;
        if (registry.TryGetValue(id, out list)) {
          list.Remove(self);
        }
      }
    }

    /// <summary>Delivers to a copy of the list, so handlers may register or unregister meanwhile.</summary>
    protected void SendMsg(MessageBase msg) {
      List<ControllerBase> list;
      if (!registry.TryGetValue(msg.msgID, out list)) {
        return;
      }
      foreach (ControllerBase c in list.ToArray()) {
        try {
          c.HandleMessage(msg);
        } catch (MessageException e) {
          c.HandleError(e);
        }
      }
    }

    /// <summary>Keeps the controller for the app's lifetime.</summary>
    protected void ConvertInstance() {
      Object.DontDestroyOnLoad(gameObject);
    }

    protected virtual void OnDestroy() {
      foreach (List<ControllerBase> list in registry.Values) {
        list.Remove(this);
      }
    }
  }

  public abstract class DataControllerBase : ControllerBase {
    protected ushort[] msgids;
  }

  /// <summary>
  /// Runs DownResTasks: each downloads its url to its savepath in a coroutine, sending
  /// meg_downloadmanager_taskupdate with the task while it runs and at its end, and
  /// meg_downloadmanager_taskerror when it fails.
  /// </summary>
  public abstract class DownloadCtrlBase : ControllerBase {
    private readonly List<DownResTask> tasks = new List<DownResTask>();

    protected void CreateTask(DownResTask task) {
      if (!tasks.Contains(task)) {
        tasks.Add(task);
      }
    }

    protected void StartTask(DownResTask task) {
      CreateTask(task);
      Abort(task);
      task.isDone = false;
      task.error = null;
      task.request = UnityWebRequest.Get(task.url);
      StartCoroutine(Run(task, task.request));
    }

    /// <summary>Ends the transfer; the task stays and can be started again.</summary>
    protected void PauseTask(DownResTask task) {
      Abort(task);
    }

    protected void StopTask(DownResTask task) {
      Abort(task);
      tasks.Remove(task);
    }

    protected void StopAll() {
      foreach (DownResTask task in tasks) {
        Abort(task);
      }
      tasks.Clear();
    }

    private static void Abort(DownResTask task) {
      if (task.request != null) {
        task.request.Abort();
        task.request = null;
      }
    }

    /// <summary>Ends quietly once the task no longer holds this request (paused or stopped).</summary>
    private IEnumerator Run(DownResTask task, UnityWebRequest request) {
      using (request) {
        request.SendWebRequest();
        do {
          task.progress = request.downloadProgress;
          SendMsg(new ObjectMessage(MSGType.meg_downloadmanager_taskupdate, task));
          yield return null;
          if (task.request != request) {
            yield break;
          }
        } while (!request.isDone);
        task.request = null;
        tasks.Remove(task);
        if (request.isNetworkError || !string.IsNullOrEmpty(request.error)) {
          task.error = request.error;
          SendMsg(new ObjectMessage(MSGType.meg_downloadmanager_taskerror, task));
          yield break;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(task.savepath)));
        File.WriteAllBytes(task.savepath, request.downloadHandler.data);
        task.progress = 1;
        task.isDone = true;
        SendMsg(new ObjectMessage(MSGType.meg_downloadmanager_taskupdate, task));
      }
    }
  }

  /// <summary>A value shared by name: every DataBase with the same key reads and writes one slot.</summary>
  public class DataBase {
    private static readonly Dictionary<string, object> slots = new Dictionary<string, object>();
    private readonly string key;

    public DataBase(string key) {
      this.key = key;
    }

    public DataBase(string key, object value) : this(key) {
      Value = value;
    }

    public object Value {
      get {
        object v;
        return slots.TryGetValue(key, out v) ? v : null;
      }
      set { slots[key] = value; }
    }
  }

  /// <summary>Runs coroutines for classes that are not MonoBehaviours (CountManager).</summary>
  public class SenseBehaviourHandler : MonoBehaviour {
    private static SenseBehaviourHandler instance;

    public static SenseBehaviourHandler Instance {
      get {
        if (instance == null) {
          instance = FindObjectOfType<SenseBehaviourHandler>();
        }
        if (instance == null) {
          instance = new GameObject("SenseBehaviourHandler").AddComponent<SenseBehaviourHandler>();
        }
        return instance;
      }
    }

    public void QuickStartCoroutine(IEnumerator routine) {
      StartCoroutine(routine);
    }
  }
}
