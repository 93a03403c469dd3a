/*
 * Holds a transaction's engine, timer and packed source/destination address.
 */
using System.Timers;

namespace PRIVIVAN.DNL2.Core.Protocols.J1939
{
	class J1939TransportTransaction
	{
		protected J1939Engine protObj;
		protected int address;
		protected System.Timers.Timer timer;
		
		internal byte Source
		{
			get { return ((byte)((address & 0xFF00) >> 8)); }
			// Puts the source in the high byte and keeps the destination, so source 0x12 with
			// destination 0x34 gives 0x1234.
			set { this.address = ((value << 8) | Destination); }
		}
		internal byte Destination
		{
			get { return ((byte)(address & 0x00FF)); }
			set { this.address = ((Source << 8) | value); }
		}
		internal int Address
		{
			get { return (address); }
			set { this.address = value; }
		}
	}
}
