/*
 * Runs a TensorFlow Lite model over windows of trace samples and keeps a merged list of detected
 * hyperbola points for each profile id. InitModel must run before anything else: it rebuilds the
 * model file in the cache from asset pieces, creates the interpreter and sizes the input buffer
 * from the model's input shape. Each Detect call packs one window into that buffer and runs the
 * model. It then turns the output into points shifted by the window offsets, appends them to the
 * profile's earlier points and re-filters the whole list. Callers read or clear results by profile
 * id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using RalroNex.Interfaces;
using RalroNex.Models;
using Java.IO;
using Java.Nio;
using Java.Util;
using Java.Util.Concurrent;
using Xamarin.TensorFlow.Lite;
using Xamarin.TensorFlow.Lite.GPU;
using File = Java.IO.File;
using Handler = Android.OS.Handler;
using Math = System.Math;
using Trace = RalroNex.Models.Trace;

[assembly: Xamarin.Forms.Dependency(typeof(RalroNex.Droid.HyperbolaDetectionService))]
namespace RalroNex.Droid
{
    [Service]
    public class HyperbolaDetectionService : Service, IHyperbolaDetectionService
    {
        private Interpreter _interpreter;
        private int _modelInputSize;
        /// <summary>
        /// Starts as a direct native-order buffer sized by InitModel. TracesToByteBuffer later
        /// replaces it with a wrapped heap array of the same size, and Detect feeds that array to
        /// the interpreter.
        /// </summary>
        private ByteBuffer _byteBufferIn;
        private int _inputWidth;
        private int _inputHeight;
        
        /// <summary>
        /// Detections accumulated for each profile id; every Detect call merges into the list for
        /// its profile and replaces it.
        /// </summary>
        private readonly Dictionary<string, List<DetectedHyperbola>> _allDetections = new Dictionary<string, List<DetectedHyperbola>>();

        public void InitModel()
        {
            TensorFlowLite.Init();
            // The model file is rewritten from the assets every time InitModel runs.
            var modelFile = GetCacheFile();
            var compatibilityList = new CompatibilityList();
            var options = new Interpreter.Options();
            // Uses the GPU delegate with the device's best options when it is supported, otherwise
            // runs on two CPU threads.
            if (compatibilityList.IsDelegateSupportedOnThisDevice)
            {
                var delegateOptions = compatibilityList.BestOptionsForThisDevice;
                options.AddDelegate(new GpuDelegate(delegateOptions));
            }
            else
            {
                options.SetNumThreads(2);
            }

            _interpreter = new Interpreter(modelFile, options);
            _interpreter.AllocateTensors();

            var inputTensor = _interpreter.GetInputTensor(0);
            var inputShape = inputTensor.Shape();
            // The input shape is read as [batch, width, height, channels], so index 1 becomes the
            // width and index 2 the height.
            _inputWidth = inputShape[1];
            _inputHeight = inputShape[2];
            // Bytes for a three-channel float32 image: a 256 by 256 input gives 256*256*4*3 =
            // 786432 bytes.
            _modelInputSize = _inputWidth * _inputHeight * FloatSize * ChannelSize;
            _byteBufferIn = ByteBuffer.AllocateDirect(_modelInputSize);
            _byteBufferIn.Order(ByteOrder.NativeOrder());
        }

        public int GetModelWidth()
        {
            return _inputWidth;
        }

        private void TracesToByteBuffer(IList<Trace> traces, int topOffset)
        {
            _byteBufferIn.Position(0);
            // Rows are bounded by the first trace's sample count only, so an empty trace list
            // throws here.
            var nSamples = traces[0].Samples.Length;
            var modelInputTypeByte = new byte[_modelInputSize];

            const bool isColor = false;
            var maxAbsValue = 1;
            if (isColor)
            {
                for (var i = topOffset; i < _inputHeight + topOffset; i++)
                {
                    for (var j = 0; j < _inputWidth; j++)
                    {
                        var value = (j < traces.Count && i < nSamples) ? traces[j].FilteredSamples[i] : 0;
                        try
                        {
                            value = Math.Abs(value);
                        }
                        catch (OverflowException)
                        {
                            maxAbsValue = int.MaxValue;
                            break;
                        }

                        if (value > maxAbsValue)
                        {
                            maxAbsValue = value;
                        }
                    }
                }
            }

            // Fills the window row by row. Rows run for _inputHeight samples starting at
            // topOffset, and columns run over the first _inputWidth traces. Any position past the
            // available traces or samples is padded.
            for (var i = topOffset; i < _inputHeight + topOffset; i++)
            {
                for (var j = 0; j < _inputWidth; j++)
                {
                    float pixel;
                    if (isColor)
                    {
                        var value = (j < traces.Count && i < nSamples) ? traces[j].FilteredSamples[i] : 0;
                        pixel = (value + 0.5f) / (2f * maxAbsValue);
                    }
                    else
                    {
                        // Monochrome bytes 0..255 become 0..1; padding uses 127, which gives about
                        // 0.498, a mid-grey.
                        var value = (j < traces.Count &&i < nSamples) ? traces[j].FilteredMonochromeSamples[i] : 127;
                        
                        pixel = value / 255f;
                    }
                    // Each pixel takes FloatSize*ChannelSize = 12 bytes; for example, row 1,
                    // column 2 of a 256-high input starts at (1*256+2)*12 = 3096.
                    var offset = ((i - topOffset) * _inputHeight + j) * FloatSize * ChannelSize;
                    var bytes = BitConverter.GetBytes(pixel);
                    // The same grey float is copied into all three channels.
                    for (var k = 0; k < bytes.Length; k++)
                    {
                        modelInputTypeByte[offset + k] = bytes[k];
                        modelInputTypeByte[offset + FloatSize + k] = bytes[k];
                        modelInputTypeByte[offset + FloatSize * 2 + k] = bytes[k];
                    }
                }
            }

            // A newly wrapped Java buffer starts big-endian, so native order is set again to match
            // the bytes BitConverter produced.
            _byteBufferIn = ByteBuffer.Wrap(modelInputTypeByte);
            _byteBufferIn.Order(ByteOrder.NativeOrder());
        }


        public void Detect(IList<Trace> traces, int leftOffset, int topOffset, string profileId, int maxTrace, int maxSample)
        {
            TracesToByteBuffer(traces, topOffset);
            
            var outputTensor = _interpreter.GetOutputTensor(0);
            var outputShape = outputTensor.Shape();

            // The output buffer holds one float per cell of the outputWidth by outputHeight grid,
            // so it takes 4*outputWidth*outputHeight bytes.
            var outputWidth = outputShape[1];
            var outputHeight = outputShape[2];
            var outModelSize = FloatSize * outputHeight * outputWidth;
            var outBuffer = ByteBuffer.AllocateDirect(outModelSize);
            outBuffer.Order(ByteOrder.NativeOrder());
            try
            {
                // Any inference failure is swallowed, and the method returns without touching the
                // profile's stored detections.
                _interpreter.Run(_byteBufferIn, outBuffer);
            }
            catch (Exception)
            {
                return;
            }
            
            var outputBytes = new byte[outModelSize];
            // Copies the native direct buffer into a managed array so that BitConverter can parse
            // it.
            System.Runtime.InteropServices.Marshal.Copy(outBuffer.GetDirectBufferAddress(), outputBytes, 0, outModelSize);
            // Coordinates are scaled by the input window size, not the output shape.
            var detectedHyperbolas = OutBufferToDetectedHyperbolaModel(outputBytes, _inputWidth, _inputHeight, leftOffset, topOffset);
            var hyperbolas = _allDetections.ContainsKey(profileId) ? _allDetections[profileId] : new List<DetectedHyperbola>();
            hyperbolas.AddRange(detectedHyperbolas);
            // The whole list, old points plus new, is filtered and de-duplicated again, so
            // overlapping windows that find the same hyperbola collapse to one point.
            _allDetections[profileId] = PostprocessDetections(hyperbolas, _minThresh, maxTrace, maxSample);
        }
        public List<DetectedHyperbola> GetDetectionsByProfileId(string profileId)
        {
            if (!_allDetections.ContainsKey(profileId))
            {
                // An unknown profile gives null, not an empty list.
                return null;
            }
            return _allDetections[profileId];
        }
        
        public void ResetDetectionsByProfileId(string profileId)
        {
            _allDetections.Remove(profileId);
        }

        private List<DetectedHyperbola> PostprocessDetections(List<DetectedHyperbola> detectedHyperbolas, float confThresh, int maxTrace, int maxSample)
        {
            // Keeps points strictly above the threshold and strictly below maxTrace and maxSample.
            // A point at exactly 0.03 passes OutBufferToDetectedHyperbolaModel but is dropped
            // here.
            var dets = detectedHyperbolas.FindAll(x => x.Confidence > confThresh && x.X < maxTrace && x.Y < maxSample);

            if (dets.Count < 1)
            {
                return dets;
            }
            // Sorted by confidence, highest first, so the greedy pass below keeps the strongest
            // point of each cluster.
            dets.Sort((a, b) => b.Confidence.CompareTo(a.Confidence));
            var processedDets = new List<DetectedHyperbola>();
            for (var i = 0; i < dets.Count; i++)
            {
                var det1 = dets[i];
                var overlapsKeptDetection = false;
                for (var j = 0; j < processedDets.Count; j++)
                {
                    // A candidate survives only if its DistanceTo every kept point is at least 10.
                    // For example, if a 0.9 point is kept and a 0.7 candidate lies at distance 6,
                    // the candidate is dropped.
                    if (det1.DistanceTo(processedDets[j]) >= 10)
                    {
                        continue;
                    }
                    
                    overlapsKeptDetection = true;
                    break;
                }
                
                if (!overlapsKeptDetection)
                {
                    processedDets.Add(det1);
                }
            }
            return processedDets;
        }

        private List<DetectedHyperbola> OutBufferToDetectedHyperbolaModel(byte[] outBuffer, int width, int height, int xOffset, int yOffset)
        {
            var outModelSize = outBuffer.Length;
            var detectedHyperbolas = new List<DetectedHyperbola>();
            // Reads the output as records of six floats (24 bytes each): floats 0 and 1 are the
            // normalised x and y, float 4 is the confidence, and the rest are ignored.
            for (var i = 0; i < outModelSize; i += FloatSize * 6)
            {
                // Scales to the input window and shifts by the window offset: x = 0.5, width 256
                // and xOffset 100 give 228.
                var x = BitConverter.ToSingle(outBuffer, i) * width + xOffset;
                var y = BitConverter.ToSingle(outBuffer, i + FloatSize) * height + yOffset;
                var confidence = BitConverter.ToSingle(outBuffer, i + FloatSize * 4);
                if (confidence < _minThresh)
                {
                    continue;
                }

                // Coordinates are truncated toward zero when stored.
                detectedHyperbolas.Add(new DetectedHyperbola((int) x, (int) y, confidence));
            }
            return detectedHyperbolas;
        }

        /// <summary>
        /// Rebuilds the model in the app cache directory by joining the asset pieces in the order
        /// listed in modelParts. A Java IOException is rethrown wrapped, with the cause kept.
        /// </summary>
        public File GetCacheFile()
        {
            var am = Application.Context.Assets;
            var cacheDir = Application.Context.CacheDir;
            var modelName = "icon_000";
            int[] modelParts = {2, 7, 6, 8, 5, 1, 9, 3, 4};

            var modelFile = new File(cacheDir, modelName);
            try
            {
                // Opening the stream truncates any earlier copy, so the file never holds pieces
                // from a previous run.
                var outStream = new FileOutputStream(modelFile);
                foreach (var modelPart in modelParts)
                {
                    using (var inputStream = am.Open($"{modelName}{modelPart}.eps"))
                    {
                        var buffer = new byte[1024];
                        int readSoFar;
                        while ((readSoFar = inputStream.Read(buffer)) > 0)
                            outStream.Write(buffer, 0, readSoFar);
                    }
                }

                outStream.Close();
            }
            catch (Java.IO.IOException e)
            {
                throw new Java.IO.IOException("Could not open model", e);
            }

            return modelFile;
        }

        /// <summary>
        /// Returning null means the service cannot be bound; the class is reached through the
        /// DependencyService registration instead.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        /// <summary>
        /// Reads the floats that TracesToByteBuffer wrote back out of the input buffer, renders
        /// them as a bitmap and saves it as a PNG under the external storage root.
        /// </summary>
        private void PlotInput(string filename)
        {
            _byteBufferIn.Position(0);
            var result = new int[_inputWidth * _inputHeight];
            var idx = 0;
            for (var i = 0; i < _modelInputSize; i += FloatSize * ChannelSize)
            {
                var r = (int) (255 * _byteBufferIn.GetFloat(i));
                var g = (int) (255 * _byteBufferIn.GetFloat(i + FloatSize));
                var b = (int) (255 * _byteBufferIn.GetFloat(i + FloatSize * 2));
                // Each channel float in 0..1 is scaled to 0..255 and masked to one byte, and alpha
                // is fixed at 0xFF.
                var a = unchecked((int) 0xFF000000) | ((b & 0xFF) << 16) | ((g & 0xFF) << 8) | (r & 0xFF);
                result[idx ++] = a;
            }

            var bitmap = Bitmap.CreateBitmap(result, _inputWidth, _inputHeight, Bitmap.Config.Argb8888);
            var path = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
            var fullPath = System.IO.Path.Combine(path, filename);
            var fileStream = new FileStream(fullPath, FileMode.Create);
            bitmap.Compress(Bitmap.CompressFormat.Png, 100, fileStream);
            fileStream.Close();
            bitmap.Recycle();
        }

        /// <summary>
        /// The lowest confidence kept, used both when parsing the output and in post-processing.
        /// </summary>
        private const float _minThresh = 0.03f;
        private const int FloatSize = 4;
        private const int ChannelSize = 3;
    }
}
