using System.Collections.Generic;
using System.Text;

namespace JallaTra
{
    /// <summary>
    /// The animator file: the list of the project's animations, each the JSON text that
    /// AnimationTransfer reads, as a string.
    /// </summary>
    public static class PersistentAnimationFiles
    {
        public static void Save(string path)
        {
            PersistentData.WriteStrings(path, Singleton<AnimationManager>.Instance.Animations);
        }

        /// <summary>
        /// Hands each animation's UTF-8 bytes to ThreadToParse, which parses them on pool threads,
        /// or sets its isDone when there is none. Either way ThreadToParse.Update then raises
        /// OnAnimationLoaded on the main thread.
        /// </summary>
        public static void Load(string path)
        {
            var clips = new List<ThreadToParse.ClipParseData>();
            PersistentData.Read(path, reader =>
            {
                // A string is stored as its 7-bit encoded byte length and its UTF-8 bytes.
                for (int n = reader.Read<int>(); n > 0; n--)
                    clips.Add(new ThreadToParse.ClipParseData(path, reader.reader.ReadBytes(reader.reader.Read7BitEncodedInt())));
            });
            var parser = Singleton<ThreadToParse>.Instance;
            // ClipFinish compares Count with the finished count, so Count is set before queueing.
            parser.Count = clips.Count;
            if (clips.Count == 0)
                parser.isDone = true;
            foreach (var clip in clips)
                parser.ThreadAnimationClip(clip);
        }

        /// <summary>
        /// Runs on a pool thread. The text is stored before ParseFinish counts it, and the lock
        /// keeps concurrent ParseFinish calls from losing a count.
        /// </summary>
        public static void AndroidAnimationParse(ThreadToParse.ClipParseData clipdata)
        {
            var json = Encoding.UTF8.GetString(clipdata.bytes);
            var parser = Singleton<ThreadToParse>.Instance;
            lock (parser)
            {
                Singleton<AnimationManager>.Instance.Add(json);
                parser.ParseFinish();
            }
        }
    }
}
