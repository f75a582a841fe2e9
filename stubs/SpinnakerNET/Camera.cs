// Stand-in for the camera maker's .NET SDK, which no package registry serves.
// Written only from what its callers (src/Blackfly.cs and the main window) need.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SpinnakerNET.GenApi;

namespace SpinnakerNET
{
    public class SpinnakerException : Exception
    {
        public SpinnakerException(string message) : base(message)
        {
        }
    }

    /// <summary>The camera system; it holds one stand-in camera device.</summary>
    public sealed class ManagedSystem : IDisposable
    {
        private readonly IManagedCamera device = new ManagedCamera("00000001");
        private bool disposed;

        /// <summary>
        /// Always returns the one built-in device with serial 00000001, while the real SDK's system
        /// lists the cameras actually attached.
        /// </summary>
        public ManagedCameraList GetCameras()
        {
            if (disposed)
            {
                throw new SpinnakerException("The system has been released.");
            }
            return new ManagedCameraList(device);
        }

        public void Dispose()
        {
            disposed = true;
        }
    }

    public sealed class ManagedCameraList : IEnumerable<IManagedCamera>
    {
        private readonly List<IManagedCamera> cameras;

        internal ManagedCameraList(params IManagedCamera[] cameras)
        {
            this.cameras = new List<IManagedCamera>(cameras);
        }

        public int Count
        {
            get { return cameras.Count; }
        }

        /// <summary>Releases the list; the cameras stay usable.</summary>
        public void Clear()
        {
            cameras.Clear();
        }

