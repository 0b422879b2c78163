// Stand-in for GH_IO, written from the plug-in's calls: an in-memory archive of named chunks and
// items that components are written to and read from.
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IReader
    {
        /// <summary>The child chunk of that name and index; null when there is none.</summary>
        GH_IReader FindChunk(string name, int index);
        int GetInt32(string name);
        object GetItem(string name, int index);
    }

    public interface GH_IWriter
    {
        GH_IWriter CreateChunk(string name, int index);
        void SetInt32(string name, int value);
        void SetItem(string name, int index, object value);
    }

    public class GH_Chunk : GH_IReader, GH_IWriter
    {
        readonly Dictionary<(string, int), GH_Chunk> chunks = new Dictionary<(string, int), GH_Chunk>();
        readonly Dictionary<(string, int), object> items = new Dictionary<(string, int), object>();

        public GH_IReader FindChunk(string name, int index) => chunks.TryGetValue((name, index), out var c) ? c : null;
        public GH_IWriter CreateChunk(string name, int index) => chunks[(name, index)] = new GH_Chunk();
        public int GetInt32(string name) => (int)items[(name, 0)];
        public void SetInt32(string name, int value) => items[(name, 0)] = value;
        public object GetItem(string name, int index) => items[(name, index)];
        public void SetItem(string name, int index, object value) => items[(name, index)] = value;
    }
}
