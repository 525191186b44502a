/*
 * Snapshots the local position, rotation, scale and activeSelf of a set of transforms and restores
 * them on demand. Snapshots are keyed by instance ID, so each transform is held at most once.
 * Record refreshes every snapshot from its transform and Apply writes them back. CopyFrom replaces
 * the whole set with clones of another recorder's snapshots, and Dispose only empties the set.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
namespace JallaTra
{
    public class ObjectsRecorder : System.IDisposable
    {
        protected Dictionary<int, Recorder> recorders = new Dictionary<int, Recorder>();
        protected bool disposed;

        public ObjectsRecorder() { }

        public ObjectsRecorder(Transform transform) {
            var recorder = new Recorder(transform);
            recorder.Record();
            recorders.Add(transform.GetInstanceID(), recorder);
        }
        /// <summary>
        /// The snapshot is taken at construction; a transform listed twice makes Dictionary.Add
        /// throw.
        /// </summary>
        public ObjectsRecorder(Transform[] transforms)
        {
            foreach (var transform in transforms)
            {
                var recorder = new Recorder(transform);
                recorder.Record();
                recorders.Add(transform.GetInstanceID(), recorder);
            }
        }

        /// <summary>
        /// Returns null rather than throwing for a transform that was never added.
        /// </summary>
        Recorder this[Transform transform]
        {
            get
            {
                if (recorders.ContainsKey(transform.GetInstanceID()))
                {
                    return recorders[transform.GetInstanceID()];
                }
                return null;
            }
        }
        public Recorder[] Recorders
        {
            // Each call builds a new array, so changes to the set do not affect an array already
            // returned.
            get { return recorders.Values.ToArray(); }
        }

        ~ObjectsRecorder()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// From the finalizer (disposing false) only the flag is set; the dictionary is cleared
        /// only on an explicit Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    recorders.Clear();
                }

                disposed = true;
            }
        }
        public void Add(Transform transform)
        {
            // A transform already present is skipped, keeping its older snapshot rather than
            // re-recording it.
            if (!recorders.ContainsKey(transform.GetInstanceID()))
            {
                var recorder = new Recorder(transform);
                recorder.Record();
                recorders.Add(transform.GetInstanceID(), recorder);
            }
        }

        public void Remove(Transform transform)
        {
            if (recorders.ContainsKey(transform.GetInstanceID()))
            {
                recorders.Remove(transform.GetInstanceID());
            }
        }

        public void Record()
        {
            foreach (var recorder in recorders.Values)
            {
                // Destroyed Unity objects compare equal to null, so snapshots of destroyed
                // transforms are skipped instead of throwing.
                if(recorder.Transform!=null)
                recorder.Record();
            }
        }
        public void Apply()
        {
            var list = recorders.Values.ToList();
            list.ForEach(x =>
            {
                // Same null check as Record, so Apply skips destroyed transforms.
                if(x.Transform!=null)
                x.Apply();
            });
        }

        public void CopyFrom(ObjectsRecorder recorder)
        {
            recorders.Clear();
            foreach (var item in recorder.recorders)
            {
                // MemberwiseClone copies the stored values but shares the Transform reference, so
                // applying the copy restores the same objects.
                var newRecorder = item.Value.Copy();
                recorders.Add(item.Key, newRecorder);
            }
        }

        public class Recorder
        {
            Transform transform;
            public Recorder(Transform transform)
            {
                this.transform = transform;
            }

            public Transform Transform { get { return transform; } }

            Vector3 localPosition;
            /// <summary>
            /// Settable so a snapshot can be edited before Apply writes it back.
            /// </summary>
            public Vector3 LocalPosition
            {
                get { return localPosition; }
                set { localPosition = value; }
            }

            Quaternion localRotation;
            public Quaternion LocalRotation
            {
                get { return localRotation; }
                set { localRotation = value; }
            }

            Vector3 localScale;
            public Vector3 LocalScale
            {
                get { return localScale; }
                set { localScale = value; }
            }

            bool active;
            public bool Active
            {
                get { return active; }
                set { active = value; }
            }

            public void Record()
            {
                localPosition = transform.localPosition;
                localRotation = transform.localRotation;
                localScale = transform.localScale;
                active = transform.gameObject.activeSelf;
            }

            public void Apply()
            {
                transform.localPosition = localPosition;
                transform.localRotation = localRotation;
                transform.localScale = localScale;
                // Restores activeSelf only; a child of an inactive parent stays hidden in the
                // hierarchy.
                transform.gameObject.SetActive(active);
            }

            public Recorder Copy()
            {
                return MemberwiseClone() as Recorder;
            }
        }
    }
}