        public IEnumerator<IManagedCamera> GetEnumerator()
        {
            return cameras.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public interface IManagedCamera
    {
        string DeviceSerialNumber { get; }
        void Init();
        void DeInit();
        bool IsInitialized();
        INodeMap GetNodeMap();
        INodeMap GetTLStreamNodeMap();
        void BeginAcquisition();

        /// <summary>Throws SpinnakerException when acquisition is not running.</summary>
        void EndAcquisition();

        /// <summary>
        /// One frame per software trigger while TriggerMode is On, one per 10 ms while it is Off.
        /// Throws SpinnakerException after timeoutMs without a frame, or when not acquiring.
        /// </summary>
        IManagedImage GetNextImage(long timeoutMs);
    }

    /// <summary>
    /// One stand-in camera device. Its clock counts nanoseconds from the object's creation;
    /// frames carry it as the Timestamp chunk, and TimestampLatch copies it to TimestampLatchValue.
    /// </summary>
    internal sealed class ManagedCamera : IManagedCamera
    {
        private const long FramePeriodNs = 10000000;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly NodeMap nodes = new NodeMap();
        private readonly NodeMap streamNodes = new NodeMap();
        private ConcurrentQueue<long> triggers = new ConcurrentQueue<long>();
        private bool initialized;
        private volatile bool acquiring;
        private long nextFrameNs;
        private long frameCount;

        public ManagedCamera(string serialNumber)
        {
            DeviceSerialNumber = serialNumber;
            Func<bool> always = () => true;
            Func<bool> never = () => false;
            nodes.Add(new EnumNode("AcquisitionMode", always, "Continuous", "SingleFrame"));
            nodes.Add(new EnumNode("TriggerMode", always, "Off", "On"));
            nodes.Add(new EnumNode("TriggerSelector", always, "FrameStart"));
            nodes.Add(new EnumNode("TriggerSource", always, "Software", "Line0"));
            nodes.Add(new CommandNode("TriggerSoftware", () => triggers.Enqueue(Now()),
                () => acquiring && Is("TriggerMode", "On") && Is("TriggerSource", "Software")));
            nodes.Add(new EnumNode("ExposureAuto", always, "Continuous", "Off"));
            nodes.Add(new FloatNode("ExposureTime", 10000.0, () => Is("ExposureAuto", "Off")));
            nodes.Add(new EnumNode("GainAuto", always, "Continuous", "Off"));
            nodes.Add(new FloatNode("Gain", 0.0, () => Is("GainAuto", "Off")));
            nodes.Add(new IntegerNode("DeviceLinkThroughputLimit", 500000000, always));
            nodes.Add(new IntegerNode("DeviceMaxThroughput", 500000000, never));
            // Width and Height are a fixed, read-only 64 × 48 here; on a real camera these nodes
            // are writable while it is not acquiring.
            nodes.Add(new IntegerNode("Width", 64, never));
            nodes.Add(new IntegerNode("Height", 48, never));
            nodes.Add(new BoolNode("ChunkModeActive", false, always));
            nodes.Add(new EnumNode("ChunkSelector", always, "Timestamp"));
            nodes.Add(new BoolNode("ChunkEnable", false, always));
            IntegerNode latchValue = nodes.Add(new IntegerNode("TimestampLatchValue", 0, never));
            nodes.Add(new CommandNode("TimestampLatch", () => latchValue.Update(Now()), always));
            streamNodes.Add(new EnumNode("StreamBufferHandlingMode", always,
                "OldestFirst", "OldestFirstOverwrite", "NewestOnly", "NewestFirst"));
        }

        public string DeviceSerialNumber { get; }

        public void Init()
        {
            initialized = true;
        }

        public void DeInit()
        {
            acquiring = false;
            initialized = false;
        }

        public bool IsInitialized()
        {
            return initialized;
        }

        public INodeMap GetNodeMap()
        {
            return nodes;
        }

        public INodeMap GetTLStreamNodeMap()
        {
            return streamNodes;
        }

        public void BeginAcquisition()
        {
            if (!initialized || acquiring)
            {
                throw new SpinnakerException("Camera not initialized or already acquiring.");
            }
            triggers = new ConcurrentQueue<long>();
            nextFrameNs = Now() + FramePeriodNs;
            acquiring = true;
        }

        public void EndAcquisition()
        {
            if (!acquiring)
            {
                throw new SpinnakerException("Acquisition is not running.");
            }
            acquiring = false;
        }

        /// <summary>
        /// Frames are a generated gradient on a fixed 10 ms period, not sensor data, and only the
        /// Software source ever gives a triggered frame: Line0 can be selected but never fires,
        /// unlike a real hardware trigger line.
        /// </summary>
        public IManagedImage GetNextImage(long timeoutMs)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (acquiring)
            {
                long stamp = Now();
                if (Is("TriggerMode", "On") ? triggers.TryDequeue(out stamp) : stamp >= nextFrameNs)
                {
                    nextFrameNs = stamp + FramePeriodNs;
                    return MakeFrame(stamp);
                }
                if (waited.ElapsedMilliseconds >= timeoutMs)
                {
                    throw new SpinnakerException(string.Format("No image within {0} ms.", timeoutMs));
                }
                Thread.Sleep(1);
            }
            throw new SpinnakerException("Acquisition is not running.");
        }

        private long Now()
        {
            return clock.Elapsed.Ticks * 100;
        }

        private bool Is(string enumName, string symbolic)
        {
            return nodes.GetNode<IEnum>(enumName).Value.Symbolic == symbolic;
        }

        private ManagedImage MakeFrame(long timestampNs)
        {
            int width = (int)nodes.GetNode<IInteger>("Width").Value;
            int height = (int)nodes.GetNode<IInteger>("Height").Value;
            byte[] pixels = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (byte)(i % width * 4 + i / width * 2 + frameCount * 8);
            }
            frameCount++;
            bool chunk = nodes.GetNode<IBool>("ChunkModeActive").Value && Is("ChunkSelector", "Timestamp")
                && nodes.GetNode<IBool>("ChunkEnable").Value;
            return new ManagedImage(width, height, pixels, new ManagedChunkData(chunk, timestampNs));
        }
    }
}
