/*
 * Describes one timeline: a name, a preview image held as a project file key, a list of keyframe
 * groups, and an ObjectsRecorder over the scene objects' transforms. It raises PropertyChanged for
 * Name, ImagePath and Groups, including when the group list changes in place. Each instance
 * subscribes to SceneObjectsManager's static add and remove events to keep its recorder in step.
 * Those subscriptions keep the instance reachable until Dispose removes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using State;
using UIWidgets;
using UnityEngine;
using UnityEngine.UI;

namespace JallaTra
{
    public class TimelineItemDescription : System.ComponentModel.INotifyPropertyChanged, System.IDisposable
    {
        /// <summary>
        /// Starts with an empty handler, so Changed can invoke it without a null check.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = delegate {};
        [SerializeField]
        private string name;
        [SerializeField]
        private string imagePath;
        [SerializeField]
        private ObservableList<KeyframeItemDescription> groups = new ObservableList<KeyframeItemDescription>();
        [SerializeField]
        private ObjectsRecorder recorder;
        
        [NonSerialized]
        private Texture2D image;
        [NonSerialized]
        private bool disposed;

        public TimelineItemDescription()
        {
            // The recorder starts with the transform of every object already in
            // SceneObjectsManager.
            recorder = new ObjectsRecorder();
            foreach(var obj in Singleton<SceneObjectsManager>.Instance.Objects) {
                recorder.Add(obj.transform);
            }
            
            groups.OnChange+=GroupsChanged;
            
            SceneObjectsManager.ObjectDataAdded += OnObjectDataAdded;
            SceneObjectsManager.ObjectDataRemoved += OnObjectDataRemoved;
        }
        
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
                Changed("Name");
            }
        }
        public string ImagePath
        {
            get
            {
                return imagePath; 
            }
            // Releases the old key's count and counts the new key, then clears the cached texture
            // so Image reloads. RegisterFile ignores keys that are not yet in ProjectFilesManager,
            // so the path should be mapped there first.
            set
            {
                try {
                    Singleton<ProjectFilesManager>.Instance.UnregisterFile(imagePath);
                    imagePath = value;
                    image = null;
                    Singleton<ProjectFilesManager>.Instance.RegisterFile(imagePath);
                    Changed("ImagePath");
                }
                catch(Exception e) {
                    Debug.Log(e.ToString());

                }
                
            }
        }
        public ObservableList<KeyframeItemDescription> Groups
        {
            get
            {
                return groups;
            }
            // Moves the change handler from the old list to the new one, so edits to a list that
            // has been replaced no longer raise Groups.
            set
            {

                groups.OnChange-=GroupsChanged;
                groups = value;
                Changed("Groups");
                groups.OnChange+=GroupsChanged;
            }
        }
        public ObjectsRecorder Recorder
        {
            get{
                return recorder;
            }
        }

        /// <summary>
        /// Loads lazily from the key's mapped path on the first read after ImagePath changes; with
        /// no key it returns null.
        /// </summary>
        public Texture2D Image
        {
            get
            {
                if(image == null && !string.IsNullOrEmpty(imagePath)) {

                    image = LoadTexture(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(imagePath)); 
                }

                return image;
                
            }
        }
        /// <summary>
        /// Builds a new Sprite over the whole texture on every read, with its pivot at the
        /// bottom-left corner.
        /// </summary>
        public Sprite ImageSprite
        {
            get
            {
                Sprite sp = null;
                if (Image != null)
                {
                    sp = Sprite.Create(Image, new Rect(0, 0, Image.width, Image.height),
                         new Vector2(0, 0));
                }
                return sp;
            }
        }
        ~TimelineItemDescription() 
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both paths remove the static handlers and dispose the recorder. Only an explicit Dispose
        /// drops the image and releases the file count. The disposed flag makes any later call do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {		
            if (!disposed)
            {
                SceneObjectsManager.ObjectDataAdded -= OnObjectDataAdded;
                SceneObjectsManager.ObjectDataRemoved -= OnObjectDataRemoved;
                if (disposing) {
                    // Free other state (managed objects).
                    image = null;
                    Singleton<ProjectFilesManager>.Instance.UnregisterFile(imagePath);
                }
                // Set large fields to null.
                recorder.Dispose();
                recorder = null;
                disposed = true;
            }
        }
        private void GroupsChanged()
        {
            Changed("Groups");
        }
        private void Changed(string propertyName)
        {
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Reads the whole file into memory. The 132 by 90 size is only a starting size, because
        /// LoadImage resizes the texture to the decoded image.
        /// </summary>
        protected Texture2D LoadTexture (string path)
        {
            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            fileStream.Seek(0, SeekOrigin.Begin);
            byte[] bin = new byte[fileStream.Length];
            fileStream.Read(bin, 0, (int)fileStream.Length);
            fileStream.Close();
            fileStream.Dispose();
            fileStream = null;
            int width = 132;
            int height = 90;

            var tex = new Texture2D(width, height);
            ImageConversion.LoadImage(tex, bin);

            return tex;
        }
        public virtual TimelineItemDescription Copy()
        {
            // This is a shallow copy: the clone shares groups, recorder and cached image with the
            // original, and it does not subscribe to the static events. Its finalizer is suppressed,
            // so it never disposes the original's recorder.
            var copy = MemberwiseClone() as TimelineItemDescription;
            System.GC.SuppressFinalize(copy);
            return copy;
        }
        /// <summary>
        /// Keeps the recorder's tracked transforms in step with SceneObjectsManager.
        /// </summary>
        private void OnObjectDataAdded(ObjectData obj) {
            recorder.Add(obj.transform);
        }

        private void OnObjectDataRemoved(ObjectData obj) {
            recorder.Remove(obj.transform);
            
        }
    }
}
