/*
 * Drives BlackflyCamera over the SpinnakerNET classes in stubs. The tests cover saving images in
 * every format, recording a video, timing images by the camera clock after a timestamp latch,
 * releasing the camera after acquisition, and initializing without a stream-buffer node. Each test
 * takes the first camera from a fresh ManagedSystem and wraps it. In finally it releases in a
 * fixed order: the wrapper's DeInit, then the list's Clear, then the system's Dispose. The tests
 * read nodes and flags straight from camera.camera, the wrapped SDK camera.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SpinnakerNET;
using SpinnakerNET.GenApi;
using Xunit;

namespace AllaVia.Tests
{
    /// <summary>
    /// BlackflyCamera on the stand-in camera SDK (stubs/SpinnakerNET), found the way the main
    /// window finds it. Every capture is software-triggered first, since a capture that times out
    /// reports through Globals.WriteStatus, which needs WPF.
    /// </summary>
    [Collection("Settings")]
    public class BlackflyCameraTests
    {
        [Fact]
        public void TriggeredImagesAreSavedRecordedAndTimedByTheCameraClock()
        {
            string dir = Path.Combine(Path.GetTempPath(), "BlackflyCameraTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            ManagedSystem system = new ManagedSystem();
            ManagedCameraList cameras = system.GetCameras();
            // The constructor initializes the camera, since Initialized is true straight after it.
            BlackflyCamera camera = new BlackflyCamera(cameras.First());
            try
            {
                Assert.True(camera.Initialized);
                // 0 means success here and in Capture; the mode goes on before BeginAcquisition,
                // and the stubs' camera fires TriggerSoftware only while acquiring with
                // TriggerMode On.
                Assert.Equal(0, camera.SetTriggerModeON(true));
                camera.BeginAcquisition();
                INodeMap nodes = camera.camera.GetNodeMap();
                // 64 × 48 = 3072 one-byte pixels in the stubs' camera, so a raw file is exactly
                // this many bytes.
                long pixels = nodes.GetNode<IInteger>("Width").Value * nodes.GetNode<IInteger>("Height").Value;

                // One file per image format, with the format's extension; NONE writes nothing.
                string imagePath = Path.Combine(dir, "image");
                using (IManagedImage image = Capture(camera))
                {
                    foreach (OutputImageFileFormat format in Enum.GetValues(typeof(OutputImageFileFormat)))
                    {
                        camera.SaveImage(image, imagePath, format);
                    }
                }
                Assert.Equal(new[] { "image.bmp", "image.raw", "image.tiff" },
                    Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(name => name));
                // II* opens a little-endian TIFF header and BM a bitmap file.
                Assert.Equal("II*", File.ReadAllText(imagePath + ".tiff").Substring(0, 3));
                Assert.Equal("BM", File.ReadAllText(imagePath + ".bmp").Substring(0, 2));
                Assert.Equal(pixels, new FileInfo(imagePath + ".raw").Length);

                // The video holds every appended frame once it is closed.
                camera.ConfigureVideoRecording(Path.Combine(dir, "video"), 100, OutputVideoFileFormat.MJPG, 75, 10);
                for (int i = 0; i < 3; i++)
                {
                    using (IManagedImage image = Capture(camera))
                    {
                        camera.AppendImageToVideo(image);
                    }
                }
                camera.CloseVideo();
                string video = Directory.GetFiles(dir, "video*").Single();
                // Three frames of 3072 bytes give 9216 to 10240 bytes: at least the raw pixels
                // plus at most 1 KB of overhead.
                Assert.InRange(new FileInfo(video).Length, 3 * pixels, 3 * pixels + 1024);

                // After the latch, image times are the anchor's host time plus camera-clock deltas.
                DateTime beforeLatch = DateTime.Now;
                camera.LatchTimestampAnchor();
                Capture(camera).Dispose();
                long firstNs = camera.LastChunkTimestampNs;
                DateTime first = camera.GetLastImageTimestamp(DateTime.MinValue);
                Thread.Sleep(30);
                Capture(camera).Dispose();
                long secondNs = camera.LastChunkTimestampNs;
                DateTime second = camera.GetLastImageTimestamp(DateTime.MinValue);

                Assert.True(first > beforeLatch);
                // The camera clock counts nanoseconds, so 30 ms of sleep gives at least 30,000,000
                // ns between the frames; 5 s is slack for a slow run.
                Assert.InRange(secondNs - firstNs, 30000000L, 5000000000L);
                // The host-time gap in ticks must equal the camera gap divided by 100 (100 ns per
                // tick) within one tick; a 30,123,456 ns gap must give 301,233 to 301,235 ticks.
                Assert.InRange((second - first).Ticks, (secondNs - firstNs) / 100 - 1, (secondNs - firstNs) / 100 + 1);
            }
            finally
            {
                // Also runs after the close above, and the video must be closed before
                // Directory.Delete removes its file.
                camera.CloseVideo();
                camera.DeInit();
                cameras.Clear();
                system.Dispose();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DeInitAfterAnEndedAcquisitionReleasesTheCamera()
        {
            ManagedSystem system = new ManagedSystem();
            ManagedCameraList cameras = system.GetCameras();
            BlackflyCamera camera = new BlackflyCamera(cameras.First());
            try
            {
                // No trigger mode is set; ending acquisition before DeInit is the order under
                // test.
                camera.BeginAcquisition();
                camera.EndAcquisition();
                camera.DeInit();

                Assert.False(camera.camera.IsInitialized());
                Assert.False(camera.Initialized);
            }
            finally
            {
                cameras.Clear();
                system.Dispose();
            }
        }

        [Fact]
        public void CameraWithoutAStreamBufferNodeIsStillInitialized()
        {
            ManagedSystem system = new ManagedSystem();
            ManagedCameraList cameras = system.GetCameras();
            // This wrapper's stream nodemap answers null for every name, so
            // StreamBufferHandlingMode is missing.
            BlackflyCamera camera = new BlackflyCamera(new NoStreamNodes(cameras.First()));
            try
            {
                Assert.True(camera.Initialized);
            }
            finally
            {
                camera.DeInit();
                cameras.Clear();
                system.Dispose();
            }
        }

        /// <summary>The stand-in camera with an empty transport-layer stream nodemap.</summary>
        private sealed class NoStreamNodes : IManagedCamera, INodeMap
        {
            private readonly IManagedCamera inner;

            public NoStreamNodes(IManagedCamera inner)
            {
                this.inner = inner;
            }

            public string DeviceSerialNumber { get { return inner.DeviceSerialNumber; } }
            public void Init() { inner.Init(); }
            public void DeInit() { inner.DeInit(); }
            public bool IsInitialized() { return inner.IsInitialized(); }
            public INodeMap GetNodeMap() { return inner.GetNodeMap(); }
            public INodeMap GetTLStreamNodeMap() { return this; }
            public T GetNode<T>(string name) where T : class { return null; }
            public void BeginAcquisition() { inner.BeginAcquisition(); }
            public void EndAcquisition() { inner.EndAcquisition(); }
            public IManagedImage GetNextImage(long timeoutMs) { return inner.GetNextImage(timeoutMs); }
        }

        /// <summary>
        /// The caller owns and disposes the returned image.
        /// </summary>
        private static IManagedImage Capture(BlackflyCamera camera)
        {
            Assert.Equal(0, camera.SendTrigger());
            IManagedImage image = camera.CaptureImage();
            Assert.NotNull(image);
            return image;
        }
    }
}
