/*
 * Returns the bytes at a path via WWW, busy-waiting on the calling thread until loaded.
 */
using UnityEngine;

namespace JallaTra
{
    public class ReadByte :Singleton<ReadByte>
    {
        public byte[] GetBytes(string path)
        {
            using (WWW r = new WWW(path))
            {
                while (!r.isDone) { }
               return r.bytes;
             
            }
        }
    }
}
