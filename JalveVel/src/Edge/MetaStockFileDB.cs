/*
 * Decodes the binary blocks of a master file with a BinaryReader: a header with two file counters,
 * then per-security records whose dates are stored as 4-byte MBF numbers and converted to
 * DateTime. Each ReadData consumes its block in place, so a header and then records must be read
 * in file order.
 */
using System;
using System.Runtime.InteropServices;
using System.Data.SqlTypes;
using System.IO;



namespace JalveVel.Edge
{
	class MetaStockFileDB
	{
		public MetaStockFileDB () { }

		/// <summary>Reads a 4-byte Microsoft Binary Format single, the number format of the files.</summary>
		internal static double MbfToDouble ( byte[] b, int offset )
		{
			// A zero exponent byte means zero. Otherwise the low 23 bits, with bit 7 of byte 2
			// masked off as the sign, form a fraction over 2^23 plus an implied 1, scaled by 2 to
			// the exponent byte minus 129. Example: bytes 00 00 00 81 give 1 × 2^0 = 1.0.
			if ( b [ offset + 3 ] == 0 ) return 0;
			double mantissa = 1 + ( ( b [ offset + 2 ] & 0x7F ) << 16 | b [ offset + 1 ] << 8 | b [ offset ] ) / 8388608.0;
			double value = mantissa * Math.Pow ( 2, b [ offset + 3 ] - 129 );
			return ( b [ offset + 2 ] & 0x80 ) != 0 ? -value : value;
		}

		[ StructLayout ( LayoutKind.Sequential )]
		internal struct MasterHeader
		{
			internal ushort numFiles;
			internal ushort nextFileNum;

			internal void ReadData ( System.IO.BinaryReader br )
			{
				numFiles    =  br.ReadUInt16 ();
				nextFileNum = br.ReadUInt16 ();
				br.ReadBytes ( 45 );
				br.ReadBytes ( 4 );
			}
		}

		[ StructLayout ( LayoutKind.Sequential )]
		internal struct MasterRecord
		{
			internal byte fileNumber;
			internal ushort fileType;
			internal byte length;
			internal byte numFieldsPerRecord;
			internal string security;
			internal char vFlag;
			internal DateTime firstDate;
			internal DateTime lastDate;
			internal char timePeriod;
			internal ushort intradayTimeBase;
			internal string symbol;
			internal char autorun;

			internal void ReadData ( System.IO.BinaryReader br )
			{
				System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding ();

				this.fileNumber = br.ReadByte ();
				this.fileType = br.ReadUInt16 ();
				this.length = br.ReadByte ();
				this.numFieldsPerRecord = br.ReadByte ();
				br.ReadBytes ( 2 );
				byte[] secBytes = br.ReadBytes ( 16 );
				this.security = ascii.GetString ( secBytes );
				br.ReadByte ();
				// ReadChar decodes with the reader's encoding, so the bytes it consumes depend on
				// that encoding.
				this.vFlag = br.ReadChar ();
				byte[] firstDateBytes = br.ReadBytes ( 4 );
				this.firstDate = ConvertMetastockDateToDateTime ( firstDateBytes );
				byte[] lastDateBytes = br.ReadBytes ( 4 );
				this.lastDate = ConvertMetastockDateToDateTime ( lastDateBytes );
				this.timePeriod = br.ReadChar ();
				this.intradayTimeBase = br.ReadUInt16 ();
				byte[] symbolBytes = br.ReadBytes ( 14 );
				this.symbol = ascii.GetString ( symbolBytes );
				br.ReadByte ();
				this.autorun = br.ReadChar ();
				br.ReadByte ();
			}

			/// <summary>
			/// Four bytes are read as an MBF number in YYMMDD-like digits: day last, then
			/// month, then the rest as the years since 1900.
			/// </summary>
			internal DateTime ConvertMetastockDateToDateTime ( byte[] msDate )
			{
				// The number is truncated to an integer and split with /100 and %100. The digits
				// must form a valid date; otherwise the DateTime constructor throws
				// ArgumentOutOfRangeException, as it does for the zero that an exponent byte of 0
				// yields.
				long val = ( long ) MbfToDouble ( msDate, 0 );

				int day = ( int ) val % 100;
				long temp = val / 100;
				int month = ( int ) temp % 100;
				int year = ( int ) ( temp / 100 ) + 1900;
				return new DateTime ( year, month, day );
			}

		}

	}
}
