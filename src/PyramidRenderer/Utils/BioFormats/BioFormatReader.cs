/*
 * Reads microscopy image files by driving an external Java process, the bundled javaw running the
 * bridge class from the bioformats jars, over redirected standard input and output. Initialize
 * builds the launch arguments, and each operation then starts the process lazily through
 * CreateJavaProcess, writes one tab-separated command line and reads back either a text reply
 * ending in a blank line or a raw byte block for pixel data. SetImageToRead must come before the
 * info, series and read calls, because it fills the current file name, series count and per-series
 * ReaderImageInformation that ReadImageData uses for bounds checks and byte counts. Every write
 * and read goes through WaitForWithTimeout, which kills the process when the configured timeout
 * elapses. Tuning values come from app settings with built-in defaults and are cached after the
 * first read.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Reflection;
using System.Configuration;
using System.Linq;

namespace PyramidRenderer.Utils.BioFormats
{
    public class BioFormatReader : IDisposable
    {
        /// <summary>
        /// Filled by Initialize; CreateJavaProcess joins them with spaces, so Initialize must run
        /// before any command.
        /// </summary>
        private List<string> arguments;
        private string javaCmd;

        /// <summary>
        /// Appended to the base directory by plain string concatenation with backslash separators,
        /// so the resulting paths are Windows style.
        /// </summary>
        private const string jarsPath = @"\java\jars\";
        private const string jrePath = @"\java\jre\bin";
        private const string bioformatsPackage = "bioformats_package.jar";
        private const string mapsBridgePackage = "MapsBioformatsBridge.jar";
        private const string javaExe = "javaw.exe";
        private const string bioFormatsLocation = ".";

        /// <summary>
        /// The minimum width of the optimal tile size in pixels
        /// </summary>
        public const int MinTileWidth = 1024;

        /// <summary>
        /// The minimum height of a single tile in pixels
        /// </summary>
        public const int MinTileHeight = 1024;

        /// <summary>
        /// Fallbacks used when the matching app setting is absent.
        /// </summary>
        private const int javaHeapSizeMinMBDefault = 256;
        private const int javaHeapSizeMaxMBDefault = 512;
        private const int javaInternalBufferSizeMBDefault = 99;
        private const int communicationTimeoutSecondsDefault = 300;

        private string currentFileName;
        /// <summary>
        /// Null until the matching property reads its app setting once; later reads reuse the
        /// stored value.
        /// </summary>
        private int? importBufferSizeMB;
        private int? javaInternalBufferSizeMB;
        private int? javaHeapSizeMinMB;
        private int? javaHeapSizeMaxMB;
        private int? communicationTimeout;
        private Process ReaderProcess { get; set; }
        private string executingPath = string.Empty;
        /// <summary>
        /// -1 means no file is loaded; otherwise it holds the count found by SetImageToRead.
        /// </summary>
        private int seriesCount = -1;
        /// <summary>
        /// One entry per series in series order, so a series id indexes it directly.
        /// </summary>
        private List<ReaderImageInformation> imageInfos = new List<ReaderImageInformation>();

        /// <summary>
        /// The given path replaces the assembly folder as the base for the java directories.
        /// </summary>
        public BioFormatReader(string exePath)
        {
            executingPath = exePath;
        }

        public BioFormatReader()
        {
        }

        /// <summary>
        /// Throws if the jars directory, the JRE directory or javaw is missing. Everything before
        /// the class name is a JVM option; the arguments after it are passed to the bridge program.
        /// </summary>
        public void Initialize()
        {
            string currExePath;

            if (String.IsNullOrEmpty(executingPath))
            {
                currExePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), bioFormatsLocation);
            }
            else
            {
                currExePath = Path.Combine(executingPath, bioFormatsLocation);
            }

            string jarsDirectory = currExePath + jarsPath;
            if (!Directory.Exists(jarsDirectory))
            {
                throw new Exception("Jars directory is not available.");
            }
            // The two jars are joined with ';', the Windows classpath separator, and are quoted
            // later so that spaces in the path survive.
            string jarFiles = jarsDirectory + bioformatsPackage + ";" + jarsDirectory + mapsBridgePackage;

            string jreDirectory = currExePath + jrePath;
            if (!Directory.Exists(jreDirectory))
            {
                throw new Exception("JRE directory is not available.");
            }
            javaCmd = jreDirectory + @"\" + javaExe;
            if (!File.Exists(javaCmd))
            {
                throw new Exception("Java executable is not available.");
            }

            arguments = new List<string>();
            arguments.Add(string.Format("-Xms{0}M", JavaHeapSizeMinMB));
            arguments.Add(string.Format("-Xmx{0}M", JavaHeapSizeMaxMB));
            arguments.Add("-Djava.awt.headless=true");
            arguments.Add("-cp");
            arguments.Add("\"" + jarFiles + "\"");
            arguments.Add("io.bioformats.mapsbioformatsbridge.MapsBridge");
            arguments.Add("waitForInput");

            // No process is started here; the first command starts it.
            ReaderProcess = null;
        }

        /// <summary>
        /// A live process is reused, and an exited one is disposed and replaced, so the next
        /// command after a crash runs against a fresh process.
        /// </summary>
        private void CreateJavaProcess()
        {
            if (ReaderProcess != null)
            {
                if (!ReaderProcess.HasExited)
                {
                    return;
                }
                DestroyJavaProcess();
            }

            ReaderProcess = new Process();

            ReaderProcess.StartInfo.Arguments = String.Join(" ", arguments.ToArray());
            ReaderProcess.StartInfo.FileName = javaCmd;
            // UseShellExecute must be false for redirection. Only stdin and stdout carry the
            // protocol; stderr is not captured.
            ReaderProcess.StartInfo.RedirectStandardInput = true;
            ReaderProcess.StartInfo.RedirectStandardOutput = true;
            ReaderProcess.StartInfo.RedirectStandardError = false;
            ReaderProcess.StartInfo.UseShellExecute = false;
            ReaderProcess.StartInfo.CreateNoWindow = true;

            if (!ReaderProcess.Start())
            {
                throw new Exception("The java process is not running.");
            }
        }

        /// <summary>
        /// WaitForExit after Kill ensures the process has ended before its handle is disposed. The
        /// null reference lets CreateJavaProcess start a new one.
        /// </summary>
        private void DestroyJavaProcess()
        {
            if (ReaderProcess == null)
            {
                return;
            }
            if (!ReaderProcess.HasExited)
            {
                ReaderProcess.Kill();
                ReaderProcess.WaitForExit();
            }
            ReaderProcess.Dispose();
            ReaderProcess = null;
        }

        /// <summary>
        /// Reads the setting once and clamps it. A missing value or one below 4 becomes 4, and a
        /// value above JavaInternalBufferSizeMB is capped. For example, a setting of 200 with the
        /// default internal size of 99 gives 99, and a setting of 2 gives 4. A non-numeric setting
        /// makes int.Parse throw.
        /// </summary>
        public int ImportBufferSizeMB
        {
            get
            {
                if (!importBufferSizeMB.HasValue)
                {
                    var bufferSizeMB = ConfigurationManager.AppSettings["BioFormatImageImportBufferSizeMB"];
                    if (bufferSizeMB != null)
                    {
                        importBufferSizeMB = int.Parse(bufferSizeMB);
                    }
                    var defaultValue = 4;
                    if (importBufferSizeMB == null || importBufferSizeMB < defaultValue)
                    {
                        importBufferSizeMB = defaultValue;
                    }
                    else if (importBufferSizeMB > JavaInternalBufferSizeMB)
                    {
                        importBufferSizeMB = JavaInternalBufferSizeMB;  // the buffer size can not be more than java heap otherwise a java.io.IOException: Socket closed will thrown by java process
                    }
                }
                return importBufferSizeMB.Value;
            }
        }

        /// <summary>
        /// Sent as the last field of every read command.
        /// </summary>
        public int JavaInternalBufferSizeMB
        {
            get
            {
                if (!javaInternalBufferSizeMB.HasValue)
                {
                    var bufferSizeMB = ConfigurationManager.AppSettings["BioFormatJavaInternalBufferSizeMB"];
                    if (bufferSizeMB != null)
                    {
                        javaInternalBufferSizeMB = int.Parse(bufferSizeMB);
                    }
                    else
                    {
                        javaInternalBufferSizeMB = javaInternalBufferSizeMBDefault;
                    }
                }
                return javaInternalBufferSizeMB.Value;
            }
        }

        /// <summary>
        /// The -Xms{X}M java argument to set heap size, the {X} in MB
        /// </summary>
        private int JavaHeapSizeMinMB
        {
            get
            {
                if (!javaHeapSizeMinMB.HasValue)
                {
                    var heapSizeMinMB = ConfigurationManager.AppSettings["BioFormatJavaHeapSizeMinMB"];
                    if (heapSizeMinMB != null)
                    {
                        javaHeapSizeMinMB = int.Parse(heapSizeMinMB);
                    }
                    else
                    {
                        javaHeapSizeMinMB = javaHeapSizeMinMBDefault;
                    }
                }
                return javaHeapSizeMinMB.Value;
            }
        }

        /// <summary>
        /// The -Xmx{X}M java argument to set maximum heap size, the {X} in MB
        /// </summary>
        private int JavaHeapSizeMaxMB
        {
            get
            {
                if (!javaHeapSizeMaxMB.HasValue)
                {
                    var heapSizeMaxMB = ConfigurationManager.AppSettings["BioFormatJavaHeapSizeMaxMB"];
                    if (heapSizeMaxMB != null)
                    {
                        javaHeapSizeMaxMB = int.Parse(heapSizeMaxMB);
                    }
                    else
                    {
                        javaHeapSizeMaxMB = javaHeapSizeMaxMBDefault;
                    }
                }
                return javaHeapSizeMaxMB.Value;
            }
        }

        /// <summary>
        /// In seconds; WaitForWithTimeout converts it to milliseconds.
        /// </summary>
        private int CommunicationTimeout
        {
            get
            {
                if (!this.communicationTimeout.HasValue)
                {
                    var timeout = ConfigurationManager.AppSettings["BioFormatImageImportTimeout"];
                    if (timeout != null)
                    {
                        communicationTimeout = int.Parse(timeout);
                    }
                    else
                    {
                        communicationTimeout = communicationTimeoutSecondsDefault;
                    }
                }
                return communicationTimeout.Value;
            }
        }

        /// <summary>
        /// Int32 and Boolean parsing of replies accept the trailing newlines as white space.
        /// </summary>
        public bool CanRead(string filename)
        {
            if (!File.Exists(filename))
            {
                throw new Exception("The " + filename + " file does not exist.");
            }
            CreateJavaProcess();

            // Each command is a name, tab-separated arguments, and a newline.
            string command = @"canRead" + "\t" + filename + "\n";
            WriteToStandardInput(command);
            return Boolean.Parse(ReadStandardOutput());
        }

        /// <summary>
        /// Returns the raw reply, including its terminating newlines; only carriage returns are
        /// removed.
        /// </summary>
        public string FileFormat(string filename)
        {
            if (!File.Exists(filename))
            {
                throw new Exception("The " + filename + " file does not exist.");
            }
            CreateJavaProcess();

            string command = @"format" + "\t" + filename + "\n";
            WriteToStandardInput(command);
            return ReadStandardOutput();
        }

        private int? GetOptimalTileWidth(string filename)
        {
            return GetOptimalTileSize(filename, "getOptimalTileWidth");
        }

        private int? GetOptimalTileHeight(string filename)
        {
            return GetOptimalTileSize(filename, "getOptimalTileHeight");
        }
        /// <summary>
        /// Shared by the width and height queries. A reply that does not parse as an int gives null
        /// instead of throwing.
        /// </summary>
        private int? GetOptimalTileSize(string filename, string getCommand)
        {
            if (!File.Exists(filename))
            {
                throw new Exception("The " + filename + " file does not exist.");
            }
            CreateJavaProcess();

            string command = getCommand + "\t" + filename + "\n";
            WriteToStandardInput(command);
            if (int.TryParse(ReadStandardOutput(), out int optimalTileSize))
            {
                return optimalTileSize;
            }
            return null;
        }

        /// <summary>
        /// Repeating the current file name returns at once and keeps the cached info. For a new
        /// file the state is cleared before CanRead, so a failure leaves no file loaded.
        /// </summary>
        public bool SetImageToRead(string filename)
        {
            if (this.currentFileName == filename)
            {
                return true;
            }

            this.currentFileName = null;
            imageInfos.Clear();
            seriesCount = -1;

            if (!CanRead(filename))
            {
                throw new Exception("The " + filename + " file can not be read.");
            }

            // Set before the series loop because SetSeries and ReadImageInformation refuse to run
            // without it. The format reply is not used.
            this.currentFileName = filename;
            FileFormat(filename);
            // seriesCount was reset to -1 above, so this asks the process rather than returning a
            // stale value.
            seriesCount = GetSeriesCount();
            for (int s = 0; s < seriesCount; s++)
            {
                SetSeries(s);
                // Passing -1 for single-series files keeps ReadImageInformation from naming the
                // image. With three series, an unnamed series index 1 becomes "Series #2".
                ReadImageInformation(seriesCount > 1 ? s : -1);
            }

            return true;
        }
        /// <summary>
        /// An id at or beyond the number of series throws from the list indexer.
        /// </summary>
        public ReaderImageInformation GetImageInformation(int seriesId = 0)
        {
            return imageInfos[seriesId];
        }

        private bool ReadImageInformation(int seriesId)
        {
            if (this.currentFileName == null)
            {
                throw new Exception("Read Image Information is not possible if the file is not initialized");
            }
            CreateJavaProcess();

            string command = "info" + "\t" + this.currentFileName + "\n";
            WriteToStandardInput(command);
            var metadata = ReadStandardOutput().Trim().Split('\n');

            var coreDictionary = new SortedDictionary<string, BioFormatMetadata>();
            var imageplaneDictionary = new SortedDictionary<string, BioFormatMetadata>();

            for (int i = 0; i < metadata.Count() / 2; i++)
            {
                // Undoes the escaping of backslashes and newlines used in the reply text.
                string key = metadata[2 * i].Replace(@"\\", @"\").Replace(@"\n", "\n").Trim();
                string value = metadata[2 * i + 1].Replace(@"\\", @"\").Replace(@"\n", "\n").Trim();

                // Keys containing "imageplane" in any case go to the plane dictionary. A repeated
                // key is added to its existing entry, which turns that entry into an array.
                if (key.ToLower().Contains("imageplane"))
                {
                    if (imageplaneDictionary.ContainsKey(key))
                    {
                        imageplaneDictionary[key].Add(value);
                    }
                    else
                    {
                        imageplaneDictionary.Add(key, new BioFormatMetadata(value));
                    }
                }
                else
                {
                    if (coreDictionary.ContainsKey(key))
                    {
                        coreDictionary[key].Add(value);
                    }
                    else
                    {
                        coreDictionary.Add(key, new BioFormatMetadata(value));
                    }
                }
            }
            // Any failure while building the info or querying tile sizes is rethrown with the file
            // name, and the original exception is kept as the inner exception.
            try
            {
                var imageInfo = new ReaderImageInformation(currentFileName, coreDictionary, imageplaneDictionary);
                if ((seriesId >= 0) && String.IsNullOrEmpty(imageInfo.ImageName))
                {
                    imageInfo.ImageName = "Series #" + (seriesId + 1).ToString();
                }
                imageInfo.OptimalTileWidth = GetOptimalTileWidth(currentFileName);
                imageInfo.OptimalTileHeight = GetOptimalTileHeight(currentFileName);
                imageInfos.Add(imageInfo);
            }
            catch (Exception ex)
            {
                throw new Exception("The " + currentFileName + " file information can not be read.", ex);
            }
            return true;
        }

        /// <summary>
        /// Returns the cached count when one exists; otherwise it asks the process and leaves
        /// storing the result to SetImageToRead.
        /// </summary>
        public int GetSeriesCount()
        {
            if (seriesCount != -1)
            {
                return seriesCount;
            }
            CreateJavaProcess();

            if (this.currentFileName == null)
            {
                throw new Exception("Gets series Count is not possible if the file is not initialized");
            }
            
            string command = "seriesCount" + "\n";
            WriteToStandardInput(command);
            return Int32.Parse(ReadStandardOutput());
        }

        /// <summary>
        /// Selects the series in the process and checks the reply. A reply with fewer than three
        /// space-separated tokens, or whose third token is not the requested id, throws. A
        /// non-numeric third token throws from Int32.Parse.
        /// </summary>
        private bool SetSeries(int seriesId)
        {
            if (this.currentFileName == null)
            {
                throw new Exception("Sets series is not possible if the file is not initialized.");
            }
            CreateJavaProcess();

            string command = string.Format("series\t{0}\n", seriesId);
            WriteToStandardInput(command);
            var status = ReadStandardOutput().Trim().Split(' ');

            if ((status == null) || (status.Count() < 3) || (Int32.Parse(status[2]) != seriesId))
            {
                throw new Exception("Sets series setting error.");
            }
            return true;
        }
        /// <summary>
        /// Pretty-prints the XML reply by scanning for '&lt;' and '&gt;'. Each tag and each trimmed
        /// run of text goes on its own line, indented two spaces per open element. Trace:
        /// "&lt;a&gt;&lt;b/&gt;t&lt;/a&gt;" gives "&lt;a&gt;", "  &lt;b/&gt;", "  t" and
        /// "&lt;/a&gt;", each followed by a newline.
        /// </summary>
        public string GetXmlMetaData()
        {
            if (string.IsNullOrEmpty(this.currentFileName))
            {
                throw new ArgumentNullException("dumpXmlMetaData not available if the file is not initialized.", "CurrentFileName");
            }
            CreateJavaProcess();

            string command = @"xml" + "\t";
            command += this.currentFileName;
            command += "\n";
            WriteToStandardInput(command);
            string xml = ReadStandardOutput();

            string result = "";
            int currPos = 0;
            int depth = 0;
            string delim = "  ";
            string delims = "";
            int d1;
            do
            {
                // The loop stops when no further '<' or matching '>' is found, so text after the
                // last tag is not emitted.
                d1 = xml.IndexOf('<', currPos);
                if (d1 >= 0)
                {
                    string s = xml.Substring(currPos, d1 - currPos).Trim();
                    if (s.Length > 0)
                    {
                        result += delims + s + "\n";
                    }
                    bool closingTag = false;
                    // A closing tag is outdented before it is printed.
                    if ((d1 + 1 < xml.Length) && (xml[d1 + 1] == '/'))
                    {
                        closingTag = true;
                        if (depth > 0)
                        {
                            depth--;
                            delims = delims.Substring(0, delims.Length - delim.Length);
                        }
                    }
                    currPos = d1;
                    d1 = xml.IndexOf('>', currPos);
                    if (d1 >= 0)
                    {
                        s = xml.Substring(currPos, d1 - currPos + 1);
                        result += delims + s + "\n";
                        if (!closingTag)
                        {
                            // An opening tag indents the lines after it unless it is self-closing.
                            if ((d1 == 0) || (xml[d1 - 1] != '/'))
                            {
                                depth++;
                                delims += delim;
                            }
                        }
                        currPos = d1 + 1;
                    }
                }
            }
            while (d1 >= 0);
            return result;
        }

        /// <summary>
        /// The data will be read into imageBuffer.
        /// Some of the data could be unread in image buffer (if image buffer is larger than the length of the image)
        /// </summary>
        /// <param name="imageDataBuffer">The data will be read into this buffer</param>
        /// <param name="seriesId">The id of the series</param>
        /// <param name="x"></param>
        /// <param name="width"></param>
        /// <param name="y"></param>
        /// <param name="height"></param>
        /// <param name="z"></param>
        /// <param name="timeId"></param>
        /// <param name="channelId">if = -1, then all Channels will be read, otherwise only the given channel</param>
        /// <returns>Image data buffer</returns>
        public byte[] ReadImageData(
            byte[] imageDataBuffer,
            int seriesId,
            int x,
            int width,
            int y,
            int height,
            int z,
            int timeId,
            int channelId)
        {
            // All bounds checks rely on the seriesCount and imageInfos filled by SetImageToRead.
            CreateJavaProcess();

            if (string.IsNullOrEmpty(this.currentFileName))
            {
                throw new ArgumentException("Read Image Data is not possible if the file is not initialized.", "_bioFormatReader.CurrentFileName");
            }
            if ((seriesId < 0) || (seriesId > seriesCount - 1))
            {
                throw new ArgumentException(String.Format("The seriesId = {0} is not between [0 ; {1}] for the {2} file.", seriesId, seriesCount - 1, this.currentFileName));
            }
            if (timeId >= imageInfos[seriesId].Time)
            {
                throw new ArgumentException(String.Format("The timeId = {0} is not between [0 ; {1}] for the {2} file.", timeId, imageInfos[seriesId].Time - 1, this.currentFileName));
            }
            if (channelId >= imageInfos[seriesId].Channels)
            {
                throw new ArgumentException(String.Format("The channelId = {0} is not between [-1 ; {1}] for the {2} file.", channelId, imageInfos[seriesId].Channels - 1, this.currentFileName));
            }

            string command = GetDataRequestCommand(seriesId, x, width, y, height, z, timeId, channelId, JavaInternalBufferSizeMB);
            WriteToStandardInput(command);

            // Expected byte count; for example, a 256×256 region with 2-byte pixels, one color
            // channel and all 3 channels is 256*256*2*1*3 = 393216 bytes. The read is capped at
            // the buffer length.
            int dataSize = width * height * imageInfos[seriesId].PixelTypeSize * imageInfos[seriesId].ColorChannels * (channelId >= 0 ? 1 : imageInfos[seriesId].Channels);
            return ReadStandardOutput(imageDataBuffer, Math.Min(dataSize, imageDataBuffer.Length));
        }

        /// <summary>
        /// Field order: file@series, x, width, y, height, z with a count of 1, time with a count of
        /// 1, start channel, channel count and buffer size. For example, channelId 2 sends "2" and
        /// "1", and -1 with 4 channels sends "0" and "4".
        /// </summary>
        private string GetDataRequestCommand(int seriesId, int x, int width, int y, int height, int z, int timeId, int channelId, int internalBufferSizeMB)
        {
            string startChannel = "0";
            string maxChannel = imageInfos[seriesId].Channels.ToString();
            if (channelId >= 0)
            {
                startChannel = channelId.ToString();
                maxChannel = "1";
            }
            string command = @"read" + "\t";
            command += this.currentFileName;
            command += "@" + seriesId.ToString();
            command += "\t" + x.ToString() +
                       "\t" + width.ToString() +
                       "\t" + y.ToString() +
                       "\t" + height.ToString() +
                       "\t" + z.ToString() + "\t" + "1" +
                       "\t" + timeId.ToString() + "\t" + "1" +
                       "\t" + startChannel + "\t" + maxChannel +
                       "\t" + internalBufferSizeMB.ToString();
            command += "\n";
            return command;
        }

        private void WriteToStandardInput(string command)
        {
            WaitForWithTimeout(() =>
            {
                ReaderProcess.StandardInput.Write(command);
                return command;
            });
        }
        /// <summary>
        /// Reads raw bytes from the base stream until count bytes arrive or the stream ends,
        /// filling the caller's buffer in place and returning it.
        /// </summary>
        private byte[] ReadStandardOutput(byte[] buffer, int count)
        {
            if (ReaderProcess.HasExited)
            {
                throw new Exception("Reader process finised unexpectedly.");
            }

            return WaitForWithTimeout(() =>
            {
                int bytesRead = 0, bytesCount;
                while (bytesRead < count && (bytesCount = ReaderProcess.StandardOutput.BaseStream.Read(buffer, bytesRead, count - bytesRead)) > 0)
                {
                    bytesRead += bytesCount;
                }
                return buffer;
            });

        }

        /// <summary>
        /// Reads the base stream directly, so text replies and binary blocks come from the same
        /// byte sequence. Decoding 4096-byte chunks with one UTF-8 Decoder keeps multi-byte
        /// characters intact across chunk borders. The read stops once the text ends with "\n\n",
        /// and that terminator stays in the result.
        /// </summary>
        private string ReadStandardOutput()
        {
            return WaitForWithTimeout(() =>
            {
                string result = string.Empty;
                byte[] chunk = new byte[4096];
                var decoder = System.Text.Encoding.UTF8.GetDecoder();
                char[] chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(chunk.Length)];
                bool found = true;
                while (found)
                {
                    if (ReaderProcess.HasExited)
                    {
                        throw new Exception("Reader process finished unexpectedly.");
                    }
                    var bytesCount = ReaderProcess.StandardOutput.BaseStream.Read(chunk, 0, chunk.Length);
                    if (bytesCount > 0)
                    {
                        result += new string(chars, 0, decoder.GetChars(chunk, 0, bytesCount, chars, 0));
                    }
                    if (result.EndsWith("\n\n"))
                    {
                        found = false;
                    }
                }
                return result.Replace("\r", "");
            });
        }

        /// <summary>
        /// Runs the operation on the thread pool and waits CommunicationTimeout seconds. On timeout
        /// it kills the process and throws ApplicationException. Exceptions raised inside the
        /// operation reach callers wrapped in an AggregateException by task.Wait.
        /// </summary>
        private T WaitForWithTimeout<T>(Func<T> f) {
            var task = Task.Run(f);
            if (task.Wait(CommunicationTimeout * 1000))
            {
                return task.Result;
            }
            DestroyJavaProcess();
            throw new ApplicationException("Cannot access the reader process, operation timeouted.");
        }

        /// <summary>
        /// The finalizer passes false, so the Process object is released only on an explicit
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~BioFormatReader()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DestroyJavaProcess();
            }
        }

    }
}
