/*
 * Extracts .tar and .tar.gz archives into a folder. The gzip overloads wrap the stream in a
 * GZipStream and hand it to the tar reader. The reader walks 512-byte headers, reading the
 * 100-byte name and 12-byte octal size and skipping the rest. Each entry's data is followed by
 * padding to the next 512-byte boundary. Reading stops at a header with an empty name. Entries
 * whose path resolves outside outputDir are read and thrown away, so the stream stays aligned.
 * Skips work on non-seekable streams by reading ahead.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Directory = System.IO.Directory;
using Path = System.IO.Path;

namespace CyneRa.Utilities
{
    public class TarGzManager
    {
        public static void ExtractTarGz(string filename, string outputDir)
        {
            using (var stream = File.OpenRead(filename))
            {
                ExtractTarGz(stream, outputDir);
            }
        }

        public static void ExtractTarGz(Stream stream, string outputDir)
        {
            // Disposing the GZipStream also disposes the wrapped stream.
            using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
            {
                ExtractTar(gzip, outputDir);
            }
        }

        public static void ExtractTar(string filename, string outputDir)
        {
            using (var stream = File.OpenRead(filename))
            {
                ExtractTar(stream, outputDir);
            }
        }

        public static void ExtractTar(Stream stream, string outputDir)
        {
            // The buffer is sized for the 100-byte name field and reused for the 12-byte size
            // field.
            byte[] buffer = new byte[100];
            // Counts every byte consumed since the archive start; the padding after each entry is
            // computed from it.
            long bytesRead = 0;

            while (true)
            {
                bytesRead += ReadFully(stream, buffer, 100);  // file name
                string name = Encoding.ASCII.GetString(buffer).Trim('\0');  // remove trailing nulls

                // An all-zero header block, such as the end-of-archive marker, gives an empty name
                // and ends extraction.
                if (string.IsNullOrWhiteSpace(name))
                {
                    break;
                }

                // The 24 skipped bytes are the mode, owner and group fields, 8 bytes each.
                FakeSeekForward(stream, 24);  // move from file  name to file size
                bytesRead += 24;

                bytesRead += ReadFully(stream, buffer, 12);  // file size
                // Size is octal ASCII, so "00000001750" means 1000 bytes; surrounding nulls and
                // spaces are trimmed first.
                long size = System.Convert.ToInt64(Encoding.UTF8.GetString(buffer, 0, 12).Trim('\0').Trim(), 8);

                // 100 name + 24 + 12 size + 376 = 512, one full header.
                FakeSeekForward(stream, 376);  // move past the end of the file header (512 bytes total)
                bytesRead += 376;

                var output = Path.Combine(outputDir, name);
                // Entries outside outputDir get no folder and their data goes to Stream.Null.
                bool insideOutputDir = IsWithinDirectory(outputDir, output);
                if (insideOutputDir && !Directory.Exists(Path.GetDirectoryName(output)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                }

                // A name ending in "/" is a directory entry; only its folder is created and no
                // data is read.
                if (!name.EndsWith("/", System.StringComparison.Ordinal))
                {
                    using (Stream fs = insideOutputDir ? (Stream)File.Open(output, FileMode.Create, FileAccess.Write) : Stream.Null)
                    {
                        // The whole entry is held in memory at once.
                        byte[] fileData = new byte[size];
                        int total = 0;
                        while (total < fileData.Length)
                        {
                            int count = stream.Read(fileData, total, fileData.Length - total);
                            // If the stream ends early, the full array is still written, so the
                            // missing tail becomes zero bytes.
                            if (count == 0)
                                break;
                            total += count;
                        }
                        bytesRead += total;
                        fs.Write(fileData, 0, fileData.Length);
                    }
                }

                // Example: a 512-byte header plus 1000 data bytes gives bytesRead 1512; 1512 % 512
                // = 488, so p = 24 and the next header starts at 1536. An already aligned count
                // gives 512, which is reset to 0.
                int p = (int)(512 - (bytesRead % 512));
                if (p == 512)
                    p = 0;

                FakeSeekForward(stream, p);  // move to the next TarHeader
                bytesRead += p;
            }
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked. Returns the number actually read,
        /// which is less than count only at end of stream.
        /// </summary>
        private static int ReadFully(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read == 0)
                    break;
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Both paths are made absolute with GetFullPath, so ".." segments are resolved before
        /// comparing. The trailing separator stops "/out" from accepting "/outside/x". The
        /// comparison ignores case.
        /// </summary>
        private static bool IsWithinDirectory(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Some Stream instances on Android are not seekable, so we fake it
        /// </summary>
        private static void FakeSeekForward(Stream stream, int offset)
        {
            if (stream.CanSeek)
            {
                stream.Seek(offset, SeekOrigin.Current);
                return;
            }

            // Non-seekable streams are read into a throwaway buffer. Unlike ReadFully, an early
            // end of stream throws EndOfStreamException; an offset of 0 reads nothing.
            int bytesRead = 0;
            byte[] buffer = new byte[offset];

            while (bytesRead < offset)
            {
                int count = stream.Read(buffer, bytesRead, offset - bytesRead);
                if (count == 0)
                    throw new EndOfStreamException();

                bytesRead += count;
            }
        }
    }
}
