// Stand-in for the telematics server's plug-in SDK (FortProtocols): Tworker, MTInfo and Tmsg, with the
// members that the plug-in uses. The server itself is not rebuilt: what it would do with the worker's
// calls (send answers to the device, store records, show text, photos and log lines, mark commands
// sent) is raised here as events, which the start program and the tests watch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FortProtocols
{
	public abstract class Tworker
	{
		static Tworker()
		{
			// The server's runtime gives its plug-ins the windows-1251 code page.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public string Name;
		public bool CanChangeProto;
		public bool ProtocolUseConfirm;

		/// <summary>IMEI of the connection's device, set by the server from checkProtocol.</summary>
		public string IMEI;

		/// <summary>Device password, set by the server, that commands carry.</summary>
		public string pass;

		public event Action<byte[]> AnswerSent;
		public event Action<MTInfo> RecordStored;
		public event Action<string> TextReceived;
		public event Action<Tmsg> CommandSent;
		public event Action<DateTime, string, int> PhotoStarted;
		public event Action<byte[], int> PhotoAppended;
		public event Action<string> Logged;

		public abstract Tworker getNew();
		public abstract byte[] getMessage(List<MTInfo> pakets);
		public abstract bool checkMessageAnswer(byte[] data, int len);
		public abstract bool checkProtocol(byte[] data, int len, out string _IMEI);
		public abstract int ProcessData(byte[] data, int len);
		public abstract bool SendCommand(Tmsg command);
		public abstract bool CancelCommand();
		public abstract bool CanSendCommand();

		public void ToLog(string text)
		{
			Logged?.Invoke(text);
		}

		public void ToLog(string text, Exception e)
		{
			Logged?.Invoke(text + ": " + e.Message);
		}

		/// <summary>Stores a record; the server stores no missing one.</summary>
		public void ToDB(MTInfo info)
		{
			if (info != null)
				RecordStored?.Invoke(info);
		}

		public void RecivedText(string text)
		{
			TextReceived?.Invoke(text);
		}

		public void SendAnswer(byte[] data)
		{
			AnswerSent?.Invoke(data);
		}

		public void KomSended(Tmsg command)
		{
			CommandSent?.Invoke(command);
		}

		public void ToNewPhoto(DateTime date, string text, int type)
		{
			PhotoStarted?.Invoke(date, text, type);
		}

		public void ToAppendPhoto(byte[] data, int offset, int length, int number)
		{
			PhotoAppended?.Invoke(data.Skip(offset).Take(length).ToArray(), number);
		}
	}

	/// <summary>One record of a device: its times and its named sensors.</summary>
	public class MTInfo
	{
		public string IMEI;
		public DateTime MTDate;
		public DateTime SRVDate;

		/// <summary>Every sensor by name: a double, a ulong or a string.</summary>
		public readonly Dictionary<string, object> Sensors = new Dictionary<string, object>();

		public void addSensor(string name, double value)
		{
			Sensors[name] = value;
		}

		public void addSensor(string name, string value)
		{
			Sensors[name] = value;
		}

		public void addSensorUInt64(string name, ulong value)
		{
			Sensors[name] = value;
		}

		/// <summary>The sensor's number, or NaN when the record has no such number.</summary>
		public double getSensorValue(string name)
		{
			if (Sensors.TryGetValue(name, out object value) && !(value is string))
				return Convert.ToDouble(value);
			return double.NaN;
		}
	}

	/// <summary>A command for the device.</summary>
	public class Tmsg
	{
		public string Message;
	}
}
