namespace JallaTra
{
    /// <summary>
    /// The project file: the list of ProjectFilesManager's keys, as strings.
    /// </summary>
    public static class PersistentProjectFiles
    {
        public static void Save(string path)
        {
            PersistentData.WriteStrings(path, Singleton<ProjectFilesManager>.Instance.ProjectFiles);
        }

        /// <summary>
        /// The ProjectFiles setter resolves each key against ProjectFilesManager.ProjectPath.
        /// </summary>
        public static void Load(string path)
        {
            PersistentData.Read(path, reader =>
            {
                var keys = new string[reader.Read<int>()];
                for (int i = 0; i < keys.Length; i++)
                    keys[i] = reader.Read<string>();
                Singleton<ProjectFilesManager>.Instance.ProjectFiles = keys;
            });
        }
    }
}
