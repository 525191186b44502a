/*
 * Runs animation parsing on thread-pool threads and raises OnAnimationLoaded on the main thread
 * from Update. Completion arrives two ways: through the isDone flag, or through ClipFinish once
 * ParseFinish has been called as many times as a nonzero Count. Start subscribes
 * PersistentAnimationFiles.AndroidAnimationParse to OnAndroidParseStart, which ThreadAnimationClip
 * invokes per clip on a pool thread.
 */
using UnityEngine;

using System;
using System.Threading;
using System.Threading.Tasks;
using JallaTra;
public class ThreadToParse : Singleton<ThreadToParse>
{

    private int _isDone;

    private int _count;//记录最终的数量

    private int current;//记录当前解析的数量

    public delegate void AndroidAnimationParse(ClipParseData clipdata);

    public AndroidAnimationParse OnAndroidParseStart;
    public event Action OnAnimationLoaded;

    void Start()
    {
        isDone = false;

        OnAndroidParseStart +=  PersistentAnimationFiles.AndroidAnimationParse;
    }

    void Update()
    {
        if (isDone)
        {
            print("animation load finish");
            // Cleared before raising the event so one signal fires it only once.
            isDone = false;
            OnAnimationLoaded();
        }
        if (ClipFinish)
        {
            print("animationClip load finish");
            // Zeroing Count makes ClipFinish false again, so a batch is reported once.
            Count = 0;
            current = 0;
            OnAnimationLoaded();
        }
    }

    /// <summary>
    /// 获取结束标志;
    /// </summary>
    public bool isDone
    {
        get
        {
            var v = 1;
            // Sets the local v to 0 only when _isDone equals v's 1: _isDone 1 gives true, while
            // _isDone 0 leaves v at 1 and gives false.
            Interlocked.CompareExchange(ref v, 0, _isDone);
            if (v == 0)
            {
                return true;
            }
            return false;
        }
        set
        {
            _isDone = value ? 1 : 0;
        }
    }



    public void ThreadAnimationParse(string filename)
    {
        ThreadPool.QueueUserWorkItem(LoadAnimation, filename);
    }

    // PersistentAnimationFiles.Load signals the end itself, through isDone or ClipFinish.
    void LoadAnimation(object animatorFile)
    {
        PersistentAnimationFiles.Load(animatorFile.ToString());
    }

    public int Count
    {
        get
        {
            return _count;
        }

        set
        {
            _count = value;
        }
    }

    /// <summary>
    /// 解析完成 统计数量；
    /// </summary>
    public bool ClipFinish
    {
        get
        {
            // E.g. Count 3 becomes true after the third ParseFinish; a Count of 0 never completes.
            return _count == current && _count != 0;
        }
    }

    public void ParseFinish()
    {
        current++;
    }

    public class ClipParseData
    {
        public string file;
        public byte[] bytes;


        public ClipParseData(string str, byte[] bt)
        {
            file = str;
            bytes = bt;
        }
    }


    /// <summary>
    /// 多个动画剪切同时加载；
    /// </summary>
    /// <param name="data"></param>
    public void ThreadAnimationClip(ClipParseData data)
    {
        ThreadPool.QueueUserWorkItem(LoadAnimationClip, data);
    }
    //使用异步编程；
    async void ParseAsync(ClipParseData data)
    {
        await LoadAnimationClipAsync(data);
    }

    async Task<int> LoadAnimationClipAsync(ClipParseData data)
    {
        await Task.Run(() => OnAndroidParseStart(data));//开启异步线程进行异步操作

        //任何带有async的方法不建议返回null值，避免错误;
        return 1;
    }


    void LoadAnimationClip(object clipdata)
    {
        // A non-ClipParseData argument reaches the delegate as null through the as-cast.
        OnAndroidParseStart(clipdata as ClipParseData);
    }
}
