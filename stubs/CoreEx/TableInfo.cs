// Stand-in for the index server's entity library (CoreEx.Entity), which cannot be had here:
// only the members that CalvaZa and the DistributedFramework stand-in use. Not part of the product.
using System;
using System.Collections.Generic;

namespace CoreEx.Entity
{
    /// <summary>
    /// A table of the index server: its name and its fields. Crosses .NET Remoting by value.
    /// </summary>
    [Serializable]
    public class TableInfo
    {
        public string Name;
        public List<FieldInfo> Fields = new List<FieldInfo>();
    }

    /// <summary>
    /// A field of an index-server table.
    /// </summary>
    [Serializable]
    public class FieldInfo
    {
        public string Name;
    }
}
