// Stand-in for the camera maker's .NET SDK, which no package registry serves.
// Written only from what its callers (src/Blackfly.cs) need.
using System.IO;

namespace SpinnakerNET
{
    public enum PixelFormatEnums
    {
        Mono8
    }

    public enum ImageStatus
    {
        NoError
    }

    public enum ImageFileFormat
    {
        RAW
    }

    /// <summary>The stand-in stores every TIFF uncompressed, whatever the method says.</summary>
    public enum TIFFCompressionMethod
    {
        TIFF_COMPRESSION_LZW
    }

    public class TiffOption
    {
        public TIFFCompressionMethod compression;
    }

    public class BmpOption
    {
    }

    public sealed class ManagedChunkData
    {
        private readonly bool hasTimestamp;
        private readonly long timestamp;

        internal ManagedChunkData(bool hasTimestamp, long timestamp)
        {
            this.hasTimestamp = hasTimestamp;
            this.timestamp = timestamp;
        }

        /// <summary>Camera clock (ns) of the frame; throws unless the Timestamp chunk is enabled.</summary>
        public long Timestamp
        {
            get
            {
                if (!hasTimestamp)
                {
                    throw new SpinnakerException("The Timestamp chunk is not enabled.");
                }
                return timestamp;
            }
        }
    }

    /// <summary>A Mono8 frame. Save writes an uncompressed 8-bit greyscale TIFF, an 8-bit
    /// greyscale BMP with palette, or the raw pixel bytes row by row.</summary>
    public interface IManagedImage : System.IDisposable
    {
        bool IsIncomplete { get; }
        ImageStatus ImageStatus { get; }
        ManagedChunkData ChunkData { get; }
        void Save(string path, TiffOption option);
        void Save(string path, BmpOption option);
        void Save(string path, ImageFileFormat format);
    }

    public interface IManagedImageProcessor
    {
        /// <summary>An independent copy of the image in the given format.</summary>
        IManagedImage Convert(IManagedImage image, PixelFormatEnums format);
    }

    public class ManagedImageProcessor : IManagedImageProcessor
    {
        public IManagedImage Convert(IManagedImage image, PixelFormatEnums format)
        {
            ManagedImage source = ManagedImage.From(image);
            return new ManagedImage(source.Width, source.Height, (byte[])source.Pixels.Clone(), source.ChunkData);
        }
    }

    internal sealed class ManagedImage : IManagedImage
    {
        private byte[] pixels;

        public ManagedImage(int width, int height, byte[] pixels, ManagedChunkData chunkData)
        {
            Width = width;
            Height = height;
            this.pixels = pixels;
            ChunkData = chunkData;
        }

        public int Width { get; }
        public int Height { get; }
        public ManagedChunkData ChunkData { get; }

        public bool IsIncomplete { get; } = false;

        public ImageStatus ImageStatus { get; } = ImageStatus.NoError;

        public byte[] Pixels
        {
            get
            {
                if (pixels == null)
                {
                    throw new SpinnakerException("The image has been released.");
                }
                return pixels;
            }
        }

        public static ManagedImage From(IManagedImage image)
        {
            ManagedImage result = image as ManagedImage;
            if (result == null)
            {
                throw new SpinnakerException("Not an image of this camera system.");
            }
            return result;
        }

        public void Save(string path, TiffOption option)
        {
            byte[] data = Pixels;
            // Tag, value pairs: width, height, 8 bits per sample, no compression, black is zero,
            // strip offset (after the 9-entry directory), 1 sample per pixel, rows per strip, strip size.
            uint[] tags = { 256, (uint)Width, 257, (uint)Height, 258, 8, 259, 1, 262, 1,
                273, 8 + 2 + 9 * 12 + 4, 277, 1, 278, (uint)Height, 279, (uint)data.Length };
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(0x002A4949u);
                w.Write(8u);
                w.Write((ushort)9);
                for (int i = 0; i < tags.Length; i += 2)
                {
                    bool isShort = tags[i] == 258 || tags[i] == 259 || tags[i] == 262 || tags[i] == 277;
                    w.Write((ushort)tags[i]);
                    w.Write((ushort)(isShort ? 3 : 4));
                    w.Write(1u);
                    w.Write(tags[i + 1]);
                }
                w.Write(0u);
                w.Write(data);
            }
        }

        public void Save(string path, BmpOption option)
        {
            byte[] data = Pixels;
            int stride = (Width + 3) & ~3;
            int offset = 14 + 40 + 256 * 4;
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write((ushort)0x4D42);
                // File size, reserved, pixel offset; header size, width, height (bottom-up),
                // 1 plane and 8 bits per pixel, no compression, pixel bytes, 72 dpi twice, 256 colours.
                int[] header = { offset + stride * Height, 0, offset, 40, Width, Height, 0x00080001, 0,
                    stride * Height, 2835, 2835, 256, 0 };
                foreach (int value in header)
                {
                    w.Write(value);
                }
                for (int i = 0; i < 256; i++)
                {
                    w.Write(i * 0x010101);
                }
                for (int y = Height - 1; y >= 0; y--)
                {
                    w.Write(data, y * Width, Width);
                    w.Write(new byte[stride - Width]);
                }
            }
        }

        public void Save(string path, ImageFileFormat format)
        {
            File.WriteAllBytes(path, Pixels);
        }

        public void Dispose()
        {
            pixels = null;
        }
    }
}
