using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JallaTra
{
    /// <summary>
    /// The one layout of every project file: values written one after another through the Easy
    /// Save stand-in and read back in the same order. A list is an int count and its entries. A
    /// state is the local position (x, y, z), rotation (x, y, z, w) and scale (x, y, z) as floats,
    /// then the active flag. An object is its name, the index of its parent in
    /// SceneObjectsManager.Objects (-1 when the parent is none or not a scene object) and its state.
    /// </summary>
    static class PersistentData
    {
        public static void Write(string path, Action<ES2Writer> write)
        {
            using (var stream = File.Create(path))
            using (var writer = new ES2Writer(stream))
                write(writer);
        }

        /// <summary>
        /// Writes a file that holds one list of strings.
        /// </summary>
        public static void WriteStrings(string path, string[] values)
        {
            Write(path, writer =>
            {
                writer.Write(values.Length);
                foreach (var value in values)
                    writer.Write(value);
            });
        }

        public static void Read(string path, Action<ES2Reader> read)
        {
            using (var stream = File.OpenRead(path))
                read(new ES2Reader(stream));
        }

        public static ObjectsRecorder.Recorder Record(Transform transform)
        {
            var recorder = new ObjectsRecorder.Recorder(transform);
            recorder.Record();
            return recorder;
        }

        public static void WriteState(ES2Writer writer, ObjectsRecorder.Recorder state)
        {
            Vector3 p = state.LocalPosition, s = state.LocalScale;
            var q = state.LocalRotation;
            foreach (var value in new[] { p.x, p.y, p.z, q.x, q.y, q.z, q.w, s.x, s.y, s.z })
                writer.Write(value);
            writer.Write(state.Active);
        }

        public static ObjectsRecorder.Recorder ReadState(ES2Reader reader, ObjectsRecorder.Recorder state)
        {
            state.LocalPosition = new Vector3(reader.Read<float>(), reader.Read<float>(), reader.Read<float>());
            state.LocalRotation = new Quaternion(reader.Read<float>(), reader.Read<float>(), reader.Read<float>(), reader.Read<float>());
            state.LocalScale = new Vector3(reader.Read<float>(), reader.Read<float>(), reader.Read<float>());
            state.Active = reader.Read<bool>();
            return state;
        }

        /// <summary>
        /// Writes the list of objects. before writes what an object holds ahead of its record.
        /// </summary>
        public static void WriteObjects(ES2Writer writer, IReadOnlyList<Component> items, Action<Component> before)
        {
            writer.Write(items.Count);
            foreach (var item in items)
            {
                before?.Invoke(item);
                var parent = item.transform.parent;
                writer.Write(item.name);
                writer.Write(Singleton<SceneObjectsManager>.Instance.Objects.IndexOf(parent ? parent.GetComponent<ObjectData>() : null));
                WriteState(writer, Record(item.transform));
            }
        }

        /// <summary>
        /// Reads the list of objects. create reads what an object holds ahead of its record and
        /// returns its new GameObject. Parents are set once every object exists, and the local
        /// state is applied after its parent.
        /// </summary>
        public static void ReadObjects(ES2Reader reader, Func<GameObject> create)
        {
            var finish = new List<Action>();
            for (int n = reader.Read<int>(); n > 0; n--)
            {
                var obj = create();
                obj.name = reader.Read<string>();
                var parent = reader.Read<int>();
                var state = ReadState(reader, new ObjectsRecorder.Recorder(obj.transform));
                finish.Add(() =>
                {
                    if (parent >= 0)
                        obj.transform.SetParent(Singleton<SceneObjectsManager>.Instance.Objects[parent].transform);
                    state.Apply();
                });
            }
            finish.ForEach(f => f());
        }
    }
}
