// Stand-in for the WinFsp .NET layer's VolumeInfo: the blittable volume record the driver reads.
using System;
using System.Runtime.InteropServices;

namespace Fsp.Interop
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public unsafe struct VolumeInfo
    {
        private const int MAX_LABEL_LENGTH = 32;

        public UInt64 TotalSize;
        public UInt64 FreeSize;
        public UInt16 VolumeLabelLength;
        public fixed Char VolumeLabel[MAX_LABEL_LENGTH];

        /// <summary>
        /// Copies the label, cut to 32 characters; the length is kept in bytes.
        /// </summary>
        public void SetVolumeLabel(String value)
        {
            int length = Math.Min(value.Length, MAX_LABEL_LENGTH);
            fixed (Char* label = VolumeLabel)
            {
                for (int i = 0; i < length; i++)
                    label[i] = value[i];
            }
            VolumeLabelLength = (UInt16)(length * sizeof(Char));
        }
    }
}
