// Stands in for the Java.Lang, Java.Util and Java.IO bindings of Mono.Android.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Empty in this stub; the Mono.Android Dispose releases the object's Java peer.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Java.Util
{
    public class UUID : Java.Lang.Object
    {
        readonly Guid guid;

        UUID(Guid guid)
        {
            this.guid = guid;
        }

        public static UUID FromString(string name) => new UUID(Guid.Parse(name));

        public override string ToString() => guid.ToString();
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }
}
