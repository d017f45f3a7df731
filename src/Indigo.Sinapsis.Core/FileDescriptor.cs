/*
 * Identifies a stored file by container, folder and name, and carries its type and raw bytes for
 * upload.
 */
using System;

namespace Indigo.Sinapsis.Core.FileManager
{
    public class FileDescriptor
    {
        public Guid Identifier { get; set; }
        public string ContainerName { get; set; }
        public Guid IdFolder { get; set; }
        public string TypeFile { get; set; }
        public string Name { get; set; }
        public byte[] FileData { get; set; }
    }
}
