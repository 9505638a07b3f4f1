/*
 * Computes the reflected, table-driven CRC-32 of a byte array, with an all-ones start value and
 * final XOR, and returns the four result bytes in BitConverter's platform byte order; the static
 * constructor fills the 256-entry table once.
 */
using System;

namespace usaconv2 {
	//CRC32 wrapper 
	public static class CRC32 {
		//Constants
		private const	int		nTableLength = 256;
		
		//Static params
		private static uint[] pnCRCTable;
		
		//Constructor
		static CRC32 () {
			pnCRCTable = new uint[nTableLength];
			for (uint i = 0; i < nTableLength; i++) {
				uint x;
				uint cache = i;
				for(x = 0; x < 8; x++) {
					cache = ((cache & 1) == 0) ? cache >> 1 : 0xEDB88320 ^ cache >> 1;
				}
				pnCRCTable[i] = cache;
			}
		}
		
		//Functions 
		public static byte[] GetCRC32 (byte[] buf) {
			uint i;
			uint crc32 = 0xFFFFFFFF;
			for(i = 0; i < buf.Length; i++) {
				crc32 = pnCRCTable[(crc32 ^ buf[i]) & 0xFF] ^ (crc32 >> 8);
			}
			uint crc = crc32 ^ 0xFFFFFFFF;
			byte[] l32 = BitConverter.GetBytes (crc);
			return l32;
		}
	}

}
