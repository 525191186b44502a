namespace JallaTra
{
    /// <summary>
    /// The project file: the list of ProjectFilesManager's keys, as strings.
    /// </summary>
    public static class PersistentProjectFiles
    {
        public static void Save(string path)
        {
            var keys = ProjectFilesManager.Instance.ProjectFiles;
            PersistentData.Write(path, writer =>
            {
                writer.Write(keys.Length);
                foreach (var key in keys)
                    writer.Write(key);
            });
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
                ProjectFilesManager.Instance.ProjectFiles = keys;
            });
        }
    }
}
