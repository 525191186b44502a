using UnityEngine;

namespace JallaTra
{
    /// <summary>
    /// The model file: the list of scene objects (see PersistentData). Ahead of each object's
    /// record come a flag and, when set, its Light (EasySaveLoadLight), then a flag and, when set,
    /// the material of its Renderer (EasySaveLoadMaterial).
    /// </summary>
    public static class EasySaveLoadModel
    {
        public static void Save(string path)
        {
            PersistentData.Write(path, writer => PersistentData.WriteObjects(writer, Singleton<SceneObjectsManager>.Instance.Objects, item =>
            {
                var light = item.GetComponent<Light>();
                writer.Write(light != null);
                if (light != null)
                    new EasySaveLoadLight().Write(light, writer);
                var renderer = item.GetComponent<Renderer>();
                writer.Write(renderer != null);
                if (renderer != null)
                    new EasySaveLoadMaterial().Write(new JallaTraMaterial(renderer.material), writer);
            }));
        }

        /// <summary>
        /// Replaces the scene objects with those of the file. Textures are stored inside the file,
        /// so there is no image file that delImage could delete: it is not used.
        /// </summary>
        public static void Load(string path, bool delImage)
        {
            var manager = Singleton<SceneObjectsManager>.Instance;
            manager.Clear();
            PersistentData.Read(path, reader => PersistentData.ReadObjects(reader, () =>
            {
                var obj = reader.Read<bool>() ? ((Light)new EasySaveLoadLight().Read(reader)).gameObject : new GameObject();
                if (reader.Read<bool>())
                    obj.AddComponent<MeshRenderer>().material = ((JallaTraMaterial)new EasySaveLoadMaterial().Read(reader)).material;
                manager.Add(obj.AddComponent<ObjectData>());
                return obj;
            }));
        }
    }
}
