// Stand-in for SocialExplorer.IO.FastDBF, a DBF reader that no package registry serves: a small
// working reader of dBase III files with only the members that SyncBrokerApiAdapter.cs calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SocialExplorer.IO.FastDBF {
    public class DbfHeader {
        public uint RecordCount { get; internal set; }
        public int ColumnCount { get { return ColumnOffsets.Count; } }
        internal int HeaderLength;
        internal int RecordLength;
        internal Encoding Encoding;
        internal readonly List<int> ColumnOffsets = new List<int>();
        internal readonly List<int> ColumnLengths = new List<int>();
    }

    public class DbfRecord {
        internal readonly DbfHeader Header;
        internal readonly byte[] Data;

        public DbfRecord(DbfHeader header) {
            Header = header;
            Data = new byte[header.RecordLength];
        }

        public string this[int column] {
            get { return Header.Encoding.GetString(Data, Header.ColumnOffsets[column], Header.ColumnLengths[column]); }
        }
    }

    public class DbfFile {
        private readonly Encoding encoding_;
        private Stream stream_;

        public DbfFile(Encoding encoding) {
            encoding_ = encoding;
        }

        public DbfHeader Header { get; private set; }

        /// <summary>
        /// Reads the 32-byte file header and the 32-byte field descriptors that follow it up to
        /// the 0x0D terminator. The first byte of every record is its deletion flag.
        /// </summary>
        public void Open(Stream stream) {
            stream_ = stream;
            var head = ReadExactly(0, 32);
            var header = new DbfHeader {
                RecordCount = BitConverter.ToUInt32(head, 4),
                HeaderLength = BitConverter.ToUInt16(head, 8),
                RecordLength = BitConverter.ToUInt16(head, 10),
                Encoding = encoding_,
            };
            var offset = 1;
            for (var position = 32; position + 32 <= header.HeaderLength; position += 32) {
                var descriptor = ReadExactly(position, 32);
                if (descriptor[0] == 0x0D) {
                    break;
                }
                header.ColumnOffsets.Add(offset);
                header.ColumnLengths.Add(descriptor[16]);
                offset += descriptor[16];
            }
            Header = header;
        }

        /// <summary>
        /// Fills the record with the record at index; false past the last record or when the file
        /// ends inside it.
        /// </summary>
        public bool Read(int index, DbfRecord record) {
            if (index < 0 || index >= Header.RecordCount) {
                return false;
            }
            stream_.Seek(Header.HeaderLength + (long)index * Header.RecordLength, SeekOrigin.Begin);
            if (stream_.ReadAtLeast(record.Data, record.Data.Length, false) < record.Data.Length) {
                return false;
            }
            return true;
        }

        public void Close() {
            stream_?.Dispose();
            stream_ = null;
        }

        private byte[] ReadExactly(long position, int count) {
            var buffer = new byte[count];
            stream_.Seek(position, SeekOrigin.Begin);
            stream_.ReadExactly(buffer);
            return buffer;
        }
    }
}
