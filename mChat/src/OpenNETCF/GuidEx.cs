/*
 * Produces System.Guid values in three ways and wraps a single Guid for formatting. NewGuid takes
 * the CoCreateGuid path from ole32 when the OS version is above 4.1. Otherwise it builds a
 * version-4 GUID from cryptographic random bytes, stamping the variant and version bits with the
 * nested Const values. NewTicksGuid mixes the current UTC file time, the tick count and seeded
 * pseudo-random bytes. An instance only holds the Guid given to or parsed by its constructor, and
 * forwards ToString and ToGuid to it.
 */
namespace OpenNETCF {
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    
    public sealed class GuidEx {
        private GuidEx() {
        }
        
        public GuidEx(string guid) {
            _guid = new Guid(guid);
        }
        
        public GuidEx(int a, short b, short c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k) {
            _guid = new Guid(a, b, c, d, e, f, g, h, i, j, k);
        }
        
        public GuidEx(int a, short b, short c, byte[] d) {
            _guid = new Guid(a, b, c, d);
        }
        
        public GuidEx(byte[] b) {
            _guid = new Guid(b);
        }
        
        public static Guid NewGuid() {
            if ((Environment.OSVersion.Version > new Version(4, 1))) {
                return NewOleGuid();
            }
            else {
                return NewRandomGuid();
            }
        }
        
        public static Guid NewRandomGuid() {
            byte[] guidbytes = new byte[16];
            new RNGCryptoServiceProvider().GetBytes(guidbytes);
            MakeValidRandomGuid(guidbytes);
            
            return new System.Guid(guidbytes);
        }

        /// <summary>
        /// Clears the top two bits of byte 8 (mask 63) and ORs in 2 &lt;&lt; 6 = 0x80, then clears
        /// the high nibble of byte 7 (mask 15) and ORs in 4 &lt;&lt; 4 = 0x40. System.Guid reads
        /// bytes 6-7 as a little-endian short, so byte 7 is the high byte of the third group. Its
        /// string form therefore starts with 4, and the fourth group starts with 8, 9, a or b.
        /// </summary>
        private static void MakeValidRandomGuid(byte[] guidbytes) {
            // Set the variant
            guidbytes[Const.VariantByte] &= ((byte)Const.VariantByteMask);
            guidbytes[Const.VariantByte] |= ((byte)(((int)Const.GuidVariant.Standard) << Const.VariantByteShift));

            // Set the version
            guidbytes[Const.VersionByte] &= ((byte)Const.VersionByteMask);
            guidbytes[Const.VersionByte] |= (byte)(((int)Const.GuidVersion.Random) << Const.VersionByteShift);
        }

        public static Guid NewTicksGuid() {
            // Get total file time in 64 bit format
            DateTime now = DateTime.Now;
            // Converting to UTC first makes the file time independent of the local time zone.
            long fileTime = now.ToUniversalTime().ToFileTime();

            // Take the high 32 bits and add an offset
            uint timeLow = (((uint)(fileTime >> 32)) + 1338356);

            // Get milliseconds since boot
            int timeMid = System.Environment.TickCount;

            // get 8 random bytes from Random number class
            byte[] randomBytes = new byte[8];
            Random rRandom = new Random((int)fileTime);
            rRandom.NextBytes(randomBytes);

            // write the tick count into bytes 2 to 5
            randomBytes[2] = (byte)(timeMid >> 24);
            randomBytes[3] = (byte)(timeMid >> 16);
            randomBytes[4] = (byte)(timeMid >> 8);
            randomBytes[5] = (byte)(timeMid);

            // The first field is the low 32 bits of the file time and the second the low 16 bits
            // of timeLow. The third is the high 16 bits of timeLow with 0x1000 ORed in. Bytes 2-5
            // of the trailing eight hold the tick count big-endian, e.g. 0x01020304 gives 01 02 03
            // 04. The other six come from Random seeded with the low 32 bits of the file time.
            return new Guid((int)fileTime, (short)timeLow, (short)((timeLow | 0x10000000) >> 16), randomBytes);
        }
        
        public static Guid NewOleGuid() {
            Guid guidToReturn = Guid.Empty;
            
            int result = 0;
            // CoCreateGuid reports failure as a nonzero result. SetLastError on the import is what
            // lets Marshal.GetLastWin32Error return the code passed to the Win32Exception.
            result = CoCreateGuid(ref guidToReturn);
            if ((result != 0)) {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Error creating new Guid");
            }
            
            return guidToReturn;
        }
        
        public sealed override String ToString() {
            return _guid.ToString();
        }
        
        public String ToString(String format) {
            return _guid.ToString(format);
        }
        
        public String ToString(String format, System.IFormatProvider provider) {
            return _guid.ToString(format, provider);
        }
        
        public Guid ToGuid() {
            return _guid;
        }
        
        [DllImport("ole32.dll", SetLastError=true)]
        private static extern int CoCreateGuid(ref Guid pguid);
        
        /// <summary>
        /// Set only by the public constructors; the private parameterless one leaves it at its
        /// default value.
        /// </summary>
        private Guid _guid;
        
        /// <summary>
        /// Byte indexes, keep-masks and shifts for the variant and version fields. Only
        /// GuidVariant.Standard and GuidVersion.Random are used here.
        /// </summary>
        private class Const {
            public const int VariantByte = 8;
            public const int VariantByteMask = 63;
            public const int VariantByteShift = 6;
            public const int VersionByte = 7;
            public const int VersionByteMask = 15;
            public const int VersionByteShift = 4;

            public enum GuidVariant {
                ReservedNCS = 0,
                Standard = 2,
                ReservedMicrosoft = 6,
                ReservedFuture = 7
            }
            
            public enum GuidVersion {
                TimeBased = 1,
                Reserved = 2,
                NameBased = 3,
                Random = 4
            }
        }

        public static Guid Empty = Guid.Empty;
    }
}
