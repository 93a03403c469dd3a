// Stand-in for the vehicle wiring behind the diagnostic adapter: a simulated CAN bus and K-line
// joining the simulated adapter to the simulated ECUs. One worker thread delivers every frame in
// order (with optional delays), so the ECUs and the adapter never answer on the sender's thread.
using System;
using System.Collections.Generic;
using System.Threading;

namespace PRIVIVAN.Win32.WinUSB.Simulation
{
	public class CanFrame
	{
		public CanFrame(int bus, uint id, bool extended, byte[] data)
		{
			Bus = bus;
			Id = id;
			Extended = extended;
			Data = data;
		}

		public int Bus { get; private set; }
		public uint Id { get; private set; }
		public bool Extended { get; private set; }
		public byte[] Data { get; private set; }
	}

	public class SimulatedBus
	{
		class Job
		{
			public int Due;
			public Action Run;
		}

		readonly List<Job> _jobs = new List<Job>();
		readonly List<SimulatedEcu> _ecus = new List<SimulatedEcu>();
		Thread _worker;

		/// <summary>Every CAN frame on the bus, with its sender (the adapter or an ECU).</summary>
		public event Action<CanFrame, object> FrameSent;
		/// <summary>Every K-line frame an ECU sends (the adapter's own K-line frames are not raised).</summary>
		public event Action<byte[], object> KLineFrameSent;

		public IList<SimulatedEcu> Ecus
		{
			get { lock (_ecus) return _ecus.ToArray(); }
		}

		public SimulatedEcu AddEcu(EcuData data)
		{
			var ecu = new SimulatedEcu(this, data);
			lock (_ecus)
				_ecus.Add(ecu);
			ecu.StartBroadcasts();
			return ecu;
		}

		public void RemoveEcus()
		{
			lock (_ecus)
				_ecus.Clear();
		}

		/// <summary>Adds one ECU for each entry of a data file (format: EcuData.LoadFile).</summary>
		public void LoadFile(string path)
		{
			foreach (var d in EcuData.LoadFile(path))
				AddEcu(d);
		}

		/// <summary>Puts a CAN frame on the bus after delayMs; every node but the sender gets it.</summary>
		public void Transmit(CanFrame frame, int delayMs, object sender)
		{
			Schedule(delayMs, () =>
			{
				FrameSent?.Invoke(frame, sender);
				foreach (var ecu in Ecus)
					if (ecu != sender)
						ecu.Receive(frame);
			});
		}

		public void TransmitKLine(byte[] raw)
		{
			Schedule(0, () =>
			{
				foreach (var ecu in Ecus)
					ecu.ReceiveKLine(raw);
			});
		}

		/// <summary>A node (an ECU, or a test acting as one) puts a frame on the K-line after delayMs.</summary>
		public void SendKLine(byte[] raw, object sender, int delayMs)
		{
			Schedule(delayMs, () => KLineFrameSent?.Invoke(raw, sender));
		}

		/// <summary>Runs an action on the bus thread after delayMs, in order of due time and scheduling.</summary>
		public void Schedule(int delayMs, Action action)
		{
			lock (_jobs)
			{
				var job = new Job { Due = Environment.TickCount + delayMs, Run = action };
				int i = _jobs.Count;
				while (i > 0 && (_jobs[i - 1].Due - job.Due) > 0)
					i--;
				_jobs.Insert(i, job);
				if (_worker == null)
				{
					_worker = new Thread(Work) { IsBackground = true, Name = "SimulatedBus" };
					_worker.Start();
				}
				Monitor.PulseAll(_jobs);
			}
		}

		void Work()
		{
			for (;;)
			{
				Job job;
				lock (_jobs)
				{
					for (;;)
					{
						if (_jobs.Count > 0)
						{
							int wait = _jobs[0].Due - Environment.TickCount;
							if (wait <= 0)
								break;
							Monitor.Wait(_jobs, wait);
						}
						else
							Monitor.Wait(_jobs);
					}
					job = _jobs[0];
					_jobs.RemoveAt(0);
				}
				try
				{
					job.Run();
				}
				catch (Exception)
				{
					// a faulty node must not stop the bus
				}
			}
		}
	}
}
