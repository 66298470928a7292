/*
 * Defines the two exceptions that the client's device queries throw: one when the audio endpoints
 * fall short, and one when reading screen details fails. Each offers a default message, a
 * message-only form and a message-with-inner-exception form.
 */
using System;

namespace Monitor.Client
{
	[Serializable]
	public class NoAudioDevicesException : Exception
	{
		/// <summary>
		/// The parameterless form supplies the fixed default text that GetAudioDevices relies on.
		/// </summary>
		public NoAudioDevicesException()
			: base("At least 1 capture and 1 render device is needed")
		{
		}

		public NoAudioDevicesException(string message)
			: base(message)
		{
		}

		public NoAudioDevicesException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	[Serializable]
	public class CaptureDeviceException : Exception
	{
		public CaptureDeviceException()
			: base("Error getting capture devices")
		{
		}

		public CaptureDeviceException(string message)
			: base(message)
		{
		}

		public CaptureDeviceException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
