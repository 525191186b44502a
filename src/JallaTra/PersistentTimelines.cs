using System;
using State;
using UIWidgets;

namespace JallaTra
{
    /// <summary>
    /// The scene steps file: the list of timelines, each its Name, its ImagePath key, its number of
    /// groups and the list of its recorder's states of the scene objects, in their order.
    /// </summary>
    public static class PersistentTimelines
    {
        public static void Save(string path)
        {
            var timelines = Singleton<TimelinesManager>.Instance.Timelines;
            var objects = Singleton<SceneObjectsManager>.Instance.Objects;
            PersistentData.Write(path, writer =>
            {
                writer.Write(timelines.Count);
                foreach (var item in timelines)
                {
                    writer.Write(item.Name ?? string.Empty);
                    writer.Write(item.ImagePath ?? string.Empty);
                    writer.Write(item.Groups.Count);
                    writer.Write(objects.Count);
                    foreach (var obj in objects)
                        PersistentData.WriteState(writer, StateOf(item, obj));
                }
            });
        }

        /// <summary>
        /// Builds new timelines over the loaded scene objects and replaces the manager's list with
        /// them.
        /// </summary>
        public static void Load(string path)
        {
            var objects = Singleton<SceneObjectsManager>.Instance.Objects;
            var timelines = new ObservableList<TimelineItemDescription>();
            PersistentData.Read(path, reader =>
            {
                for (int n = reader.Read<int>(); n > 0; n--)
                {
                    var item = new TimelineItemDescription { Name = reader.Read<string>(), ImagePath = reader.Read<string>() };
                    for (int groups = reader.Read<int>(); groups > 0; groups--)
                        item.Groups.Add(new KeyframeItemDescription());
                    for (int i = 0, count = reader.Read<int>(); i < count; i++)
                        PersistentData.ReadState(reader, StateOf(item, objects[i]));
                    timelines.Add(item);
                }
            });
            Singleton<TimelinesManager>.Instance.Timelines = timelines;
        }

        private static ObjectsRecorder.Recorder StateOf(TimelineItemDescription item, ObjectData obj)
        {
            return Array.Find(item.Recorder.Recorders, recorder => recorder.Transform == obj.transform);
        }
    }
}
