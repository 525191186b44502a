/*
 * Owns the open project's folder and its fixed set of data files, and runs new, load and save
 * across the persistence classes. Each file is named by a relative key such as "./model.data",
 * which ProjectFilesManager counts and maps to an absolute path. New and Load raise
 * ClearingProject, drop the old keys, then set up the new folder. Load reads the model and
 * animations here and the rest in OnAnimationLoaded, which raises LoadFinished. Save writes every
 * mapped file, then raises SaveFinished.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace JallaTra
{
    public class StudioDataManager : Singleton<StudioDataManager>
    {
        /// <summary>
        /// New and Load set this with a trailing "/"; LoadFromMobile stores its argument as given.
        /// </summary>
        [SerializeField]
        protected string projectPath;
        /// <summary>
        /// Each file field is a relative key. It is used as the ProjectFilesManager key and, with
        /// its "./" cut off, as a name appended to projectPath.
        /// </summary>
        [SerializeField]
        private string projectFile = "./project.sproj";
        [SerializeField]
        private string modelFile = "./model.data";
        [SerializeField]
        private string markerFile = "./marker.data";
        [SerializeField]
        private string pointFile = "./point.data";
        [SerializeField]
        private string pageFile = "./page.data";
        [SerializeField]
        private string sceneStepFile = "./scenesteps.data";
        [SerializeField]
        private string animatorFile = "./animator.data";
        [SerializeField]
        private string roamingServiceFile = "./roamingService.data";
        [SerializeField]
        private string viewPortFile = "./viewPort.data";
        [SerializeField]
        private string defaultTransformFile = "./defaultTransform.data";

        /// <summary>
        /// clearingData fires first in New, Load and LoadFromMobile, before any state changes, so
        /// listeners such as TimelinesManager can reset.
        /// </summary>
        protected UnityEvent clearingData=new UnityEvent();
        protected UnityEvent newFinished=new UnityEvent();
        protected UnityEvent loadFinished=new UnityEvent();
        protected UnityEvent saveFinished=new UnityEvent();
        
        public string ProjectPath
        {
            get
            {
                return projectPath;
            }
        }
        public UnityEvent ClearingProject
        {
            get
            {
                return clearingData;
            }
        }
        public UnityEvent NewFinished
        {
            get
            {
                return newFinished;
            }
        }
        public UnityEvent LoadFinished
        {
            get
            {
                return loadFinished;
            }
        }
        public UnityEvent SaveFinished
        {
            get
            {
                return saveFinished;
            }
        }

        [ContextMenu("New Project")]
        public virtual void New()
        {
            New(Path.Combine(projectPath,projectFile));
        }

        /// <summary>
        /// Order matters here. Keys are unregistered before ClearFiles, so their counts reach zero
        /// and the old entries are removed. Each key is mapped under the new folder before
        /// RegisterFiles, because RegisterFile ignores unknown keys. Example: "dir/demo.sproj"
        /// gives projectPath "dir/" and projectFile "./demo.sproj". Any exception is logged, and
        /// the remaining steps and NewFinished are skipped.
        /// </summary>
        public virtual void New(string projectFilePath)
        {
            try {
                clearingData.Invoke();
                UnregisterFiles();
                ClearFiles();
                Singleton<SceneObjectsManager>.Instance.Clear();
                projectPath = Path.GetDirectoryName(projectFilePath)+"/";
                projectFile = "./" + Path.GetFileName(projectFilePath);
                Singleton<ProjectFilesManager>.Instance.ProjectPath = projectPath;
                SetCurrentAbsolutePath(projectPath);
                RegisterFiles();

                newFinished.Invoke();

            } catch(Exception ex) {
                Debug.LogError(ex);
            }
        }

        /// <summary>
        /// Hooks the second half of loading; without this subscription LoadFinished would never be
        /// raised.
        /// </summary>
        private void Start() {
            Singleton<ThreadToParse>.Instance.OnAnimationLoaded += OnAnimationLoaded;
        }

        [ContextMenu("Load Project")]
        public virtual void Load()
        {
            Load(Path.Combine(projectPath,projectFile));
        }
        
        /// <summary>
        /// Unlike New, the key-to-path table comes from PersistentProjectFiles.Load rather than
        /// SetCurrentAbsolutePath, and scene objects are not cleared. The model and animation files
        /// are read through their mapped paths. The other files are read in OnAnimationLoaded when
        /// ThreadToParse raises that event.
        /// </summary>
        public virtual void Load(string projectFilePath)
        {
            try {
                clearingData.Invoke();
                UnregisterFiles();
                ClearFiles();
                projectPath = Path.GetDirectoryName(projectFilePath)+"/";
                projectFile = "./" + Path.GetFileName(projectFilePath);
                Singleton<ProjectFilesManager>.Instance.ProjectPath = projectPath;
                PersistentProjectFiles.Load(projectFilePath);
                // RegisterFile counts only keys that the loaded table already holds.
                RegisterFiles();
                EasySaveLoadModel.Load(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(modelFile), delImage: true);
                PersistentAnimationFiles.Load(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(animatorFile));

            } catch(Exception ex) {
                Debug.LogError(ex);
            }
        }

        /// <summary>
        /// Bypasses ProjectFilesManager. Each path is projectpath plus the name without "./", so
        /// projectpath must end with a separator. Example: "/data/p/" gives "/data/p/model.data".
        /// projectfile is stored but not read here.
        /// </summary>
        public virtual void LoadFromMobile(string projectpath, string projectfile = "project.sproj")
        {           
            try {
                clearingData.Invoke();
                UnregisterFiles();
                ClearFiles();

                projectPath = projectpath;
                projectFile = "./" + projectfile;
                EasySaveLoadModel.Load(projectPath+ modelFile.Substring(2), delImage: true);
                System.GC.Collect();
                PersistentAnimationFiles.Load(projectPath + animatorFile.Substring(2));

            } catch (Exception ex) {
                Debug.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the scene steps, markers, info points, pages, roaming service, view port and
        /// default transforms, each at projectPath plus its name, then raises LoadFinished. Because
        /// it builds paths this way, it serves both Load and LoadFromMobile. Nothing here catches
        /// exceptions, so a failing step skips LoadFinished.
        /// </summary>
        public void OnAnimationLoaded()
        {
            System.GC.Collect();
            Singleton<AnimationManager>.Instance.InstantiateAnimations();
            PersistentTimelines.Load(projectPath+sceneStepFile.Substring(2));
            PersistentMarker.Load(projectPath + markerFile.Substring(2));
            PersistentInfoPoints.Load(projectPath + pointFile.Substring(2));
            PersistentPage.Load(projectPath + pageFile.Substring(2));
            PersistentRoamingService.Load(projectPath + roamingServiceFile.Substring(2));
            PersistentViewPort.Load(projectPath + viewPortFile.Substring(2));
            PersistentDefaultTransform.Load(projectPath + defaultTransformFile.Substring(2));
            

            loadFinished.Invoke();
        }

        [ContextMenu("Save Project")]
        public virtual void Save()
        { 
            Save(projectFile);
        }

        /// <summary>
        /// The parameter is a key, not a path. Each file is written to the absolute path its key
        /// maps to, and an unmapped key gives an empty path. Any exception is logged, which leaves
        /// the files already written in place and skips SaveFinished.
        /// </summary>
        public virtual void Save(string projectFile)
        {

            try {
                PersistentProjectFiles.Save(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(projectFile));
                EasySaveLoadModel.Save(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(modelFile));
                PersistentAnimationFiles.Save(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(animatorFile));
                PersistentTimelines.Save(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(sceneStepFile));
                PersistentMarker.Save(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(markerFile));
                PersistentInfoPoints.Save(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(pointFile));
                PersistentPage.Save(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(pageFile));
                PersistentRoamingService.Save(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(roamingServiceFile));
                PersistentViewPort.Save(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(viewPortFile));
                PersistentDefaultTransform.Save(Singleton<ProjectFilesManager>.Instance.GetCurrentAbsolutePath(defaultTransformFile));
                saveFinished.Invoke();
            } catch(Exception ex) {
                Debug.LogError(ex);
            }
        }
        

        /// <summary>
        /// RegisterFiles and UnregisterFiles must cover the same ten keys, or the counts drift and
        /// ClearFiles keeps or drops the wrong entries.
        /// </summary>
        protected virtual void RegisterFiles()
        {
            Singleton<ProjectFilesManager>.Instance.RegisterFile(projectFile);
            Singleton<ProjectFilesManager>.Instance.RegisterFile(modelFile);
            Singleton<ProjectFilesManager>.Instance.RegisterFile(markerFile);
            Singleton<ProjectFilesManager>.Instance.RegisterFile(pointFile);
            Singleton<ProjectFilesManager>.Instance.RegisterFile(pageFile);
            Singleton<ProjectFilesManager>.Instance.RegisterFile(sceneStepFile);
            Singleton<ProjectFilesManager>.Instance.RegisterFile(animatorFile);
            Singleton<ProjectFilesManager>.Instance.RegisterFile(roamingServiceFile);
            Singleton<ProjectFilesManager>.Instance.RegisterFile(viewPortFile);
            Singleton<ProjectFilesManager>.Instance.RegisterFile(defaultTransformFile);
        }
        protected virtual void UnregisterFiles()
        {
            Singleton<ProjectFilesManager>.Instance.UnregisterFile(projectFile);
            Singleton<ProjectFilesManager>.Instance.UnregisterFile(modelFile);
            Singleton<ProjectFilesManager>.Instance.UnregisterFile(markerFile);
            Singleton<ProjectFilesManager>.Instance.UnregisterFile(pointFile);
            Singleton<ProjectFilesManager>.Instance.UnregisterFile(pageFile);
            Singleton<ProjectFilesManager>.Instance.UnregisterFile(sceneStepFile);
            Singleton<ProjectFilesManager>.Instance.UnregisterFile(animatorFile);
            Singleton<ProjectFilesManager>.Instance.UnregisterFile(roamingServiceFile);
            Singleton<ProjectFilesManager>.Instance.UnregisterFile(viewPortFile);
            Singleton<ProjectFilesManager>.Instance.UnregisterFile(defaultTransformFile);
        } 
        /// <summary>
        /// The parameter shadows the field. Combining gives paths such as "dir/./model.data", which
        /// ApplyTemporaryFiles treats as the key's own location because it compares full paths.
        /// </summary>
        protected virtual void SetCurrentAbsolutePath(string projectPath)
        {
            Singleton<ProjectFilesManager>.Instance.SetCurrentAbsolutePath(projectFile,Path.Combine(projectPath,projectFile));
            Singleton<ProjectFilesManager>.Instance.SetCurrentAbsolutePath(modelFile,Path.Combine(projectPath,modelFile));
            Singleton<ProjectFilesManager>.Instance.SetCurrentAbsolutePath(markerFile,Path.Combine(projectPath,markerFile));
            Singleton<ProjectFilesManager>.Instance.SetCurrentAbsolutePath(pointFile,Path.Combine(projectPath,pointFile));
            Singleton<ProjectFilesManager>.Instance.SetCurrentAbsolutePath(pageFile,Path.Combine(projectPath,pageFile));
            Singleton<ProjectFilesManager>.Instance.SetCurrentAbsolutePath(sceneStepFile, Path.Combine(projectPath, sceneStepFile));
            Singleton<ProjectFilesManager>.Instance.SetCurrentAbsolutePath(animatorFile, Path.Combine(projectPath, animatorFile));
            Singleton<ProjectFilesManager>.Instance.SetCurrentAbsolutePath(roamingServiceFile, Path.Combine(projectPath, roamingServiceFile));
            Singleton<ProjectFilesManager>.Instance.SetCurrentAbsolutePath(viewPortFile, Path.Combine(projectPath, viewPortFile));
            Singleton<ProjectFilesManager>.Instance.SetCurrentAbsolutePath(defaultTransformFile, Path.Combine(projectPath, defaultTransformFile));
        }


        /// <summary>
        /// Removes the ProjectFilesManager entries whose count is zero and leaves the files on
        /// disk.
        /// </summary>
        protected virtual void ClearFiles()
        {
            Singleton<ProjectFilesManager>.Instance.ClearUselessFiles();
        }



    }
}
