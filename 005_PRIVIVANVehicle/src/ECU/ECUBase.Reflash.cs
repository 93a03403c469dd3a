/*
 * Keeps one loaded image per flash type and flashes it through the ECU's J1939 link. Reflash looks
 * up the image and checks the link, then runs Flash, turning a refusal or an exception into
 * LastError and the error callback and returning false. Flash erases every block when the type is
 * Full, then writes all blocks, and finally boot-loads at the first block's address unless the
 * type is CalibrationOnly. Progress goes to the caller as the ReflashState cast to byte plus a
 * percentage.
 */
using System;
using System.Collections.Generic;
using PRIVIVAN.DNL2.Core.Protocols.J1939;

namespace PRIVIVANVehicle.ECU
{
	/// <summary>ECU reflash (wire mapping: J1939Link.cs): the image loaded per flash type, then erased, written and boot-loaded.</summary>
	public abstract partial class ECUBase
	{
		/// <summary>
		/// Locked in both LoadImageFile and Reflash; loading the same flash type again replaces the
		/// earlier image.
		/// </summary>
		private readonly Dictionary<int, ECUImage> _images = new Dictionary<int, ECUImage>();

		public void LoadImageFile(int flashType, string fileSpec)
		{
			ECUImage image = ECUImage.Load(fileSpec);
			lock (_images)
				_images[flashType] = image;
		}

		public bool Reflash(int flashType, Action<byte, float> progress, Action<Exception, string> error)
		{
			try
			{
				ECUImage image;
				lock (_images)
					_images.TryGetValue(flashType, out image);
				// Failures are checked in order: no image, then no link, then the flash's own
				// refusal text, where null means success.
				string failure = image == null ? "No ECU image loaded for flash type " + flashType
					: Link == null ? "ECU not connected" : Flash(image, flashType, progress);
				if (failure == null)
					return true;
				LastError = new ECUError(failure);
				// The callback gets a null exception for a refusal and the exception itself when
				// one was thrown.
				error?.Invoke(null, failure);
			}
			catch (Exception ex)
			{
				_log?.ErrorException("Reflash of " + Description + " failed", ex);
				LastError = new ECUError(ex.Message);
				error?.Invoke(ex, ex.Message);
			}
			return false;
		}

		/// <summary>Runs the steps of the flash type; null when done, else the ECU's refusal.</summary>
		private string Flash(ECUImage image, int flashType, Action<byte, float> progress)
		{
			// kept for the whole flash: a log-out meanwhile (Vehicle.Dispose) lets the next step fail on the wire
			J1939Link link = Link;
			// Every progress call goes through report, so no progress callback simply means no
			// reporting.
			Action<ReflashState, float> report = (state, percent) => progress?.Invoke((byte)state, percent);
			report(ReflashState.Beginning, 0);
			// The flash type is part of the loop test, so any type but Full skips erasing; with 4
			// blocks, the second erase reports 100 * 2 / 4 = 50.
			for (int i = 0; i < image.Blocks.Count && flashType == FlashTypes.Full; i++)
			{
				if (!link.MemoryCommand(J1939Engine.MemAccessCommand.Erase, (int)image.Blocks[i].Key, image.Blocks[i].Value.Length))
					return link.LastError;
				report(ReflashState.Beginning, 100f * (i + 1) / image.Blocks.Count);
			}
			int written = 0;
			report(ReflashState.InProgress, 0);
			foreach (KeyValuePair<uint, byte[]> block in image.Blocks)
			{
				if (!link.WriteMemory(J1939Engine.MemAccessPtrType.Memory, 0, (int)block.Key, block.Value))
					return link.LastError;
				written += block.Value.Length;
				// Write progress counts bytes against the whole image; 1024 of 4096 bytes written
				// reports 25.
				report(ReflashState.InProgress, 100f * written / image.Length);
			}
			report(ReflashState.Finishing, 0);
			// Boot-load starts at the first block's address with a length of 0; CalibrationOnly
			// ends after the writes.
			if (flashType != FlashTypes.CalibrationOnly
				&& !link.MemoryCommand(J1939Engine.MemAccessCommand.BootLoad, (int)image.Blocks[0].Key, 0))
				return link.LastError;
			report(ReflashState.Complete, 100);
			return null;
		}
	}
}
