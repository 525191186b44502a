/*
 * Saves and restores each scene object's local state by its position in
 * SceneObjectsManager.Objects. Loading creates nothing, so the objects must already exist in the
 * order they had when saved.
 */
namespace JallaTra
{
    /// <summary>
    /// The default transform file: the list of the scene objects' states, in their order.
    /// </summary>
    public static class PersistentDefaultTransform
    {
        public static void Save(string path)
        {
            var objects = Singleton<SceneObjectsManager>.Instance.Objects;
            PersistentData.Write(path, writer =>
            {
                writer.Write(objects.Count);
                foreach (var obj in objects)
                    PersistentData.WriteState(writer, PersistentData.Record(obj.transform));
            });
        }

        public static void Load(string path)
        {
            var objects = Singleton<SceneObjectsManager>.Instance.Objects;
            PersistentData.Read(path, reader =>
            {
                // The i-th state read goes to the i-th current object and is applied at once; the
                // count comes from the file.
                for (int i = 0, count = reader.Read<int>(); i < count; i++)
                    PersistentData.ReadState(reader, new ObjectsRecorder.Recorder(objects[i].transform)).Apply();
            });
        }
    }
}
