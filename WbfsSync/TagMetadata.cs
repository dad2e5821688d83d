/*
 * Bundles a path, a SelectionType and one or two untyped payload objects into a value type; the
 * three-argument constructor leaves Meta2 null.
 */
using System;

namespace WBFSSync
{
    public struct TagMetadata
    {
        public string Path;
        public SelectionType Type;
        public Object Meta1;
        public Object Meta2;

        public TagMetadata(string p, SelectionType t, Object m1)
        {
            this.Path = p;
            this.Type = t;
            this.Meta1 = m1;
            // A struct constructor must assign every field, so Meta2 is set to null explicitly.
            this.Meta2 = null;
        }

        public TagMetadata(string p, SelectionType t, Object m1, Object m2)
        {
            this.Path = p;
            this.Type = t;
            this.Meta1 = m1;
            this.Meta2 = m2;
        }

    }
}
