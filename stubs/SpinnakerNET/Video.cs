// Stand-in for the camera maker's .NET SDK, which no package registry serves.
// Written only from what its callers (src/Blackfly.cs) need.
using System;
using System.IO;
using System.Text;

namespace SpinnakerNET.Video
{
    public class AviOption
    {
        public float frameRate;
    }

    public class MJPGOption
    {
        public float frameRate;
        public int quality;
    }

    public class H264Option
    {
        public float frameRate;
        public int bitrate;
        public int height;
        public int width;
    }

    public interface IManagedSpinVideo : IDisposable
    {
        /// <summary>Limit in MiB (0 = none); frames that would pass it are dropped.</summary>
        void SetMaximumFileSize(uint megabytes);
        void Open(string path, AviOption option);
        void Open(string path, MJPGOption option);
        void Open(string path, H264Option option);
        void Append(IManagedImage image);
        void Close();
    }

    /// <summary>
    /// Writes no real video. Open creates path + ".avi" (uncompressed, MJPG) or ".mp4" (H.264)
    /// holding the ASCII bytes "SVID", the frame rate (float), then per appended frame its width
    /// and height (int) and width * height Mono8 bytes row by row; numbers are little-endian.
    /// </summary>
    public class ManagedSpinVideo : IManagedSpinVideo
    {
        private BinaryWriter writer;
        private long maximumBytes;

        public void SetMaximumFileSize(uint megabytes)
        {
            maximumBytes = megabytes * 1048576L;
        }

        public void Open(string path, AviOption option)
        {
            OpenFile(path, ".avi", option.frameRate);
        }

        public void Open(string path, MJPGOption option)
        {
            OpenFile(path, ".avi", option.frameRate);
        }

        public void Open(string path, H264Option option)
        {
            OpenFile(path, ".mp4", option.frameRate);
        }

        public void Append(IManagedImage image)
        {
            if (writer == null)
            {
                throw new SpinnakerException("No video is open.");
            }
            ManagedImage frame = ManagedImage.From(image);
            byte[] pixels = frame.Pixels;
            if (maximumBytes > 0 && writer.BaseStream.Length + 8 + pixels.Length > maximumBytes)
            {
                return;
            }
            writer.Write(frame.Width);
            writer.Write(frame.Height);
            writer.Write(pixels);
        }

        public void Close()
        {
            if (writer != null)
            {
                writer.Dispose();
                writer = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        private void OpenFile(string path, string extension, float frameRate)
        {
            if (writer != null)
            {
                throw new SpinnakerException("A video is already open.");
            }
            if (!path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                path += extension;
            }
            writer = new BinaryWriter(File.Create(path));
            writer.Write(Encoding.ASCII.GetBytes("SVID"));
            writer.Write(frameRate);
        }
    }
}
