using System;
using System.Text;
using System.Runtime.InteropServices;


namespace LicenseValidation
{
	/// <summary>
	/// A license key is its text plus a six-character hex suffix. The suffix comes from a repeated
	/// CRC of that text together with the system drive's volume serial.
	/// </summary>
	internal class LicenseKeyValidator
	{        
        [DllImport("KERNEL32", CharSet = CharSet.Auto)]
        public static extern bool GetVolumeInformation(string a,
            StringBuilder b, uint c, out IntPtr d, out IntPtr e, out IntPtr f,
            StringBuilder g, uint h);

        private static int hashByteCount = 3;

        internal static int GetVolumeSerial()
        {
            StringBuilder nameBuffer = new StringBuilder(256);
            StringBuilder fileSystemNameBuffer = new StringBuilder(256);
            IntPtr serialNumber;
            IntPtr maxComponentLength, flags;
            // This reads the serial of the C: drive. If the call fails, a fixed value is returned
            // so that key generation still gives a stable result.
            bool ok = GetVolumeInformation(@"c:\", nameBuffer, (uint)nameBuffer.Capacity, out serialNumber,
                                            out maxComponentLength, out flags, fileSystemNameBuffer,
                                            (uint)fileSystemNameBuffer.Capacity);

            if (ok)
            {
                return ((int)serialNumber.ToInt64());
            }

            return 1566399837;
        }

 		/// <summary>
 		/// This builds the reflected CRC-32 table for polynomial 0xEDB88320.
 		/// </summary>
 		private static void BuildCrcTable(ulong[] table)
		{
			ulong ea;

			ulong e;
			for (e=0;e<256;e++) 
				{
					ea=e;
					for (ulong eb=0; eb<8; eb++) 
						if ((ea%2)==1)
							ea=((ulong)0xedb88320)^(ea>>1);
						else ea>>=1;
					table[e]=ea;
				}
		}

		/// <summary>
		/// The low byte of each running CRC is written into output in reverse order. The output
		/// array must be at least data.Length bytes long.
		/// </summary>
		private static ulong ComputeCrc(ulong seed, byte[] data, byte[] output, ulong[] table)
		{
			uint e;
			ulong ea=seed^((ulong)0xFFFFFFFF);

			for (e=0; e<data.Length; e++) {
				ea=table[(ea^data[e])%256]^(ea>>8);
				output[data.Length-e-1]=(byte)(ea%256);
			}
			return ea^((ulong)0xFFFFFFFF);
		}	

		private static char HexDigit(byte value)
		{
			// 'W' + 10 is 'a', so values 10..15 map to 'a'..'f'.
			if (value<10) return (char)(value+'0'); else return (char)(value+'W');
		}


		/// <summary>
		/// The low nibble comes first, so 0x3A gives "a3".
		/// </summary>
		private static string ToHexPair(byte value)
		{
			string ea = "";
			ea+=HexDigit((byte)(value%16));
			ea+=HexDigit((byte)(value/16));
			return ea;
		}


		internal static string GenerateKey(string text)
		{
			int n;

			long temp3=GetVolumeSerial();
			// A negative serial is mapped back to its unsigned 32-bit value, so -1 becomes
			// 0xFFFFFFFF.
			if (temp3<0) { temp3+=0x100000000;}

			ulong spar=(ulong)temp3;
			ulong spaa=10;						// Ten iterations of the hash function
			ulong spba=0xAD1C0A5E;
			ulong spc;
			string spb;
		
			ulong[] spd=new ulong [256];
			BuildCrcTable(spd);

			byte[] spe=new byte [text.Length+4];
			byte[] spf=new byte [text.Length+4];

			for (n=0;n<text.Length;n++) spf[n]=System.Text.Encoding.ASCII.GetBytes(text)[n];

			// The four serial bytes are appended little-endian after the text.
			spf[text.Length+0]=(byte)(spar%256);
			spf[text.Length+1]=(byte)((spar/0x100)%256);
			spf[text.Length+2]=(byte)((spar/0x10000)%256);
			spf[text.Length+3]=(byte)((spar/0x1000000)%256);

			// Each round feeds the previous round's output back in as input.
			for (spc=0; spc<spaa; spc++)
			{
				ComputeCrc(spba, spf, spe, spd);
				spe.CopyTo(spf,0);
			}

			spb=text + "-";
		
			// Only the first three hash bytes are used, which gives six hex characters.
			for (n=0;n<hashByteCount;n++) spb+=ToHexPair(spe[n]);

			return spb;
		}




		internal static string ComputeHash(string text)
		{
			int n;

			ulong spar=10;						// Ten iterations of the hash function
			ulong spaa=0xAD1C0A5E;
			ulong spb;
			string spc;
			ulong[] spd=new ulong [256];
			BuildCrcTable(spd);

			byte[] spe=new byte [text.Length];
			byte[] spf;
			spf=System.Text.Encoding.ASCII.GetBytes(text);

			for (spb=0; spb<spar; spb++)
			{
				ComputeCrc(spaa, spf, spe, spd);
				spe.CopyTo(spf,0);
			}

            spc = text + "-";
		
			for (n=0;n<hashByteCount;n++) spc+=ToHexPair(spe[n]);

			return spc;
		}	
		/// <summary>
		/// The key must pass the checksum first. Then the text up to the third dash, plus the next
		/// six characters, must regenerate exactly the whole key for this machine.
		/// </summary>
		internal static bool IsValidKey(string key)
		{
			if (!HasValidChecksum(key)) return false;
			
			string ea=key;
			ulong spar;
			int spaa;
			for (spar=0;spar<3;spar++) {spaa=ea.IndexOf("-")+1;ea=ea.Substring(spaa,ea.Length-spaa);}
			string spb=GenerateKey(key.Substring(0,key.Length-ea.Length+hashByteCount*2));
			if (spb == key) return true; else return false;
		}

		/// <summary>
		/// A null key, or one with fewer than three dashes, fails. The text before the third dash
		/// is hashed, and the key must begin with that text, a dash and the six hex characters.
		/// </summary>
		internal static bool HasValidChecksum(string key)
		{
			if (key == null) return false;
			
			string ea=key;
			ulong spar;
			int spaa;
			for (spar=0;spar<3;spar++) 
			{
				spaa=ea.IndexOf("-")+1;
				if (spaa==0) return false; 
				ea=ea.Substring(spaa,ea.Length-spaa);
			}
			string spb=ComputeHash(key.Substring(0,key.Length-ea.Length-1));
			if (spb.Length > key.Length) return false;
			if (spb == key.Substring(0,spb.Length)) return true; else return false;
		}
 
	}
}
