/*
 * Computes an 8-bit CRC over a byte list with a polynomial supplied by the caller. It starts at
 * zero and shifts right, so bits are processed least significant first.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dravilio.IO
{
	public class CRC8 : ICRC<byte>
	{
		private readonly byte _crc8Poly;

		public CRC8(byte crc8Poly)
		{
			_crc8Poly = crc8Poly;
		}
		
		public byte Calculate(IList<byte> data)
		{
			byte result = 0;
			
			// Null returns 0, the same as an empty list, which Aggregate leaves at its seed.
			if (data == null)
            {
                return result;
            }
			
			return data.Aggregate(result, (currentCRC, item) =>
			{
			    currentCRC ^= item;
			
			    for (byte i = 0; i < 8; i++)
			    {
			        if ((currentCRC & 1) == 1)
			        {
			            currentCRC = (byte)((currentCRC >> 1) ^ _crc8Poly);
			        }
			        else
			        {
			            currentCRC >>= 1;
			        }
			    }
			
			    return currentCRC;
			});
		}
	}
}
