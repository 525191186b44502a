using System;
using System.IO;
using UnityEngine;

namespace Program.Tests
{
    /// <summary>
    /// A fresh engine stand-in scene and a temporary folder for each test.
    /// </summary>
    public class TestScene : IDisposable
    {
        public readonly string Folder;

        public TestScene()
        {
            EngineHost.Reset();
            Folder = Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(Folder);
            EngineHost.PersistentDataPath = Folder;
        }

        public static T Add<T>(string name) where T : Component
        {
            return new GameObject(name).AddComponent<T>();
        }

        public void Dispose()
        {
            EngineHost.Reset();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
