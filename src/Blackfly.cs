using System;
using System.Windows;
using System.IO;
using System.Collections.Generic;
using Spinnaker = SpinnakerNET;
using SpinnakerNET.GenApi;
using SpinnakerNET.Video;
using SpinnakerNET;

namespace AllaVia
{
    /*******************************************
     * @class SettingsFileLoadResult
     * @brief Result of parsing a key=value device-parameter file
     */
    public sealed class SettingsFileLoadResult
    {
        /// <summary>
        /// Starts as NoFile and is expected to be overwritten by the parser.
        /// </summary>
        public SettingsFileOutcome Outcome = SettingsFileOutcome.NoFile;
        /// <summary>
        /// Keys compare ordinally, so lookups are case-sensitive.
        /// </summary>
        public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);
        public List<string> Notes = new List<string>();
    }

    /*******************************************
     * @class BlackflyCamera
     * @brief Class to initialize and gather images for the Blackfly Systems
     */
    public class BlackflyCamera
    {
        #region ENUMERATIONS

        /// <summary>
        /// The members map one-to-one onto the StreamBufferHandlingMode entries in SetBufferMode.
        /// </summary>
        public enum BufferMode
        {
            NEWEST_FIRST = 0,
            NEWEST_ONLY,
            OLDEST_FIRST,
            OLDEST_FIRST_OVERWRITE,
        }

        public enum TriggerType
        {
            SOFTWARE,
            HARDWARE
        }

        public enum AcquisitionMode
        {
            CONTINUOUS = 0,
            SINGLE_FRAME
        }

        #endregion ENUMERATIONS

        #region VARIABLES

        public IManagedCamera camera;
        private Spinnaker.GenApi.INodeMap nodeMap;
        public IManagedSpinVideo video;
        public bool Initialized = false;
        private string serialNumber = "";
        /* Camera clock of the last image's chunk data (nanoseconds), 0 if not accessible. */
        public long LastChunkTimestampNs = 0;
        /* Maps camera chunk timestamps (ns) onto host time from the last image-list latch. */
        private long timestampAnchorNs = 0;
        private DateTime timestampAnchorHost;
        private bool timestampAnchorSet = false;

        #endregion VARIABLES

        #region CONSTRUCTORS

        public BlackflyCamera()
        {

        }

        /// <summary>
        /// Failures are reported through Globals.WriteStatus rather than thrown. Check Initialized
        /// after construction.
        /// </summary>
        public BlackflyCamera(IManagedCamera pCamera)
        {

            camera = pCamera;


            // Init must come before GetNodeMap, and every setter below uses nodeMap, so the order
            // cannot change.
            try
            {
                //Initialize camera
                camera.Init();

                //Retrieve GenICam nodemap
                nodeMap = camera.GetNodeMap();

                //Set Buffer Settings
                SetBufferMode(BufferMode.NEWEST_ONLY);

                //Set Acquisition Settings
                SetAcquisitionMode(AcquisitionMode.CONTINUOUS);
                // Set Trigger Settings 
                ConfigureTrigger(TriggerType.SOFTWARE);

                //Throughput limit for a single camera: 43 megabytes (not mebibytes) per second
                SetDeviceLinkThroughputLimit(43000000);

                //set throughput for maximum distance
                SetDeviceLinkThroughputLimit(500000000);
                // Chunk data is configured last. A SpinnakerException in any earlier step skips it
                // and leaves Initialized false.
                ConfigureChunkData();

                // This is reached only when no SpinnakerException was thrown. Setters that return
                // false or -1 do not throw, so it can be true with some settings not applied.
                Initialized = true;
            }
            catch (SpinnakerException ex)
            {
                Globals.WriteStatus("Error: " + ex.Message);
            }
        }

        #endregion CONSTRUCTORS

        #region METHODS

        /// <summary>
        /// This function returns the Serial number of the camera
        /// </summary>
        /// <returns>String Serial Number</returns>
        public string GetSerialNumber()
        {
            // The serial is cached after the first successful read. The camera is queried only
            // while the cache is empty and the camera is initialized.
            if (String.IsNullOrEmpty(serialNumber) &&
                camera != null &&
                camera.IsInitialized())
            {
                serialNumber = camera.DeviceSerialNumber;
            }
            return serialNumber;
        }

        /// <summary>
        /// This function ends the acquisition and de-initializes the camera.
        /// </summary>
        public void DeInit()
        {
            //end acquisition
            try
            {
                // Throws when acquisition is not running; the camera is de-initialized regardless.
                camera.EndAcquisition();
            }
            catch
            {

            }
            //De init camera
            try
            {
                camera.DeInit();
            }
            catch
            {

            }
            //De initialize
            Initialized = false;
        }

        /// <summary>
        /// This function retrieves the maximum device link throughput (maximum transfer speed) for the cameras
        /// </summary>
        /// <returns>Int64 maximum device link throughput; 0 = retrieval error</returns>
        public long GetMaximumDeviceLinkThroughput()
        {
            try
            {
                //Retrieve device maximum device link throughput
                IInteger iDeviceMaxThroughput = nodeMap.GetNode<IInteger>("DeviceMaxThroughput");
                // Zero doubles as the error value, so callers cannot tell a failed read from a
                // real zero.
                return iDeviceMaxThroughput.Value;
            }
            catch
            {
                Console.WriteLine("Unable to get Device Max Throughput (node retrieval).");
                return 0;
            }
        }

        /// <summary>
        /// This function sets the device link throughput limit for the cameras. 
        /// </summary>
        /// <param name="throughput">Maximum device link throughput based on cable.</param>
        /// <returns>True if successful</returns>
        public Boolean SetDeviceLinkThroughputLimit(long throughput)
        {
            try
            {
                //Set device link throughput limit
                IInteger iDeviceThroughputLimit = nodeMap.GetNode<IInteger>("DeviceLinkThroughputLimit");

                // The caller gets false without an exception when the node is missing or not
                // writable in the current camera state.
                if (iDeviceThroughputLimit == null ||
                    !iDeviceThroughputLimit.IsWritable)
                {
                    Globals.WriteStatus("Unable to set max throughput limit (node retrieval). Aborting...");
                    return false;
                }

                //Set throughput to value provided in argument
                iDeviceThroughputLimit.Value = throughput;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This function sets the acquisition mode to single frame or continuous and is based on the GenICam standard
        /// </summary>
        /// <param name="mode"> Sting for acquisition mode: Continuous or SingleFrame </param>
        /// <returns>True if successful</returns>
        public Boolean SetAcquisitionMode(AcquisitionMode mode)
        {
            //Determine mode wanted
            string modeStr = "";

            // An AcquisitionMode value outside the switch leaves modeStr empty, so GetEntryByName
            // finds no entry.
            switch (mode)
            {
                // Set Acquisition mode to continuous 
                case AcquisitionMode.CONTINUOUS: modeStr = "Continuous"; break;
                // Set Acquisition mode to single frame
                case AcquisitionMode.SINGLE_FRAME: modeStr = "SingleFrame"; break;
            }

            try
            {
                //Retrieve enumeration node from nodemap
                IEnum iAcquisitionMode = nodeMap.GetNode<IEnum>("AcquisitionMode");
                // This check only writes a status line and does not return, so execution continues
                // to the entry lookup.
                if (iAcquisitionMode == null ||
                    !iAcquisitionMode.IsWritable)
                {
                    Globals.WriteStatus("Unable to set acquisition mode (node retrieval). Aborting...");
                }

                IEnumEntry acquisition = iAcquisitionMode.GetEntryByName(modeStr);
                if (acquisition == null ||
                    !iAcquisitionMode.IsReadable)
                {
                    Globals.WriteStatus("Unable to set acquisition mode (enum entry retrieval). Aborting...");
                }

                //Set symbolic value from entry node as new value of enumeration node
                iAcquisitionMode.Value = acquisition.Symbolic;

                // True is returned whenever no exception escaped the node accesses above.
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Setz the Buffer handling mode
        /// </summary>
        /// <param name="mode">Mode of video aquisition</param>
        public void SetBufferMode(BufferMode mode)
        {
            //Retrieve Stream Parameters device nodemap
            IEnum iBufferHandlingMode = camera.GetTLStreamNodeMap().GetNode<IEnum>("StreamBufferHandlingMode");
            // The buffer mode lives in the transport-layer stream nodemap, not the device nodemap.
            if (iBufferHandlingMode == null ||
                !iBufferHandlingMode.IsWritable)
            {
                Console.WriteLine("Unable to set Buffer Handling mode (node retrieval). Aborting...");
                return;
            }

            // The entry names below are the SDK's symbolic strings for each BufferMode and must
            // match them exactly.
            IEnumEntry bufferHandle = null;

            switch (mode)
            {
                case BufferMode.NEWEST_FIRST:
                    bufferHandle = iBufferHandlingMode.GetEntryByName("NewestFirst");
                    break;
                case BufferMode.NEWEST_ONLY:
                    bufferHandle = iBufferHandlingMode.GetEntryByName("NewestOnly");
                    break;
                case BufferMode.OLDEST_FIRST:
                    bufferHandle = iBufferHandlingMode.GetEntryByName("OldestFirst");
                    break;
                case BufferMode.OLDEST_FIRST_OVERWRITE:
                    bufferHandle = iBufferHandlingMode.GetEntryByName("OldestFirstOverwrite");
                    break;
            }

            // An enum value outside the switch leaves bufferHandle null here. This method has no
            // catch, so exceptions reach the caller; in the constructor, only a SpinnakerException
            // is caught.
            iBufferHandlingMode.Value = bufferHandle.Value;
        }

        /// <summary>
        /// Proxy function for the camera start of acquistion
        /// </summary>
        public void BeginAcquisition()
        {
            camera.BeginAcquisition();
        }

        /// <summary>
        /// Proxy function for the camera end of acquistion
        /// </summary>
        public void EndAcquisition()
        {
            camera.EndAcquisition();
        }

        /// <summary>
        /// Function to capture a single image.
        /// </summary>
        /// <returns>The captured image.</returns> 
        public IManagedImage CaptureImage()
        {
            try
            {
                //Create image-processor-object
                IManagedImageProcessor processor = new ManagedImageProcessor();
                // This is reset before the wait, so a timeout, an incomplete image or an
                // unreadable chunk leaves 0 and GetLastImageTimestamp uses its fallback.
                LastChunkTimestampNs = 0;
                // Retrieve next received image
                using (IManagedImage image = camera.GetNextImage(1000))
                {
                    if (image.IsIncomplete)
                    {
                        Globals.WriteStatus(string.Format("Image incomplete with image status {0}...", image.ImageStatus));
                        return null;
                    }
                    try
                    {
                        // Timestamp latched at exposure end, recorded as chunk data
                        LastChunkTimestampNs = image.ChunkData.Timestamp;
                    }
                    catch (SpinnakerException)
                    {
                        LastChunkTimestampNs = 0;
                    }
                    // Convert image to Mono 8
                    IManagedImage convertedImage = processor.Convert(image, Spinnaker.PixelFormatEnums.Mono8);

                    return convertedImage;
                }

            }
            catch (SpinnakerException ex)
            {
                Globals.WriteStatus("Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Enables Timestamp chunk data so every image carries the camera clock
        /// of its exposure latch, independent of capture load and clock skew.
        /// </summary>
        private void ConfigureChunkData()
        {
            // Each step returns on the first unavailable node and leaves the earlier settings
            // applied. ChunkModeActive can therefore stay true without the Timestamp chunk being
            // enabled.
            try
            {
                // "ChunkModeActive" must be enabled before selecting and enabling a chunk.
                IBool chunkModeActive = nodeMap.GetNode<IBool>("ChunkModeActive");
                if (chunkModeActive == null || !chunkModeActive.IsWritable)
                {
                    Globals.WriteStatus("Chunk mode unavailable; image timestamps will use the host clock.");
                    return;
                }
                chunkModeActive.Value = true;

                // Select "Timestamp" as Chunk Element.
                IEnum chunkSelector = nodeMap.GetNode<IEnum>("ChunkSelector");
                if (chunkSelector == null || !chunkSelector.IsWritable || !chunkSelector.IsReadable)
                {
                    Globals.WriteStatus("Chunk selector unavailable; image timestamps will use the host clock.");
                    return;
                }
                IEnumEntry timestampEntry = chunkSelector.GetEntryByName("Timestamp");
                if (timestampEntry == null || !timestampEntry.IsReadable)
                {
                    Globals.WriteStatus("Timestamp chunk unavailable; image timestamps will use the host clock.");
                    return;
                }
                // ChunkEnable acts on whichever element the selector currently points at, so the
                // selector must be set before the enable.
                chunkSelector.Value = timestampEntry.Value;

                // Enable "Timestamp" as Chunk Element.
                IBool chunkEnable = nodeMap.GetNode<IBool>("ChunkEnable");
                if (chunkEnable == null || !chunkEnable.IsWritable)
                {
                    Globals.WriteStatus("Unable to enable Timestamp chunk; image timestamps will use the host clock.");
                    return;
                }
                chunkEnable.Value = true;
            }
            catch (SpinnakerException ex)
            {
                Globals.WriteStatus("Error configuring chunk data: " + ex.Message);
            }
        }

        /// <summary>
        /// Latches the camera timestamp against host time so subsequent image
        /// timestamps are derived from chunk data on this host's clock base.
        /// </summary>
        public void LatchTimestampAnchor()
        {
            // The anchor is cleared before the attempt, so a failed or unsupported latch leaves
            // GetLastImageTimestamp to re-anchor on the next image instead of using a stale
            // pairing.
            timestampAnchorSet = false;
            try
            {
                ICommand latch = nodeMap.GetNode<ICommand>("TimestampLatch");
                if (latch == null || !latch.IsWritable)
                {
                    return;
                }
                // The latch value node is read only after Execute, since it holds the clock
                // sampled by this command.
                latch.Execute();
                IInteger latchValue = nodeMap.GetNode<IInteger>("TimestampLatchValue");
                if (latchValue == null || !latchValue.IsReadable)
                {
                    return;
                }
                // The camera value and DateTime.Now are read back to back, so the host time lags
                // the latch by the node read latency. Each image timestamp derived from this
                // anchor carries that offset.
                timestampAnchorNs = latchValue.Value;
                timestampAnchorHost = DateTime.Now;
                timestampAnchorSet = true;
            }
            catch (SpinnakerException ex)
            {
                Globals.WriteStatus("Error latching camera timestamp: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the host-clock time of the exposure latch of the last
        /// captured image, derived from camera chunk data. Falls back to the
        /// given retrieval-time estimate when chunk data or the anchor is unavailable.
        /// </summary>
        public DateTime GetLastImageTimestamp(DateTime fallback)
        {
            // A zero or negative chunk value means CaptureImage could not read the timestamp, or
            // no image has been captured since it was reset. The caller's estimate is returned and
            // the anchor is left untouched.
            if (LastChunkTimestampNs <= 0)
            {
                return fallback;
            }
            // Without a prior latch, the first image with a valid chunk timestamp becomes the
            // anchor, so it returns exactly its fallback and later images are offset from it by
            // camera-clock deltas.
            if (!timestampAnchorSet)
            {
                // No latch on this host yet: anchor the first image to the fallback.
                timestampAnchorNs = LastChunkTimestampNs;
                timestampAnchorHost = fallback;
                timestampAnchorSet = true;
            }
            // Camera clock runs in nanoseconds, DateTime ticks are 100 ns.
            long deltaTicks = (LastChunkTimestampNs - timestampAnchorNs) / 100;
            return timestampAnchorHost.AddTicks(deltaTicks);
        }

        /// <summary>
        /// Initializes video file configured based on the given info.
        /// </summary>
        /// <param name="path">Name of video file.</param>
        public void ConfigureVideoRecording(string path, uint maxFileSize, OutputVideoFileFormat format, int qualityOrBitRate, int framesPerSecond)
        {
            // NONE leaves any previous video object untouched, and AppendImageToVideo keeps using
            // it if it is set.
            if (format == OutputVideoFileFormat.NONE)
                return;

            //Create video object
            video = new ManagedSpinVideo();
            video.SetMaximumFileSize(maxFileSize);
            //Create video output options
            if (format == OutputVideoFileFormat.UNCOMPRESSED)
            {
                // Uncompressed AVI ignores qualityOrBitRate. That parameter is a quality value for
                // MJPG and a bitrate for H.264.
                AviOption option = new AviOption();
                //Set frame rate of AVI video
                option.frameRate = framesPerSecond;
                //opens AVI video based on desired options
                video.Open(path, option);
            }
            else if (format == OutputVideoFileFormat.MJPG)
            {
                MJPGOption option = new MJPGOption();
                //Set frame rate of MJPG video
                option.frameRate = framesPerSecond;
                //Set video quality
                option.quality = qualityOrBitRate;
                //opens a MJPG Video based on desired options
                video.Open(path, option);
            }
            else if (format == OutputVideoFileFormat.H264)
            {
                //initializes H264 Option structture
                H264Option option = new H264Option();
                option.frameRate = framesPerSecond;
                //configures bitrate
                option.bitrate = qualityOrBitRate;
                //Configures height and width of video
                IInteger height = nodeMap.GetNode<IInteger>("Height");
                // H.264 needs explicit frame dimensions. The current sensor Height and Width are
                // read, so the region must not change while recording.
                option.height = Convert.ToInt32(height.Value);
                IInteger width = nodeMap.GetNode<IInteger>("Width");
                option.width = Convert.ToInt32(width.Value);
                //Configure H264 File Output
                video.Open(path, option);
            }
        }

        /// <summary>
        /// Appends the provided image to the video sequnce.
        /// </summary>
        /// <param name="image">Image to be appended.</param>
        public void AppendImageToVideo(IManagedImage image)
        {
            // Appending is a no-op when no video is open, so frames can be passed without checking
            // whether recording was configured.
            if (video != null)
                video.Append(image);
        }


        /// <summary>
        /// Closes the video.
        /// </summary>
        public void CloseVideo()
        {
            // Close comes before Dispose, and the field is nulled so a second call does nothing.
            if (video != null)
            {
                video.Close();
                //deinitilizes the video object
                video.Dispose();
                video = null;
            }
        }

        /// <summary>
        /// Saves a single managed image to disk.
        /// </summary>
        /// <param name="image">Managed image.</param>
        /// <param name="path">Path name for image.</param>
        /// <param name="format">Configuration options for format.</param>
        public void SaveImage(IManagedImage image, String path, OutputImageFileFormat format)
        {

            // The extension is appended here, so callers pass a path without one. NONE writes
            // nothing.
            switch (format)
            {
                case OutputImageFileFormat.TIFF_LZW:
                    TiffOption lzw = new TiffOption();
                    lzw.compression = TIFFCompressionMethod.TIFF_COMPRESSION_LZW;
                    //adding extension to file name
                    path += ".tiff";
                    //saving image
                    image.Save(path, lzw);
                    break;
                case OutputImageFileFormat.BMP:
                    BmpOption bmp = new BmpOption();
                    //adding extension to file name
                    path += ".bmp";
                    //saving image
                    image.Save(path, bmp);
                    break;
                case OutputImageFileFormat.RAW:
                    //adding extension to file name
                    path += ".raw";
                    //saving image
                    image.Save(path, ImageFileFormat.RAW);
                    break;
                case OutputImageFileFormat.NONE:
                    //Do nothing
                    break;
                // Any unlisted format falls back to LZW-compressed TIFF.
                default:
                    TiffOption lzwdefault = new TiffOption();
                    lzwdefault.compression = TIFFCompressionMethod.TIFF_COMPRESSION_LZW;
                    //adding extension to file name
                    path += ".tiff";
                    //saving image
                    image.Save(path, lzwdefault);
                    break;
            }
        }

        /// <summary>
        /// This function configures the sets for either a trigger.
        /// </summary>
        /// <returns>0 if successful, -1 otherwise.</returns>
        public int ConfigureTrigger(TriggerType trigger)
        {

            int result = 0;

            try
            {
                Console.WriteLine("\n\n*** CONFIGURING TRIGGER ***\n\n");
                Console.WriteLine("Note that if the application / user software triggers faster than frame time, the trigger may be dropped / skipped by the camera.");
                Console.WriteLine("If several frames are needed per trigger, a more reliable alternative for such case, is to use the multi-frame mode.\n");

                if (trigger == TriggerType.SOFTWARE)
                {
                    Console.WriteLine("Software trigger chosen...\n");
                }
                else if (trigger == TriggerType.HARDWARE)
                {
                    Console.WriteLine("Hardware trigger chosen...\n");
                }

                // Ensure trigger mode off
                // The trigger must be disabled in order to configure whn set
                // TriggerSelector is settable
                //
                // Retrieve enumeration node from nodemap
                IEnum iTriggerMode = nodeMap.GetNode<IEnum>("TriggerMode");
                if (iTriggerMode == null ||
                    !iTriggerMode.IsWritable)
                {
                    Globals.WriteStatus("Unable to disable trigger mode (enum retrieval). Aborting...");
                    return -1;
                }

                // On any early return after this point, the camera is left with trigger mode Off.
                IEnumEntry ioff = iTriggerMode.GetEntryByName("Off");
                if (ioff == null ||
                    !ioff.IsReadable)
                {
                    Globals.WriteStatus("Unable to disable trigger mode (entry retrieval). Aborting...");
                    return -1;
                }

                // Set integer value from entry node as new value of enumeration node
                iTriggerMode.Value = ioff.Value;

                Console.WriteLine("Trigger mode disabled...");

                // Select trigger
                IEnum iTriggerSelector = nodeMap.GetNode<IEnum>("TriggerSelector");
                if (iTriggerSelector == null ||
                    !iTriggerSelector.IsWritable)
                {
                    Globals.WriteStatus("Unable to set trigger selector (enum retrieval). Aborting...");
                    return -1;
                }

                // FrameStart makes each trigger start one frame.
                IEnumEntry iFrameStart = iTriggerSelector.GetEntryByName("FrameStart");
                if (iFrameStart == null ||
                    !iFrameStart.IsReadable)
                {
                    Globals.WriteStatus("Unable to set software trigger selector (entry retrieval). Aborting...");
                    return -1;
                }

                // Set integer value from entry node as new value of enumeration node
                iTriggerSelector.Value = iFrameStart.Value;

                Console.WriteLine("Trigger selector set to frame start...");

                // Select trigger source
                // Set trigger mode to software

                // Select trigger source
                // Set trigger mode to hardware
                //
                // Retrieve enumeration node from nodemap

                IEnum iTriggerSource = nodeMap.GetNode<IEnum>("TriggerSource");
                if (iTriggerSource == null ||
                    !iTriggerSource.IsWritable)
                {
                    Globals.WriteStatus("Unable to set trigger mode (enum retrieval). Aborting...");
                    return -1;
                }

                // Neither branch runs for a TriggerType outside these two, so the source keeps its
                // previous value before the mode is turned On.
                if (trigger == TriggerType.SOFTWARE)
                {
                    IEnumEntry iTriggerSourceDefined = iTriggerSource.GetEntryByName("Software");
                    if (iTriggerSourceDefined == null ||
                        !iTriggerSourceDefined.IsReadable)
                    {
                        Globals.WriteStatus("Unable to set software trigger mode (entry retrieval). Aborting...");
                        return -1;
                    }

                    // Set integer value from entry node as new value of enumeration node
                    iTriggerSource.Value = iTriggerSourceDefined.Value;

                    Console.WriteLine("Trigger source set to software...");
                }
                else if (trigger == TriggerType.HARDWARE)
                {
                    // Hardware triggering uses input Line0.
                    IEnumEntry iTriggerSourceDefined = iTriggerSource.GetEntryByName("Line0");
                    if (iTriggerSourceDefined == null ||
                        !iTriggerSourceDefined.IsReadable)
                    {
                        Globals.WriteStatus("Unable to set hardware trigger mode (entry retrieval). Aborting...");
                        return -1;
                    }

                    // Set integer value from entry node as new value of enumeration node
                    iTriggerSource.Value = iTriggerSourceDefined.Value;

                    Console.WriteLine("Trigger source set to hardware...");
                }

                // Turn trigger mode back on
                // Once the appropriate trigger source has been set, turn trigger mode
                // on in order to retrieve images using the trigger.

                IEnumEntry ion = iTriggerMode.GetEntryByName("On");
                if (ion == null ||
                    !ion.IsReadable)
                {
                    Globals.WriteStatus("Unable to enable trigger mode (entry retrieval). Aborting...");
                    return -1;
                }

                // Set integer value from entry node as new value of enumeration node
                iTriggerMode.Value = ion.Value;
            }
            catch (SpinnakerException ex)
            {
                Globals.WriteStatus("Error: " + ex.Message);
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// This function sends a trigger when the trigger mode is software.
        /// </summary>
        /// <returns>0 if successful, -1 otherwise.</returns>
        public int SendTrigger()
        {
            int result = 0;

            try
            {
                //Use trigger to capture image
                // When all trigger modes have been set and/or checked, the cameras can
                // begin acquiring images. If the trigger mode selected is software, the
                // trigger must be command once camera acquisition begins. If hardware
                // is selected instead, the trigger must be supplied via an external
                // source.

                //
                // Retrieve node
                //

                ICommand iSoftwareTrigger = nodeMap.GetNode<ICommand>("TriggerSoftware");
                // This command is normally writable only while TriggerMode is On with source
                // Software and acquisition is running. Otherwise -1 is returned and no frame is
                // produced.
                if (iSoftwareTrigger == null ||
                    !iSoftwareTrigger.IsWritable)
                {
                    Globals.WriteStatus("Unable to execute trigger. Aborting...");
                    return -1;
                }
                iSoftwareTrigger.Execute();
            }
            catch (SpinnakerException ex)
            {
                Globals.WriteStatus("Error: " + ex.Message);
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// This function enables or disable the last software configured Trigger.
        /// Attention: Configures not the software or the hardware trigger, only sets the appropriate Trigger Mode
        /// </summary>
        /// <returns>0 if successful, -1 otherwise.</returns>
        public int SetTriggerModeON(bool triggerModeEnabled)
        {
            int result = 0;
            string modeName = "";

            // Only the mode is toggled. The source and selector set by ConfigureTrigger stay as
            // they are.
            if (triggerModeEnabled)
            {
                modeName = "On";
            }
            else
            {
                modeName = "Off";
            }

            try
            {
                IEnum iTriggerMode = nodeMap.GetNode<IEnum>("TriggerMode");
                if (iTriggerMode == null ||
                    !iTriggerMode.IsWritable)
                {
                    Globals.WriteStatus("Unable to disable trigger mode (enum retrieval). Non-fatal error...");
                    return -1;
                }

                IEnumEntry ion = iTriggerMode.GetEntryByName(modeName);
                if (ion == null ||
                    !ion.IsReadable)
                {
                    Globals.WriteStatus("Unable to disable trigger mode (entry retrieval). Non-fatal error...");
                    return -1;
                }

                // Set integer value from entry node as new value of enumeration node
                iTriggerMode.Value = ion.Value;
            }
            catch (SpinnakerException ex)
            {
                Globals.WriteStatus("Error: " + ex.Message);
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// This function enables or disable auto exposure. 
        /// </summary>
        /// <returns>0 if successful, -1 otherwise.</returns>
        public int SetExposureAutoON(bool AutoExposureOn)
        {
            int result = 0;
            string modeName = "";

            // Continuous keeps adjusting exposure on every frame. Off freezes it so
            // SetExposureTime can write.
            if (AutoExposureOn)
            {
                modeName = "Continuous";
            }
            else
            {
                modeName = "Off";
            }

            try
            {
                IEnum iExposureAuto = nodeMap.GetNode<IEnum>("ExposureAuto");
                if (iExposureAuto == null ||
                    !iExposureAuto.IsWritable)
                {
                    Globals.WriteStatus("Unable set exposure mode (enum retrieval).");
                    return -1;
                }

                IEnumEntry ion = iExposureAuto.GetEntryByName(modeName);
                if (ion == null ||
                    !ion.IsReadable)
                {
                    Globals.WriteStatus("Unable to set exposure mode (entry retrieval).");
                    return -1;
                }

                // Set integer value from entry node as new value of enumeration node
                iExposureAuto.Value = ion.Value;
            }
            catch (SpinnakerException ex)
            {
                Globals.WriteStatus("Error: " + ex.Message);
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// This function sets the exposure time in microseconds. The node is writable if auto-exposure is diabled.
        /// </summary>
        /// <returns>0 if successful, -1 otherwise.</returns>
        public int SetExposureTime( double exposureMicroseconds)
        {
            int result = 0;

            try
            {
                IFloat iExposureTime = nodeMap.GetNode<IFloat>("ExposureTime");
                // While ExposureAuto is Continuous the node is not writable, so -1 is returned
                // without an exception.
                if (iExposureTime == null ||
                    !iExposureTime.IsWritable)
                {
                    Console.WriteLine("Unable to set exposure time. Aborting...\n");
                    return -1;
                }

                // Set exposure time in microseconds
                iExposureTime.Value = exposureMicroseconds; // in microseconds e.g. 220239.5µs
            }
            catch (SpinnakerException ex)
            {
                Globals.WriteStatus("Error: " + ex.Message);
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// This function enables or disable auto gain. 
        /// </summary>
        /// <returns>0 if successful, -1 otherwise.</returns>
        public int SetGainAutoON(bool AutoGainOn)
        {
            int result = 0;
            string modeName = "";

            // Continuous keeps adjusting gain. Off must be set before SetGain can write the Gain
            // node.
            if (AutoGainOn)
            {
                modeName = "Continuous";
            }
            else
            {
                modeName = "Off";

            }

            try
            {
                //
                // Retrieve enumeration node from nodemap
                IEnum iGainAuto = nodeMap.GetNode<IEnum>("GainAuto");
                if (iGainAuto == null ||
                    !iGainAuto.IsWritable)
                {
                    Globals.WriteStatus("Unable set automatic gain mode (enum retrieval).");
                    return -1;
                }

                IEnumEntry ion = iGainAuto.GetEntryByName(modeName);
                if (ion == null ||
                    !ion.IsReadable)
                {
                    Globals.WriteStatus("Unable to set gain mode (entry retrieval).");
                    return -1;
                }

                // Set integer value from entry node as new value of enumeration node
                iGainAuto.Value = ion.Value;
            }
            catch (SpinnakerException ex)
            {
                Globals.WriteStatus("Error: " + ex.Message);
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// This function sets the gain. The node is writable if auto-gain is diabled.
        /// </summary>
        /// <returns>0 if successful, -1 otherwise.</returns>
        public int SetGain(double gain)
        {
            int result = 0;

            try
            {
                //
                // Set gain value
                //
                // *** NOTES ***
                // Automatic gain must be turned off in order to write to the gain node.
                //
                // Retrieve float node from nodemap
                IFloat iGain = nodeMap.GetNode<IFloat>("Gain");
                // Auto gain active means the node is not writable, so -1 is returned.
                if (iGain == null ||
                    !iGain.IsWritable)
                {
                    Console.WriteLine("Unable to set gain value. Aborting...\n");
                    return -1;
                }

                // Set gain value
                iGain.Value = gain; // e.g. 10.46477 db
            }
            catch (SpinnakerException ex)
            {
                Globals.WriteStatus("Error: " + ex.Message);
                result = -1;
            }

            return result;
        }
        #endregion METHODS
    }
}
