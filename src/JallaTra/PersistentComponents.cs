/*
 * Saves and loads the objects that a ComponentManager<T> tracks, as PersistentData's object list
 * with nothing stored ahead of each record. Load clears the manager and then makes each object
 * through its Create, so the loaded objects are tracked again. The five subclasses only fix T.
 */
using UnityEngine;

namespace JallaTra
{
    /// <summary>
    /// A kind's file: the list of the objects that ComponentManager&lt;T&gt; tracks (see
    /// PersistentData). Load replaces them with new ones.
    /// </summary>
    public abstract class PersistentComponents<T> where T : Component
    {
        public static void Save(string path)
        {
            PersistentData.Write(path, writer => PersistentData.WriteObjects(writer, ComponentManager<T>.Instance.Components, null));
        }

        public static void Load(string path)
        {
            var manager = ComponentManager<T>.Instance;
            // Runs before the file is read, so afterwards the manager holds only the file's
            // objects.
            manager.Clear();
            PersistentData.Read(path, reader => PersistentData.ReadObjects(reader, () => manager.Create().gameObject));
        }
    }

    public abstract class PersistentViewPort : PersistentComponents<ViewPortData> { }
    public abstract class PersistentMarker : PersistentComponents<MarkerData> { }
    public abstract class PersistentInfoPoints : PersistentComponents<InfoPointData> { }
    public abstract class PersistentPage : PersistentComponents<PageData> { }
    public abstract class PersistentRoamingService : PersistentComponents<RoamingServiceData> { }
}
