// Stand-in for Mono.Android: Java.Lang (Object, boxed values, Class, Thread, the exception hierarchy) and the namespaces 002 only names in `using`.
using System.Globalization;

namespace Java.Lang
{
    public class Object : System.IDisposable
    {
        public virtual bool Equals(Object obj) => ReferenceEquals(this, obj);
        public override bool Equals(object obj) => obj is Object o && Equals(o);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Does nothing here, unlike Mono.Android, where Dispose releases the object's Java peer.
        /// </summary>
        public void Dispose() { }

        public static implicit operator Object(bool value) => new Boolean(value);
        public static implicit operator Object(int value) => new Integer(value);
    }

    public sealed class Boolean : Object
    {
        private readonly bool value;
        internal Boolean(bool value) { this.value = value; }
        public static Boolean True { get; } = new Boolean(true);
        internal bool Value => value;
        public override bool Equals(Object obj) => obj is Boolean b && b.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value ? "true" : "false";
    }

    public sealed class Integer : Object
    {
        private readonly int value;
        internal Integer(int value) { this.value = value; }
        internal int Value => value;
        public override bool Equals(Object obj) => obj is Integer i && i.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class Long : Object
    {
        private readonly long value;
        internal Long(long value) { this.value = value; }
        public override bool Equals(Object obj) => obj is Long l && l.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class Class : Object
    {
        private readonly System.Type type;
        private Class(System.Type type) { this.type = type; }
        public static Class FromType(System.Type type) => new Class(type);
        public override bool Equals(Object obj) => obj is Class c && c.type == type;
        public override int GetHashCode() => type.GetHashCode();
        public override string ToString() => "class " + type.FullName;
    }

    /// <summary>A real thread: Start runs Run on a new (background) thread.</summary>
    public class Thread : Object
    {
        private readonly string name;
        private System.Threading.Thread thread;
        public Thread(string name) { this.name = name; }
        internal bool Started => thread != null;
        public virtual void Run() { }

        public void Start()
        {
            thread = new System.Threading.Thread(Run) { Name = name, IsBackground = true };
            thread.Start();
        }

        public void Join() => thread?.Join();
    }

    public class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public void PrintStackTrace() => System.Console.Error.WriteLine(ToString());
    }

    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
    }

    public class NullPointerException : RuntimeException
    {
        public NullPointerException() { }
        public NullPointerException(string message) : base(message) { }
    }

    public class InterruptedException : Exception
    {
        public InterruptedException() { }
        public InterruptedException(string message) : base(message) { }
    }
}

// Present only so that 002's `using` lines bind (a namespace exists in metadata only through a type).
namespace Java.Lang.Ref
{
    /// <summary>
    /// Cannot be constructed here, unlike Java's WeakReference, which has public constructors.
    /// </summary>
    public class WeakReference : Java.Lang.Object { private WeakReference() { } }
}

namespace Java.Interop
{
    /// <summary>
    /// Empty here, unlike Mono.Android's, which offers the JavaCast extension.
    /// </summary>
    public static class JavaObjectExtensions { }
}

namespace Javax.Crypto
{
    /// <summary>
    /// Has no GetInstance here, so no cipher can be obtained, unlike Javax.Crypto.Cipher.
    /// </summary>
    public class Cipher : Java.Lang.Object { private Cipher() { } }
}
