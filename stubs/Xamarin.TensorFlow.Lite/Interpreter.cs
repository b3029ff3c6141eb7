// Stand-in for the Xamarin.TensorFlow.Lite and Xamarin.TensorFlow.Lite.Gpu packages (not served
// here): no TensorFlow Lite runtime is on these machines. The interpreter needs the model file to
// exist, reports a fixed model shape (input 1x256x256x3 float32, output 1x100x6 float32 detection
// records), checks and reads the input buffer on Run and writes an output with no detection
// (all zeros, so every record's confidence is 0). There is no GPU, so the GPU delegate is never
// offered.
using System;
using System.Linq;
using Java.Nio;

namespace Xamarin.TensorFlow.Lite
{
    public static class TensorFlowLite
    {
        public static void Init()
        {
        }
    }

    public interface IDelegate
    {
    }

    public sealed class Tensor : Java.Lang.Object
    {
        private readonly int[] _shape;

        internal Tensor(string name, params int[] shape)
        {
            Name = name;
            _shape = shape;
        }

        internal string Name { get; }

        public int[] Shape() => (int[])_shape.Clone();

        public int NumElements() => _shape.Aggregate(1, (a, b) => a * b);

        /// <summary>float32 elements.</summary>
        public int NumBytes() => NumElements() * 4;
    }

    public sealed class Interpreter : Java.Lang.Object
    {
        private readonly Tensor _input = new Tensor("input", 1, 256, 256, 3);
        private readonly Tensor _output = new Tensor("detections", 1, 100, 6);
        private bool _allocated;

        public Interpreter(Java.IO.File modelFile, Options options)
        {
            if (modelFile == null || !modelFile.Exists() || modelFile.Length() == 0)
                throw new Java.Lang.IllegalArgumentException("Contents of " + modelFile?.AbsolutePath + " does not encode a valid TensorFlow Lite model");
        }

        public void AllocateTensors() => _allocated = true;

        public Tensor GetInputTensor(int inputIndex) => inputIndex == 0 ? _input : throw new Java.Lang.IllegalArgumentException("Invalid input Tensor index: " + inputIndex);

        public Tensor GetOutputTensor(int outputIndex) => outputIndex == 0 ? _output : throw new Java.Lang.IllegalArgumentException("Invalid output Tensor index: " + outputIndex);

        public void Run(Java.Lang.Object input, Java.Lang.Object output)
        {
            if (!_allocated)
                AllocateTensors();
            var inBuffer = input as ByteBuffer ?? throw new Java.Lang.IllegalArgumentException("DataType error: cannot resolve DataType of " + input?.GetType().FullName);
            var outBuffer = output as ByteBuffer ?? throw new Java.Lang.IllegalArgumentException("DataType error: cannot resolve DataType of " + output?.GetType().FullName);
            if (inBuffer.Capacity() != _input.NumBytes())
                throw new Java.Lang.IllegalArgumentException($"Cannot copy to a TensorFlowLite tensor ({_input.Name}) with {_input.NumBytes()} bytes from a Java Buffer with {inBuffer.Capacity()} bytes.");
            if (outBuffer.Capacity() < _output.NumBytes())
                throw new Java.Lang.IllegalArgumentException($"Cannot copy from a TensorFlowLite tensor ({_output.Name}) with {_output.NumBytes()} bytes to a Java Buffer with {outBuffer.Capacity()} bytes.");

            // The input is read in full; the values are floats in the buffer's byte order.
            for (var i = 0; i < _input.NumBytes(); i += 4)
            {
                var value = inBuffer.GetFloat(i);
                if (float.IsNaN(value) || float.IsInfinity(value))
                    throw new Java.Lang.IllegalArgumentException("Input holds a value that is not finite at byte " + i);
            }

            outBuffer.Position(0);
            outBuffer.Put(new byte[_output.NumBytes()]);
            outBuffer.Position(0);
        }

        public sealed class Options : Java.Lang.Object
        {
            public int NumThreads { get; private set; } = 1;

            public Options AddDelegate(IDelegate @delegate) => this;

            public Options SetNumThreads(int numThreads)
            {
                NumThreads = numThreads;
                return this;
            }
        }
    }
}

namespace Xamarin.TensorFlow.Lite.GPU
{
    public sealed class CompatibilityList : Java.Lang.Object
    {
        public bool IsDelegateSupportedOnThisDevice => false;

        public GpuDelegate.Options BestOptionsForThisDevice => new GpuDelegate.Options();
    }

    public sealed class GpuDelegate : Java.Lang.Object, IDelegate
    {
        public GpuDelegate(Options options)
        {
        }

        public sealed class Options : Java.Lang.Object
        {
        }
    }
}
