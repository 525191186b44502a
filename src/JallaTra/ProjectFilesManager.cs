/*
 * Keeps a table from project-relative file keys, such as "./model.data", to the absolute path
 * where each file currently lives, plus a use count per key. A key can point at a temporary path
 * from GenerateTemporaryAbsolutePath. ApplyTemporaryFiles copies such files to their key
 * locations, and PruneProjectPath deletes what no entry names. Relative paths are resolved by
 * switching the current directory to ProjectPath and back, so ProjectPath must be set first.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JallaTra
{
    public class ProjectFilesManager : Singleton<ProjectFilesManager>
    {
        /// <summary>
        /// count is how many holders registered the key. path is the file's current absolute
        /// location, which may differ from the key.
        /// </summary>
        private class ProjectFile
        {
            public int count;
            public string path = string.Empty;
            public ProjectFile()
            {
                path = string.Empty;
                count = 0;
            }
            public ProjectFile(string path)
            {
                this.path = path;
                count = 0;
            }
        }

        public delegate void FileCurrentPathChangedEvent(string relativePathKey,string currentAbsolutePath);
        public event FileCurrentPathChangedEvent FileCurrentPathChanged;


        private string projectPath;
        /// <summary>
        /// Keyed by the relative path exactly as given, so "./a.data" and "a.data" are different
        /// keys.
        /// </summary>
        private Dictionary<string, ProjectFile> files = new Dictionary<string, ProjectFile>();

        public ProjectFilesManager()
        {
        }

        public string ProjectPath
        {
            get
            {
                return projectPath;
            }
            set
            {
                projectPath = value;
            }
        }
        /// <summary>
        /// The getter returns a copy of the keys. The setter replaces every entry, resolving each
        /// key against ProjectPath as its initial path with a count of zero. A duplicate key makes
        /// Dictionary.Add throw, and no FileCurrentPathChanged is raised.
        /// </summary>
        public string[] ProjectFiles
        {
            get
            {
                return new List<string>(files.Keys).ToArray();
            }
            set
            {
                files.Clear();
                System.String defaultPath = Directory.GetCurrentDirectory();
                System.IO.Directory.SetCurrentDirectory(projectPath);
                foreach(var val in value) {
                    files.Add(val, new ProjectFile(Path.GetFullPath(val)));
                }
                System.IO.Directory.SetCurrentDirectory(defaultPath);
                
            }
        }

        public string GenerateTemporaryAbsolutePath()
        {
            System.String defaultPath = Directory.GetCurrentDirectory();
            System.IO.Directory.SetCurrentDirectory(projectPath);
            // Gives ProjectPath/_/<new GUID>. The "_" folder is created, but the file is not.
            string path = Path.GetFullPath(Path.Combine("_", System.Guid.NewGuid().ToString()));
            string dir = Path.GetDirectoryName(path);
            if(!Directory.Exists(dir)) {
                Directory.CreateDirectory(dir);
            }
            System.IO.Directory.SetCurrentDirectory(defaultPath);
            return path;
        }

        /// <summary>
        /// Returns the mapped absolute path, or an empty string for a null, empty or unknown key.
        /// </summary>
        public string GetCurrentAbsolutePath(string relativePathKey)
        {
            if(string.IsNullOrEmpty(relativePathKey)) {
                return string.Empty;
            }
            if(files.ContainsKey(relativePathKey)) {
                
                return files[relativePathKey].path;
            }
            return string.Empty;
        }
        
        /// <summary>
        /// Adds the key if it is missing, so this is how a key enters the table with a path. A new
        /// entry's count stays zero until RegisterFile.
        /// </summary>
        public void SetCurrentAbsolutePath(string relativePathKey, string currentAbsolutePath)
        {
            if(string.IsNullOrEmpty(relativePathKey)) {
                return;
            }

            if (files.ContainsKey(relativePathKey)) {
                files[relativePathKey].path = currentAbsolutePath;
            } else {
                files[relativePathKey] = new ProjectFile(currentAbsolutePath);
            }
            
            if(FileCurrentPathChanged!=null) {
                FileCurrentPathChanged(relativePathKey, currentAbsolutePath);
                
            }
        }

        /// <summary>
        /// Counts a use only for keys already in the table; unknown keys are ignored. A negative
        /// count is reset to zero first.
        /// </summary>
        public void RegisterFile(string relativePathKey)
        {
            if(string.IsNullOrEmpty(relativePathKey)) {
                return;
            }

            if(files.ContainsKey(relativePathKey)) {
                if(files[relativePathKey].count < 0) {
                    files[relativePathKey].count = 0;                    
                }
                files[relativePathKey].count ++;
             
            }
        }
        /// <summary>
        /// Drops one use, never going below zero. ClearUselessFiles later removes keys whose count
        /// is zero.
        /// </summary>
        public void UnregisterFile(string relativePathKey)
        {
            if(string.IsNullOrEmpty(relativePathKey)) {
                return;
            }

            if(files.ContainsKey(relativePathKey)) {
                files[relativePathKey].count --; 
                if(files[relativePathKey].count < 0) {
                    files[relativePathKey].count = 0;                    
                } 
             
            }
        }
        
        /// <summary>
        /// For each key whose current path is not its own location under ProjectPath, copies the
        /// file's bytes there, points the entry at the copy and raises FileCurrentPathChanged.
        /// Example: "./model.data" mapped to ProjectPath/_/&lt;guid&gt; is copied to
        /// ProjectPath/model.data. A failed copy is logged, and the entry keeps its old path.
        /// </summary>
        public void ApplyTemporaryFiles()
        {
            System.String defaultPath = Directory.GetCurrentDirectory();
            System.IO.Directory.SetCurrentDirectory(projectPath);
            foreach(var val in files) {
                string path = Path.GetFullPath(val.Key);
                // Both sides are made full, so different spellings of one location compare equal.
                if(!path.Equals(Path.GetFullPath(val.Value.path))) {
                    string dir = Path.GetDirectoryName(path);
                    if(!Directory.Exists(dir)) {
                        Directory.CreateDirectory(dir);
                    }
                    try {
                        File.WriteAllBytes(path,File.ReadAllBytes(val.Value.path));
                        val.Value.path = path;
                        if(FileCurrentPathChanged!=null) {
                            FileCurrentPathChanged(val.Key, val.Value.path);                            
                        }
                    } catch  {
                        Debug.LogError("Can not apply temporary file : "+val.Key);
                    }
                    
                }

            }
            System.IO.Directory.SetCurrentDirectory(defaultPath);
        }

        /// <summary>
        /// Removes every entry with a count of zero or less; the files on disk stay. The keys are
        /// copied first, because removing entries while enumerating the dictionary would throw.
        /// </summary>
        public void ClearUselessFiles()
        {
            List<string> keys=new List<string>(files.Keys);
            foreach(var key in keys) {
                if(files[key].count<=0) {
                    files.Remove(key);
                }
            }

        }

        public void PruneProjectPath()
        {
            System.String defaultPath = Directory.GetCurrentDirectory();
            System.IO.Directory.SetCurrentDirectory(projectPath);
            // Each file in the project folder that no key's current path names is deleted, such as
            // the file of a dropped key or an applied temporary under "_". Folders left empty are
            // removed, longest path first so that children go before their parent. Nothing outside
            // projectPath is touched.
            HashSet<string> paths = new HashSet<string>();
            foreach(var val in files.Values) {
                // Stored as full paths, so they match the full paths of the files found below.
                paths.Add(Path.GetFullPath(val.path));
            }
            foreach(var file in Directory.GetFiles(".", "*", SearchOption.AllDirectories)) {
                if(!paths.Contains(Path.GetFullPath(file))) {
                    File.Delete(file);
                }
            }
            List<string> dirs = new List<string>(Directory.GetDirectories(".", "*", SearchOption.AllDirectories));
            dirs.Sort((a, b) => b.Length - a.Length);
            foreach(var dir in dirs) {
                if(Directory.GetFileSystemEntries(dir).Length == 0) {
                    Directory.Delete(dir);
                }
            }
            System.IO.Directory.SetCurrentDirectory(defaultPath);
        }
    }
}
