/*
 * Splits a byte stream into text lines on '\n', decodes each line as UTF-8 and drops a trailing
 * '\r'. Bytes after the newline stay in the buffer for the next call, so a single Read can yield
 * several lines.
 */
using System;
using System.IO;
using System.Text;

namespace UnityAC
{
    /// <summary>
    /// Reads UTF-8 lines from a stream, buffering only what it has read itself.
    /// </summary>
    internal sealed class LineReader
    {
        private readonly Stream stream;
        private readonly byte[] buffer = new byte[8192];
        private int count;

        public LineReader(Stream stream)
        {
            this.stream = stream;
        }

        public string ReadLine()
        {
            while (true)
            {
                // Searching the raw bytes for 0x0A before decoding works because UTF-8 never uses
                // that byte inside a multi-byte character.
                int newline = Array.IndexOf(buffer, (byte)'\n', 0, count);
                if (newline >= 0)
                {
                    string line = Encoding.UTF8.GetString(buffer, 0, newline).TrimEnd('\r');
                    // Example: with ab\r\ncd in the buffer (count 6), the call returns ab, moves
                    // cd to the front and sets count to 2.
                    count -= newline + 1;
                    Buffer.BlockCopy(buffer, newline + 1, buffer, 0, count);
                    return line;
                }

                if (count >= Protocol.MaxLineBytes)
                    throw new IOException("The relay sent a line that was too long.");

                int read = stream.Read(buffer, count, buffer.Length - count);
                // At end of stream, any bytes not followed by a newline are not returned.
                if (read <= 0) return null; // end of stream
                count += read;
            }
        }
    }
}
