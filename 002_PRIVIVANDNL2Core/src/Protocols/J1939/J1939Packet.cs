using System;
namespace PRIVIVAN.DNL2.Core.Protocols.J1939
{
	/// <summary>
	/// The PGN holds up to 18 bits: EDP, DP, PF and PS. The payload may exceed 8 bytes and is
	/// independent of DLC. Defaults are priority 6 and DLC 8.
	/// </summary>
	public class J1939Packet : IPacket
	{
		#region Enums
		public enum PriorityType : byte
		{
			///<summary>
			///Highest priority of communication in J1939 is P0.
			///<para>Used for Engine Stop, Implement Lockall, Steering Control, and Brake Control</para>
			///</summary>
			P0 = 0,
			P1 = 1,
			P2 = 2,
			P3 = 3,
			P4 = 4,
			P5 = 5,
			///<summary>
			///Specifies packet of normal priority.
			///<para>Used for most engine, transmission, and aftertreatment messages.</para>
			///</summary>
			P6 = 6,
			///<summary>
			///Specifies packet of lowest priority.
			///<para>Used to transmit low priority messages, such as tool calibrations or security keys.</para>
			///</summary>
			P7 = 7
		}
		#endregion



		#region Fields
		private byte _prio;
		private int _pgn;
		private byte _sa;
		private byte _dlc;
		private byte[] _data;
		#endregion

		#region Properties
		public int PGN
		{
			get { return (_pgn); }
			set { _pgn = value; }
		}

		/// <summary>
		/// EDP is PGN bit 17 and DP is bit 16.
		/// </summary>
		public byte EDP
		{
			get { return ((byte)((_pgn & 0x20000) >> 17)); }
		}
		
		public byte DP
		{
			get { return ((byte)((_pgn & 0x10000) >> 16)); }
		}

		/// <summary>
		/// Gets the PF.
		/// <para>The PF is an 8 bit wide field and is bits 15-8 of the PGN.</para>
		/// </summary>
		/// <value>The PF.</value>
		public byte PF
		{
			get { return (byte)((_pgn & 0x00FF00) >> 8); }
		}
		/// <summary>
		/// Gets the PS.
		/// <para>The PS is an 8 bit wide field and is bits 7-0 of the PGN.</para>
		/// </summary>
		/// <value>The PS.</value>
		public byte PS
		{
			get { return ((byte)((_pgn & 0x0000FF))); }
		}

		public byte Priority
		{
			get { return (_prio); }
			set { _prio = value; }
		}
		
		public byte SA
		{
			get { return (_sa); }
			set { _sa = value; }
		}
		
		public byte DLC
		{
			get { return (_dlc); }
			set
			{
				// Only DLC is limited to 8; Payload length is not checked.
				if (value > 8)
					throw (new System.ArgumentOutOfRangeException("DLC", "DLC cannot be greater than 8."));
				else
					_dlc = value;
			}
		}
		#endregion

		#region Constructors
		public J1939Packet()
		{
			_dlc = 0x08;
			_prio = (byte)PriorityType.P6;
		}

		public J1939Packet(byte source, int pgn, byte[] data) : this()
		{
			this.SA = source;
			this.PGN = pgn;
			this._data = data;
		}
		#endregion

		public byte[] Packet
		{
			get { return null; }
		}

		public byte[] Payload
		{
			get { return (_data); }
			set { _data = value; }
		}
	}
}
