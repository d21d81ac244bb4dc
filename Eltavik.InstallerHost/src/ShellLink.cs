using System;
using System.IO;
using System.Text;

namespace Eltavik.InstallerHost
{
    /// <summary>
    /// Writes a shortcut file in the Shell Link binary format (MS-SHLLINK) without COM: a header,
    /// a LinkInfo that names the target on a fixed drive, then the description and working
    /// folder as counted UTF-16 strings.
    /// </summary>
    internal static class ShellLink
    {
        private static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        // HasLinkInfo | HasName | HasWorkingDir | IsUnicode.
        private const int LinkFlags = 0x02 | 0x04 | 0x10 | 0x80;

        /// <summary>
        /// Creates the shortcut, overwriting an existing file.
        /// </summary>
        internal static void Create(string linkPath, string target, string workingDirectory, string description)
        {
            using (var writer = new BinaryWriter(File.Create(linkPath)))
            {
                // ShellLinkHeader: 76 bytes. Attributes, times, size, icon index, hot key and
                // the reserved fields stay zero; ShowCommand 1 opens a normal window.
                writer.Write(0x4C);
                writer.Write(LinkClsid.ToByteArray());
                writer.Write(LinkFlags);
                writer.Write(new byte[36]);
                writer.Write(1);
                writer.Write(new byte[12]);

                // LinkInfo: a 28-byte header, a VolumeID for a fixed drive with an empty label,
                // then the target as LocalBasePath and an empty CommonPathSuffix, both
                // null-terminated in the system code page.
                byte[] basePath = Encoding.Default.GetBytes(target + "\0");
                const int headerSize = 0x1C, volumeIdSize = 0x11;
                writer.Write(headerSize + volumeIdSize + basePath.Length + 1);
                writer.Write(headerSize);
                // VolumeIDAndLocalBasePath.
                writer.Write(1);
                writer.Write(headerSize);
                writer.Write(headerSize + volumeIdSize);
                writer.Write(0);
                writer.Write(headerSize + volumeIdSize + basePath.Length);
                // VolumeID: size, DRIVE_FIXED, serial number, label offset, empty label.
                writer.Write(volumeIdSize);
                writer.Write(3);
                writer.Write(0);
                writer.Write(0x10);
                writer.Write((byte)0);
                writer.Write(basePath);
                writer.Write((byte)0);

                // StringData in the order the format fixes: NAME_STRING, then WORKING_DIR.
                WriteCountedString(writer, description);
                WriteCountedString(writer, workingDirectory);
                // TerminalBlock.
                writer.Write(0);
            }
        }

        private static void WriteCountedString(BinaryWriter writer, string value)
        {
            writer.Write((ushort)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }
    }
}
