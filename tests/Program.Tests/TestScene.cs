using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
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

        /// <summary>A loopback URL on a port that is free now, e.g. "http://127.0.0.1:40123/".</summary>
        public static string LoopbackUrl()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://" + IPAddress.Loopback + ":" + port + "/";
        }

        public void Dispose()
        {
            EngineHost.Reset();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
