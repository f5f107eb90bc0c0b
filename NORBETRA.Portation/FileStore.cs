/*
 * Reads and writes objects to files as XML, JSON or the semicolon-separated text of a
 * ConfigurationPortation, optionally gzip-compressed, and also zips whole folders and saves raw
 * bytes or text. One shared instance is reached through Instance. The only shared state is that
 * lazily created instance and the static logger. Gzip writes serialize into a MemoryStream first
 * and pass it to Compress. Gzip reads go through a Decompress overload that returns the whole
 * decompressed content as a byte array before anything is parsed. Most public methods catch every
 * exception and report failure through a Result or a false return instead of throwing, and most of
 * them also log it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Configurator.Shared;
using Configurator.Shared.Functional;
using NORBETRA.Portation.Serialization;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using NLog;

namespace NORBETRA.Portation
{
    public class FileStore
    {
        /// <summary>
        /// Used by all methods for error logging; callers only get a generic failure message, so
        /// the actual cause is found in this log.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private static readonly object SyncObject = new();

        private static FileStore _instance;

        /// <summary>
        /// Lazily creates one shared FileStore with double-checked locking. The unlocked check
        /// skips the lock once the instance exists. The second check inside the lock stops two
        /// threads that both saw null from each creating an instance.
        /// </summary>
        public static FileStore Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }
                lock (SyncObject)
                {
                    if (_instance == null)
                    {
                        _instance = new FileStore();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Unlike the Result overload, any serializer exception, such as malformed XML or a type
        /// mismatch, propagates to the caller; reading starts at the stream's current position.
        /// </summary>
        public T XmlDeserializeUnsafe<T>(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(stream);
        }

        /// <summary>
        /// Reads from the stream's current position. On failure the message and inner exception are
        /// logged and a failure Result with a fixed message is returned.
        /// </summary>
        public Result<T> XmlDeserialize<T>(Stream stream)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                return Result.Ok<T>((T)serializer.Deserialize(stream));
            }
            catch (Exception e)
            {
                Log.Error("Failed deserialize " + e.Message);
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail<T>("Failed to deserialize");
            }
        }

        /// <summary>
        /// Expects gzip-compressed XML, which is decompressed fully into memory before
        /// deserializing. Any failure, including data that is not gzip, yields false with result
        /// set to default(T), and nothing is logged.
        /// </summary>
        public bool XmlDeserialize<T>(byte[] data, out T result)
        {
            try
            {
                var decompressedData = Decompress(data);
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using var stream = new MemoryStream(decompressedData);
                result = (T)serializer.Deserialize(stream);
                return true;
            }
            catch
            {
                result = default(T);
                return false;
            }
        }

        /// <summary>
        /// With gzip, the whole file is decompressed into a byte array and read from memory.
        /// Otherwise a StreamReader reads the file, detecting the encoding from a byte order mark
        /// and defaulting to UTF-8. A missing file or bad content ends in the catch, which logs the
        /// path.
        /// </summary>
        public Result<T> XmlDeserialize<T>(string settingsFilePath, bool gzip = false)
        {
            try
            {
                if (gzip)
                {
                    var gZipped = Decompress(settingsFilePath);
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    using (var memoryStream = new MemoryStream(gZipped))
                        return Result.Ok<T>((T)serializer.Deserialize(memoryStream));
                }
                else
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    using (StreamReader reader = new StreamReader(settingsFilePath))
                        return Result.Ok<T>((T)serializer.Deserialize(reader));
                }
            }
            catch (Exception e)
            {
                Log.Error("Deserialize " + settingsFilePath + " : " + e.Message);
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail<T>("Failed to deserialize");
            }
        }

        /// <summary>
        /// Overwrites settingsFilePath. The return inside the non-gzip branch and the final return
        /// give the same Ok result.
        /// </summary>
        public Result XmlSerialize<T>(T listOfItems, string settingsFilePath, bool gzip = false)
        {
            try
            {
                // Serializing into memory first means the target file is only deleted and
                // recreated after serialization has succeeded.
                if (gzip)
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        XmlSerializer ser = new XmlSerializer(typeof(T));
                        ser.Serialize(memoryStream, listOfItems);
                        if (File.Exists(settingsFilePath))
                        {
                            File.Delete(settingsFilePath);
                        }
                        Compress(memoryStream, settingsFilePath);
                    }
                }
                else
                {
                    // StreamWriter creates or truncates the file as soon as it is opened, before
                    // serializing, and writes UTF-8.
                    using (StreamWriter writer = new StreamWriter(settingsFilePath))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(T));
                        serializer.Serialize(writer, listOfItems);
                        return Result.Ok();
                    }
                }
                return Result.Ok();
            }
            catch (Exception e)
            {
                Log.Error("Serialize " + settingsFilePath + " : " + e.Message);
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail("Failed to serialize");
            }
        }

        public Result JsonSerialize<T>(T listOfItems, string settingsFilePath)
        {
            try
            {
                // Uses System.Text.Json default options; File.WriteAllText creates or overwrites
                // the file.
                var json = System.Text.Json.JsonSerializer.Serialize(listOfItems);
                File.WriteAllText(settingsFilePath, json);
                return Result.Ok();
            }
            catch (Exception e)
            {
                Log.Error("Serialize " + settingsFilePath + " : " + e.Message);
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail("Failed to serialize json.");
            }
        }

        /// <summary>
        /// Rewinds the caller's stream because serializing or writing into it leaves its position
        /// at the end. The GZipStream is disposed before the FileStream, so the gzip trailer
        /// reaches the file before it closes. File.Create overwrites an existing target.
        /// </summary>
        private static void Compress(MemoryStream memoryStream, string targetFile)
        {
            using (FileStream fileToCompress = File.Create(targetFile))
            {
                using (GZipStream compressionStream = new GZipStream(fileToCompress, CompressionMode.Compress))
                {
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    memoryStream.CopyTo(compressionStream);
                }
            }
        }

        /// <summary>
        /// Copies the decompressed file into a MemoryStream, then rewinds that stream and reads it
        /// into an array sized to its length. All three streams are disposed on return.
        /// </summary>
        private byte[] Decompress(string fileToDecompress)
        {
            using (FileStream originalFileStream = File.OpenRead(fileToDecompress))
            {
                using (Stream destinationStream = new MemoryStream())
                {
                    using (GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                    {
                        decompressionStream.CopyTo(destinationStream);
                        var b = new byte[destinationStream.Length];
                        destinationStream.Seek(0, SeekOrigin.Begin);
                        destinationStream.Read(b, 0, b.Length);
                        return b;
                    }
                }
            }
        }

        /// <summary>
        /// ToArray returns the whole buffer regardless of position, so no rewind is needed here.
        /// </summary>
        private byte[] Decompress(byte[] data)
        {
            using (MemoryStream originalStream = new MemoryStream(data))
            {
                using (GZipStream decompressionStream = new GZipStream(originalStream, CompressionMode.Decompress))
                {
                    using (MemoryStream destinationStream = new MemoryStream())
                    {
                        decompressionStream.CopyTo(destinationStream);
                        return destinationStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the text from portation.ToString() to fileName, gzip-compressed when gzip is
        /// true. The full text is logged at debug level only while a debugger is attached.
        /// </summary>
        public Result SemiColonSeparated(ConfigurationPortation portation, string fileName, bool gzip = false)
        {
            try
            {
                var serialized = portation.ToString();
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    Log.Debug($"{nameof(SemiColonSeparated)} {nameof(ConfigurationPortation)}:\r\n{serialized}");
                }
                if (gzip)
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // In the gzip branch the text is encoded as ASCII. Flush pushes the
                        // writer's buffer into memoryStream; without it, Compress would see
                        // missing or partial data, since the writer is not yet disposed.
                        using (StreamWriter stream = new StreamWriter(memoryStream, Encoding.ASCII))
                        {
                            stream.Write(serialized);
                            stream.Flush();
                            memoryStream.Seek(0, SeekOrigin.Begin);
                            if (File.Exists(fileName))
                            {
                                File.Delete(fileName);
                            }
                            Compress(memoryStream, fileName);
                        }
                    }
                }
                else
                {
                    using StreamWriter w = File.CreateText(fileName);
                    // The writer from File.CreateText encodes UTF-8 and has replaced any existing
                    // file. It is disposed at the end of the else block, which flushes the text.
                    w.Write(serialized);
                }
                return Result.Ok();
            }
            catch (Exception e)
            {
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail("Failed to serialize");
            }
        }

        /// <summary>
        /// Both branches hand off to ConfigPortationDeserializer. A gzip file is first decompressed
        /// whole to bytes; a plain file is read through a StreamReader. Exceptions such as a
        /// missing file are logged with the path and turned into a failure Result.
        /// </summary>
        public Result<ConfigurationPortation> SemiColonSeparatedDeserialize(string settingsFilePath, bool gzip = false)
        {
            try
            {
                if (gzip)
                {
                    return ConfigPortationDeserializer.Deserialize(Decompress(settingsFilePath));
                }
                else
                {
                    using StreamReader streamReader = new StreamReader(settingsFilePath);
                    return ConfigPortationDeserializer.Deserialize(streamReader);
                }
            }
            catch (Exception e)
            {
                Log.Error("Deserialize " + settingsFilePath + " : " + e.Message);
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail<ConfigurationPortation>("Failed to deserialize");
            }
        }

        /// <summary>
        /// Writes every file under folderName, recursively, into a zip at outPathname with
        /// compression level 3. On any exception it logs and returns false.
        /// </summary>
        public bool CompressFolder(string outPathname, string password, string folderName)
        {
            try
            {
                using var fsOut = File.Create(outPathname);
                using var zipStream = new ZipOutputStream(fsOut);

                zipStream.SetLevel(3);
                zipStream.Password = password;

                // Number of characters to strip so entry names are relative to folderName. For
                // example, "C:\data" (7 chars) gives 8, so "C:\data\sub\a.txt" becomes
                // "sub\a.txt"; a trailing backslash is already counted in the length.
                int folderOffset = folderName.Length + (folderName.EndsWith("\\") ? 0 : 1);

                CompressFolder(folderName, zipStream, folderOffset);

                // With IsStreamOwner set, Close also closes fsOut; on a failure the using
                // declarations close both.
                zipStream.IsStreamOwner = true;
                zipStream.Close();


                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to compress");
                return false;
            }
        }

        /// <summary>
        /// Adds the files of path first, then recurses into each subdirectory with the same
        /// folderOffset, so every entry name stays relative to the top folder. Empty directories
        /// produce no entries.
        /// </summary>
        private void CompressFolder(string path, ZipOutputStream zipStream, int folderOffset)
        {
            string[] files = Directory.GetFiles(path);

            foreach (string filename in files)
            {
                FileInfo fi = new FileInfo(filename);

                string entryName = filename.Substring(folderOffset); // Makes the name in zip based on the folder
                entryName = ZipEntry.CleanName(entryName); // Removes drive from name and fixes slash direction
                ZipEntry newEntry = new ZipEntry(entryName);

                newEntry.DateTime = fi.LastWriteTime; // Note the zip format stores 2 second granularity

                newEntry.Size = fi.Length;

                // With a password, each entry is AES-256 encrypted rather than with the weak
                // legacy zip cipher.
                if (!string.IsNullOrEmpty(zipStream.Password))
                {
                    newEntry.AESKeySize = 256;
                }

                zipStream.PutNextEntry(newEntry);

                // A 4 KB copy buffer, allocated again for each file.
                byte[] buffer = new byte[4096];

                using (FileStream streamReader = File.OpenRead(filename))
                {
                    StreamUtils.Copy(streamReader, zipStream, buffer);
                }
                // Finishes the current entry before the next PutNextEntry or Close.
                zipStream.CloseEntry();
            }
            
            string[] folders = Directory.GetDirectories(path);

            foreach (string folder in folders)
            {
                CompressFolder(folder, zipStream, folderOffset);
            }
        }

        /// <summary>
        /// Creates a missing parent directory and overwrites an existing file; a bare file name is
        /// written to the current directory. A root path, which has no directory part, becomes an
        /// ArgumentException. Every failure is logged and reported by returning false.
        /// </summary>
        public bool Save(string filePath, byte[] fileBytes)
        {
            try
            {
                var directory = Path.GetDirectoryName(filePath) ?? throw new ArgumentException(filePath);
                // GetDirectoryName gives an empty string for a bare file name, which skips
                // CreateDirectory. CreateDirectory also creates any missing ancestor directories.
                if (directory != string.Empty && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                using (var outStream = File.Create(filePath))
                {
                    outStream.Write(fileBytes, 0, fileBytes.Length);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to save bytes");
            }
            return false;
        }

        /// <summary>
        /// Same directory handling and failure report as the byte overload.
        /// </summary>
        public bool Save(string filePath, StringBuilder stringBuilder)
        {
            try
            {
                var directory = Path.GetDirectoryName(filePath) ?? throw new ArgumentException(filePath);
                if (directory != string.Empty && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // File.WriteAllText writes UTF-8 without a byte order mark and overwrites an
                // existing file.
                File.WriteAllText(filePath, stringBuilder.ToString());
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to save text");
            }
            return false;
        }
    }
    /// <summary>
    /// Carries one key and value split from a serialized item for ConfigPortationDeserializer; both
    /// are set by the constructor.
    /// </summary>
    internal class KeyValuePair
    {
        public KeyValuePair(string key, string value)
        {
            Key = key;
            Value = value;
        }

        internal string Key { get; set; }

        internal string Value { get; set; }
    }
}
