/*
 * Queries the machine's screens, audio endpoints and capture devices, and drives an external
 * encoder executable kept in an encoder folder under the current directory. Screen data comes from
 * Windows Forms plus GDI device caps for scaling, audio data comes from Core Audio via NAudio, and
 * capture device names come from parsing the encoder's stderr listing. Both encoder launchers
 * first kill every encoder process this user can reach, so starting one ends any earlier run. The
 * cancellable launcher streams each stderr line to a BackgroundWorker as progress and reports its
 * outcome as a status string instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Monitor.Common.Models;
using NAudio.CoreAudioApi;

using File = System.IO.File;

namespace Monitor.Client
{
	public static class Utilities
	{
		[DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

		[DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr CreateDC(string lpszDriver, string lpszDevice,
			string lpszOutput, IntPtr lpInitData);

		[DllImport("gdi32.dll")]
		private static extern bool DeleteDC(IntPtr hdc);

		/// <summary>
		/// These are index values for GetDeviceCaps: VERTRES is the logical (scaled) height and
		/// DESKTOPVERTRES is the physical height, so their ratio gives the display scaling.
		/// </summary>
		public enum DeviceCap
		{
			VERTRES = 10,
			DESKTOPVERTRES = 117
		}

		public static List<VideoDevice> GetVideoDevices()
		{
			List<VideoDevice> devices = new List<VideoDevice>();
			// Display numbers start at 1 and follow Screen.AllScreens order, giving DISPLAY1,
			// DISPLAY2 and so on.
			int i = 1;
			// First throws if no screen is marked primary, and that happens before the try block.
			var primaryScreen = Screen.AllScreens.First(x => x.Primary);
			foreach (Screen screen in Screen.AllScreens)
			{
				try
				{
					var videoDevice = new VideoDevice
					{
						DisplayName = $"DISPLAY{i}",
						Bounds = screen.Bounds.ToString(),
						Type = screen.GetType().ToString(),
						WorkingArea = screen.WorkingArea.ToString(),
						IsPrimarySceeen = screen.Primary,
						Scale = GetDisplayScalingFactor(screen.DeviceName),
						ScaledResolutionX = screen.Bounds.Width,
						ScaledResolutionY = screen.Bounds.Height,
						ScaledOffsetX = screen.WorkingArea.X,
						OffsetY = screen.WorkingArea.Y
					};

					i++;

					//Calc to the offset for ffmpeg gdigrab
					if (primaryScreen.WorkingArea.X > 0)
					{
						// For example, a working area at X 60 and width 1860 on a 1920-wide screen
						// gives 60 - (1920 - 1860) = 0, which cancels a left-docked taskbar's
						// shift.
						videoDevice.ScaledOffsetX = videoDevice.ScaledOffsetX - (screen.Bounds.Width - screen.WorkingArea.Width);
					}
					if (primaryScreen.WorkingArea.Y > 0)
					{
						// OffsetY starts as WorkingArea.Y, so subtracting it leaves 0 whenever the
						// primary working area starts below the top.
						videoDevice.OffsetY = videoDevice.OffsetY - screen.WorkingArea.Y;
					}

					devices.Add(videoDevice);
				}
				catch (Exception e)
				{
					// Any failure becomes a CaptureDeviceException whose message embeds the
					// original exception's text; the original is not attached as the inner
					// exception.
					throw new CaptureDeviceException($"Error getting video device {e}");
				}
			}
			return devices;
		}

		/// <summary>
		/// Takes the ratio of physical to logical height for the desktop DC; for example, 1350 /
		/// 1080 = 1.25.
		/// </summary>
		static float GetScalingFactorForPrimary()
		{
			IntPtr desktopDc = Graphics.FromHwnd(IntPtr.Zero).GetHdc();
			int LogicalScreenHeight = GetDeviceCaps(desktopDc, (int)DeviceCap.VERTRES);
			int PhysicalScreenHeight = GetDeviceCaps(desktopDc, (int)DeviceCap.DESKTOPVERTRES);
			float ScreenScalingFactor = (float)PhysicalScreenHeight / LogicalScreenHeight;
			return ScreenScalingFactor; // 1.25 = 125%
		}

		private static float GetDisplayScalingFactor(string displayDeviceName)
		{
			// Opens a DC for the named display so that the caps describe that monitor rather than
			// the primary one; the DC is deleted before the division.
			IntPtr desktopDc = CreateDC(displayDeviceName, null, null, IntPtr.Zero);

			int LogicalScreenHeight = GetDeviceCaps(desktopDc, (int)DeviceCap.VERTRES);
			int PhysicalScreenHeight = GetDeviceCaps(desktopDc, (int)DeviceCap.DESKTOPVERTRES);
			DeleteDC(desktopDc);
			float ScreenScalingFactor = (float)PhysicalScreenHeight / LogicalScreenHeight;
			// 0 / 0 yields NaN when both caps read 0, and that case falls back to 1.0, meaning no
			// scaling.
			if (!float.IsNaN(ScreenScalingFactor))
			{
				return ScreenScalingFactor; // 1.25 = 125%
			}
			else
			{
				return 1.0f;
			}
		}

		/// <summary>
		/// Lists every active capture and render endpoint and flags which ones match the default
		/// communications capture device and the default console and multimedia render devices.
		/// </summary>
		public static List<AudioDevice> GetAudioDevices()
		{
			var audioDevices = new List<AudioDevice>();

			using var enumerator = new MMDeviceEnumerator();

			// The defaults are fetched first, so a missing default endpoint throws here; any throw
			// inside this block surfaces as NoAudioDevicesException.
			try
			{
				using MMDevice defaultCommunicationsDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
				using MMDevice consoleDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
				using MMDevice multimediaDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

				foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active))
				{
					audioDevices.Add(new AudioDevice
					{
						Id = device.ID,
						DisplayName = device.DeviceFriendlyName,
						DataFlow = device.DataFlow.ToString(),
						IsDefaultCommunicationsDevice = device.ID == defaultCommunicationsDevice.ID,
						IsDefaultConsoleDevice = device.ID == consoleDevice.ID,
						IsDefaultMultimediaDevice = device.ID == multimediaDevice.ID
					});
					// Each enumerated device is disposed right after its fields are copied into
					// the AudioDevice.
					device.Dispose();
				}
			}
			catch (Exception)
			{
				throw new NoAudioDevicesException();
			}

			// DataFlow strings are compared in lowercase, so the list needs at least one Render
			// entry and one Capture entry, or the same exception is thrown.
			if (audioDevices.Count == 0 || audioDevices.Where(x => x.DataFlow.ToLower() == "render").ToList().Count == 0 || audioDevices.Where(x => x.DataFlow.ToLower() == "capture").ToList().Count == 0)
			{
				throw new NoAudioDevicesException();
			}

			return audioDevices;
		}


		/// <summary>
		/// Runs the encoder's device listing and parses its stderr into DshowDevice entries.
		/// </summary>
		public static List<DshowDevice> GetDshowDevices()
		{
			using var reader = StartEncoderProcess(new string[] { "-list_devices true", "-f dshow", "-i dummy" });

			string line;
			var dshowDevices = new List<DshowDevice>();
			// The type starts as video and switches to audio for good once a line ends with
			// (audio), so every later device keeps the audio type.
			int deviceTypeId = 1;
			string deviceType = "video";
			while ((line = reader.ReadLine()) != null)
			{
				Console.WriteLine(line);
				if (line.StartsWith("[dshow"))
				{
					if (line.EndsWith("(audio)"))
					{
						deviceTypeId = 2;
						deviceType = "audio";
					}

					// Takes the first double-quoted text on the line; a line without quotes gives
					// an empty string and is skipped.
					var deviceName = Regex.Match(line, "\"([^\"]*)\"").Groups[1].Value;
					if (deviceName != string.Empty)
					{
						// Strips every occurrence of the single character in the pattern from the
						// name.
						if (Regex.Match(deviceName, @"[Â]").Success)
						{
							deviceName = Regex.Replace(deviceName, "[Â]", string.Empty);
						}
						// Names containing CAM become camera entries with type 3, unless they also
						// contain MICROPHONE, in which case they keep the current video or audio
						// type.
						if (deviceName.ToUpper().Contains("CAM"))
						{
							if (deviceName.ToUpper().Contains("MICROPHONE"))
							{
								dshowDevices.Add(new DshowDevice
								{
									DeviceTypeId = deviceTypeId,
									DeviceType = deviceType,
									DeviceName = deviceName
								});
							}
							else
							{
								dshowDevices.Add(new DshowDevice
								{
									DeviceTypeId = 3,
									DeviceType = "camera",
									DeviceName = deviceName
								});
							}
						}
						else
						{
							dshowDevices.Add(new DshowDevice
							{
								DeviceTypeId = deviceTypeId,
								DeviceType = deviceType,
								DeviceName = deviceName
							});
						}
					}
				}
			}

			// Entries whose names contain @ are dropped once parsing ends.
			dshowDevices.RemoveAll(device => device.DeviceName.Contains("@"));
			return dshowDevices;
		}


		/// <summary>
		/// Re-encodes the string's UTF-8 bytes into ISO-8859-1; characters outside that set are
		/// replaced by the encoding's fallback.
		/// </summary>
		private static string Convert(string unicodestring)
		{
			var iso = Encoding.GetEncoding("ISO-8859-1");
			var utf8 = Encoding.UTF8;

			byte[] utfBytes = utf8.GetBytes(unicodestring);
			byte[] isoBytes = Encoding.Convert(utf8, iso, utfBytes);
			string msg = iso.GetString(isoBytes);
			return msg;
		}

		/// <summary>
		/// This launcher is cancellable and meant to run inside a BackgroundWorker; it relays each
		/// stderr line and returns a status string, turning exceptions into an Error: string
		/// instead of throwing.
		/// </summary>
		public static string StartEncoderProcess(string streamCommand, BackgroundWorker worker, DoWorkEventArgs e)
		{
			try
			{
				//Kill any existing instances of ffmpeg
				KillEncoderProcesses();

				var input = new string[] { streamCommand };

				var process = new Process();
				process.StartInfo.FileName = GetEncoderPath();

				var stringBuilder = new StringBuilder();
				foreach (var arg in input)
				{
					// Each argument gets a leading space, so the argument string begins with a
					// space.
					stringBuilder.Append($" {arg}");
				}
				process.StartInfo.Arguments = stringBuilder.ToString();
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.RedirectStandardError = true;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardInput = true;

				if (process.Start())
				{
					var streamReader = process.StandardError;
					string line;
					while ((line = streamReader.ReadLine()) != null)
					{
						// Cancellation is checked only between stderr lines, so it takes effect
						// the next time the encoder writes.
						if (worker.CancellationPending)
						{
							e.Cancel = true;
							process.Kill();
							process.Close();
							worker.Dispose();
							worker = null;
							GC.Collect();
							return "Process Complete";
						}
						else
						{
							// The progress value is always 10, and the line itself travels as
							// UserState.
							worker.ReportProgress(10, line);
						}
					}
					process.Close();
					// Reaching the end of stderr means the encoder exited on its own; unless
					// Cancel was already set, this is reported as Process Failed.
					return e.Cancel ? "Process Complete" : "Process Failed";
				}
				else
				{
					return "Error Starting Stream Process";
				}
			}
			catch (Exception ex)
			{
				return $"Error: {ex}";
			}
		}

		/// <summary>
		/// Kills every process named ixrivex_encoder the user can reach; one that fails is skipped
		/// silently and the loop goes on to the rest.
		/// </summary>
		public static void KillEncoderProcesses()
		{
			var list = Process.GetProcesses();
			foreach (var p in list)
			{
				try
				{
					if (p.ProcessName == "ixrivex_encoder")
					{
						p.Kill();
					}
				}
				catch (Exception)
				{

				}
			}
		}

		/// <summary>
		/// The first item is true when encoder processes are still running after the attempt to
		/// kill them all, and the string says which case applied.
		/// </summary>
		public static (bool, string) IsEncoderRunning()
		{
			var processes = Process.GetProcesses().Where(p => p.ProcessName == "ixrivex_encoder").ToList();
			if (processes.Count > 0)
			{
				var countKilled = 0;

				//Go and try and kill them
				foreach (var p in processes)
				{
					try
					{
						p.Kill();
						countKilled++;
					}
					catch (Exception)
					{
						//do nothing. Some processes may be running as another user
					}
				}

				// For example, if three are found and two are killed, a fresh process list still
				// shows one, so the result is (true, ...).
				if (countKilled > 0)
				{
					//Check to see if we killed all of them
					if (Process.GetProcesses().Where(p => p.ProcessName == "ixrivex_encoder").FirstOrDefault() != null)
					{
						//means we couldnt kill all of them because they may be running as another user
						return (true, $"Killed some user processes but there are still encoder processes running");
					}
					else
					{
						return (false, $"Killed all the processes running for this user so its okay to start another session");
					}
				}
				else
				{
					//no ffmpeg processes that we could kill
					return (true, $"Processes running and non were killable by the current user");
				}
			}
			else
			{
				//no running processes
				return (false, "No processes running");
			}
		}

		/// <summary>
		/// The path depends on the working directory, not on the executable's location.
		/// </summary>
		private static string GetEncoderPath()
		{
			return Environment.CurrentDirectory + $"\\encoder\\ixrivex_encoder.exe";
		}

		public static bool IsEncoderPresent()
		{
			return File.Exists($"{Environment.CurrentDirectory}\\encoder\\ixrivex_encoder.exe");
		}

		/// <summary>
		/// This is the listing variant: it kills earlier encoder runs, starts a new one with stderr
		/// redirected and returns a UTF-8 reader over that stderr, or null if the start fails.
		/// </summary>
		private static StreamReader? StartEncoderProcess(string[] input)
		{
			//Kill any existing instances of ffmpeg
			KillEncoderProcesses();

			var p = new Process();
			p.StartInfo.FileName = GetEncoderPath();
			var sb = new StringBuilder();
			foreach (var arg in input)
			{
				sb.Append($" {arg}");
			}
			p.StartInfo.Arguments = sb.ToString();
			p.StartInfo.RedirectStandardError = true;
			p.StartInfo.UseShellExecute = false;
			p.StartInfo.CreateNoWindow = true;

			if (p.Start())
			{
				var streamReader = new StreamReader(p.StandardError.BaseStream, Encoding.UTF8);
				p.Close();
				return streamReader;
			}
			else
			{
				Console.WriteLine("Error starting");
				return null;
			}
		}
	}
}
