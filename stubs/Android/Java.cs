// Stand-in for the Android host (Mono.Android's Java.* bindings): no Android is on these machines.
// Plain .NET types under the Java names the Droid code calls: objects, exceptions, files, NIO byte
// buffers (direct buffers own unmanaged memory, as on Android), UUIDs and the [Export] attribute.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Java.Lang
{
    /// <summary>Base of every bound Java type; disposing releases what the object holds.</summary>
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class Throwable : System.Exception
    {
        public Throwable()
        {
        }

        public Throwable(string message) : base(message)
        {
        }

        public Throwable(string message, System.Exception cause) : base(message, cause)
        {
        }
    }

    public class Exception : Throwable
    {
        public Exception()
        {
        }

        public Exception(string message) : base(message)
        {
        }

        public Exception(string message, Throwable cause) : base(message, cause)
        {
        }
    }

    public class IllegalArgumentException : Exception
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message)
        {
        }

        public IOException(string message, Java.Lang.Throwable cause) : base(message, cause)
        {
        }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>A path on the local file system.</summary>
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public File(string parent, string child)
        {
            Path = System.IO.Path.Combine(parent, child);
        }

        public File(File parent, string child) : this(parent.Path, child)
        {
        }

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public string Name => System.IO.Path.GetFileName(Path);

        public bool Exists() => System.IO.File.Exists(Path) || Directory.Exists(Path);

        public long Length() => System.IO.File.Exists(Path) ? new FileInfo(Path).Length : 0;

        public bool Mkdirs()
        {
            if (Directory.Exists(Path))
                return false;
            // Where the directory cannot be made, Directory.CreateDirectory throws in this stub,
            // unlike Java's mkdirs, which returns false; it also returns false when the directory
            // already exists, as Java does.
            Directory.CreateDirectory(Path);
            return true;
        }

        public override string ToString() => Path;
    }

    public class FileOutputStream : Java.Lang.Object
    {
        private readonly FileStream _stream;

        public FileOutputStream(File file)
        {
            try
            {
                _stream = new FileStream(file.Path, FileMode.Create, FileAccess.Write);
            }
            catch (System.Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                throw new FileNotFoundException(file.Path + ": " + e.Message);
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
        }

        public void Close()
        {
            _stream.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _stream.Dispose();
        }
    }
}

namespace Java.Nio
{
    public sealed class ByteOrder : Java.Lang.Object
    {
        public static readonly ByteOrder BigEndian = new ByteOrder(false);
        public static readonly ByteOrder LittleEndian = new ByteOrder(true);

        private ByteOrder(bool little)
        {
            IsLittleEndian = little;
        }

        internal bool IsLittleEndian { get; }

        public static ByteOrder NativeOrder() => BitConverter.IsLittleEndian ? LittleEndian : BigEndian;
    }

    /// <summary>
    /// A byte buffer. AllocateDirect gives zeroed unmanaged memory whose address
    /// GetDirectBufferAddress returns; Wrap uses the array itself (address zero, as Android gives
    /// for a heap buffer). New buffers are big-endian until Order changes it.
    /// </summary>
    public class ByteBuffer : Java.Lang.Object
    {
        private readonly byte[] _array;
        private IntPtr _address;
        private readonly int _capacity;
        private int _position;
        private ByteOrder _order = ByteOrder.BigEndian;

        private ByteBuffer(byte[] array, IntPtr address, int capacity)
        {
            _array = array;
            _address = address;
            _capacity = capacity;
        }

        ~ByteBuffer()
        {
            Dispose(false);
        }

        public static ByteBuffer AllocateDirect(int capacity)
        {
            if (capacity < 0)
                throw new Java.Lang.IllegalArgumentException("capacity < 0: " + capacity);
            var address = Marshal.AllocHGlobal(Math.Max(capacity, 1));
            Marshal.Copy(new byte[capacity], 0, address, capacity);
            return new ByteBuffer(null, address, capacity);
        }

        public static ByteBuffer Wrap(byte[] array)
        {
            return new ByteBuffer(array, IntPtr.Zero, array.Length);
        }

        public bool IsDirect => _array == null;

        public int Capacity() => _capacity;

        public ByteBuffer Order(ByteOrder order)
        {
            _order = order;
            return this;
        }

        public ByteBuffer Position(int newPosition)
        {
            if (newPosition < 0 || newPosition > _capacity)
                throw new Java.Lang.IllegalArgumentException("position " + newPosition);
            _position = newPosition;
            return this;
        }

        public ByteBuffer Rewind() => Position(0);

        public IntPtr GetDirectBufferAddress() => _address;

        public float GetFloat(int index)
        {
            var bytes = new byte[4];
            Read(index, bytes);
            if (_order.IsLittleEndian != BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>Relative bulk read from the current position.</summary>
        public ByteBuffer Get(byte[] destination)
        {
            Read(_position, destination);
            _position += destination.Length;
            return this;
        }

        /// <summary>Relative bulk write at the current position.</summary>
        public ByteBuffer Put(byte[] source)
        {
            CheckRange(_position, source.Length);
            if (IsDirect)
                Marshal.Copy(source, 0, _address + _position, source.Length);
            else
                Buffer.BlockCopy(source, 0, _array, _position, source.Length);
            _position += source.Length;
            return this;
        }

        private void Read(int index, byte[] destination)
        {
            CheckRange(index, destination.Length);
            if (IsDirect)
                Marshal.Copy(_address + index, destination, 0, destination.Length);
            else
                Buffer.BlockCopy(_array, index, destination, 0, destination.Length);
        }

        private void CheckRange(int index, int count)
        {
            // This stub keeps no limit, so capacity bounds every read and write, and overruns
            // throw IndexOutOfRangeException, where Java's relative Get and Put throw
            // BufferUnderflowException and BufferOverflowException and the absolute GetFloat
            // throws IndexOutOfBoundsException.
            if (index < 0 || count < 0 || index + count > _capacity)
                throw new IndexOutOfRangeException($"index {index} count {count} capacity {_capacity}");
            if (IsDirect && _address == IntPtr.Zero)
                throw new ObjectDisposedException(nameof(ByteBuffer));
        }

        protected override void Dispose(bool disposing)
        {
            if (_address != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_address);
                _address = IntPtr.Zero;
            }
        }
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        private readonly Guid _value;

        private UUID(Guid value)
        {
            _value = value;
        }

        /// <summary>
        /// A malformed string makes Guid.Parse throw FormatException here, where Java's
        /// UUID.fromString throws IllegalArgumentException.
        /// </summary>
        public static UUID FromString(string name) => new UUID(Guid.Parse(name));

        public override string ToString() => _value.ToString("D");

        public override bool Equals(object obj) => obj is UUID other && other._value == _value;

        public override int GetHashCode() => _value.GetHashCode();
    }
}

namespace Java.Util.Concurrent
{
    // Imported by HyperbolaDetectionService.cs; no member is called.
    public sealed class TimeUnit : Java.Lang.Object
    {
        private TimeUnit()
        {
        }
    }
}

namespace Java.Interop
{
    /// <summary>Names the Java method under which a member is exported to Java (here: to JavaScript).</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute()
        {
        }

        public ExportAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
