/*
 * Packs a file into a base64 string and unpacks such a string back into a read-only temporary
 * file. The packed block holds a fixed 16-byte header, the file size, the name length, the UTF-16
 * name with a two-byte terminator, and then the raw contents. DecodeAttachment reads these fields
 * back in the same order, so the two methods must change together.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace InfoPathHelpers
{
    public static class AttachmentEncoder
    {
        public static String EncodeAttachment(FileInfo file)
        {
            MemoryStream memoryStream = new MemoryStream();
            using (BinaryReader reader = new BinaryReader(file.OpenRead()))
            {
                string fileName = file.Name;
                // Counts the characters plus one for the two zero bytes written after the name.
                // For "a.txt" this is 6, and the decoder then reads 6 × 2 = 12 bytes.
                UInt32 length = (uint)fileName.Length + 1;
                byte[] fileNameBytes = System.Text.Encoding.Unicode.GetBytes(fileName);
                using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
                {
                    // Fixed header that DecodeAttachment skips as one 16-byte block.
                    binaryWriter.Write(new byte[] { 199, 73, 70, 65, 20, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0 });
                    // The decoder reads exactly this many content bytes after the name.
                    binaryWriter.Write((UInt32)reader.BaseStream.Length);
                    binaryWriter.Write(length);
                    binaryWriter.Write(fileNameBytes);
                    binaryWriter.Write(new byte[2]);
                    byte[] buffer = new byte[65536];
                    int bytesRead;
                    while ((bytesRead = reader.Read(buffer, 0, buffer.Length)) > 0)
                        binaryWriter.Write(buffer, 0, bytesRead);
                }
            }
            MemoryStream base64Stream = new MemoryStream();
            // Reads from a copy of the finished buffer, because disposing the writer also closed
            // memoryStream; ToArray still works on a closed MemoryStream.
            using (BinaryReader binaryReader = new BinaryReader(new MemoryStream(memoryStream.ToArray())))
            {
                ToBase64Transform toBase64Transform = new ToBase64Transform();
                byte[] inputBlock = new byte[toBase64Transform.InputBlockSize];
                byte[] outputBlock = new byte[toBase64Transform.OutputBlockSize];
                int bytesRead;
                while ((bytesRead = binaryReader.Read(inputBlock, 0, inputBlock.Length)) > 0)
                {
                    // ToBase64Transform turns 3-byte blocks into 4 characters, and only a shorter
                    // last block goes through TransformFinalBlock, which pads it. A 26-byte block
                    // gives eight full blocks plus a 2-byte tail, so 36 characters.
                    if (bytesRead == inputBlock.Length)
                        toBase64Transform.TransformBlock(inputBlock, 0, bytesRead, outputBlock, 0);
                    else
                        outputBlock = toBase64Transform.TransformFinalBlock(inputBlock, 0, bytesRead);
                    base64Stream.Write(outputBlock, 0, outputBlock.Length);
                }
            }
            base64Stream.Close();
            return Encoding.ASCII.GetString(base64Stream.ToArray());
        }

        public static FileInfo DecodeAttachment(string attachment)
        {
            using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(attachment)))
            {
                using (BinaryReader binaryReader = new BinaryReader(memoryStream))
                {
                    binaryReader.ReadBytes(16);
                    int dataLength = (int)binaryReader.ReadUInt32();
                    // The stored count is in characters and includes the terminator, so it is
                    // doubled to get the UTF-16 byte count.
                    int fileNameByteCount = (int)binaryReader.ReadUInt32() * 2;
                    byte[] fileNameBytes = binaryReader.ReadBytes(fileNameByteCount);
                    // Leaves out the last two bytes, the zero terminator, when decoding the name.
                    string fileName = Encoding.Unicode.GetString(fileNameBytes, 0, fileNameByteCount - 2);
                    string extension = Path.GetExtension(fileName);
                    byte[] buffer = binaryReader.ReadBytes(dataLength);
                    string tempFileName = Path.GetTempFileName();
                    // GetTempFileName creates an empty file; it is removed so that only the file
                    // with the original extension remains.
                    File.Delete(tempFileName);
                    // Keeps the unique temporary name and swaps .tmp for the attachment's
                    // extension, so tmpAB12.tmp with report.pdf becomes tmpAB12.pdf.
                    FileInfo fileInfo = new FileInfo(tempFileName.Replace(".tmp", extension));
                    using (FileStream fileStream = fileInfo.Open(FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
                            binaryWriter.Write(buffer);
                    }
                    // The returned file is read-only, so callers must clear that attribute before
                    // deleting or overwriting it.
                    fileInfo.Attributes = FileAttributes.ReadOnly;
                    return fileInfo;
                }
            }
        }
    }
}
