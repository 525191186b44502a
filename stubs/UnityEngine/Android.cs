// Stand-in for the Unity engine: the Android Java bridge. A device, so plain: objects log and record each call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AndroidJavaObject : IDisposable
    {
        static AndroidJavaObject activity;
        AndroidJavaObject window;

        public AndroidJavaObject(string className, params object[] args) => this.className = className;
        public string className { get; }
        /// <summary>Every Call made on this object, in order: method name and arguments.</summary>
        public readonly List<(string method, object[] args)> calls = new List<(string, object[])>();

        /// <summary>The activity that UnityPlayer.currentActivity gives.</summary>
        public static AndroidJavaObject CurrentActivity => activity ??= new AndroidJavaObject("android.app.Activity");
        internal static void ResetDevice() => activity = null;

        public void Call(string methodName, params object[] args) => Record(methodName, args);

        public ReturnType Call<ReturnType>(string methodName, params object[] args)
        {
            Record(methodName, args);
            // Only these three method names answer, and any other call returns default, where
            // Unity invokes the Java method and returns its result.
            object result = methodName switch
            {
                "hasEnoughMemory" => FreeSpace((string)args[0]) > Convert.ToInt64(args[1]),
                "getNetworkType" => EngineHost.NetworkType,
                "getWindow" => window ??= new AndroidJavaObject("android.view.Window"),
                _ => default(ReturnType),
            };
            return (ReturnType)result;
        }

        /// <summary>
        /// Only UnityPlayer.currentActivity is answered; other static fields give default, unlike
        /// Unity, which reads the Java field.
        /// </summary>
        public FieldType GetStatic<FieldType>(string fieldName) =>
            className == "com.unity3d.player.UnityPlayer" && fieldName == "currentActivity" ? (FieldType)(object)CurrentActivity : default;

        void Record(string methodName, object[] args)
        {
            calls.Add((methodName, args));
            Debug.Log($"{className}.{methodName}({string.Join(", ", args)})");
        }

        // Free bytes of the drive (mount) that holds the path.
        static long FreeSpace(string path)
        {
            var full = Path.GetFullPath(path);
            char sep = Path.DirectorySeparatorChar;
            return DriveInfo.GetDrives()
                .Where(d => full.StartsWith(d.Name.TrimEnd('/', '\\') + sep) || full == d.Name.TrimEnd('/', '\\'))
                .OrderByDescending(d => d.Name.Length).First().AvailableFreeSpace;
        }

        /// <summary>
        /// Releases nothing, while Unity's Dispose frees the Java reference.
        /// </summary>
        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
