using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FmUtils;
using FortProtocols;
using Protocols;
using Xunit;

namespace Protocols.Tests
{
	/// <summary>
	/// One device connection as the server joins it: a worker from getNew(), checkProtocol on the
	/// first data, then ProcessData; what the worker hands the server is collected.
	/// </summary>
	internal sealed class Connection
	{
		public const string Imei = "351234567890123";

		/// <summary>Section 0x1F with the record time 13.12.2026 21:05:30.</summary>
		public const string DateSection = "1F 07 16 13 12 26 21 05 30 ";

		public readonly Tworker Worker = new Protocol().getNew();
		public readonly List<byte[]> Answers = new List<byte[]>();
		public readonly List<MTInfo> Records = new List<MTInfo>();
		public readonly List<string> Texts = new List<string>();
		public readonly List<string> Sent = new List<string>();
		public readonly List<string> Log = new List<string>();
		private bool _first = true;

		public Connection()
		{
			Worker.AnswerSent += Answers.Add;
			Worker.RecordStored += Records.Add;
			Worker.TextReceived += Texts.Add;
			Worker.CommandSent += command => Sent.Add(command.Message);
			Worker.Logged += Log.Add;
		}

		public void Receive(string hex)
		{
			Receive(Convert.FromHexString(hex.Replace(" ", "")));
		}

		public void Receive(byte[] data)
		{
			if (_first && Worker.checkProtocol(data, data.Length, out string imei))
				Worker.IMEI = imei;
			_first = false;
			Worker.ProcessData(data, data.Length);
		}

		public string AnswersHex => string.Join(" | ", Answers.Select(Convert.ToHexString));

		/// <summary>
		/// A v3.2 packet: header 0x5D carries the IMEI, 0x5A does not; the CRC is computed.
		/// </summary>
		public static string Packet(byte number, string sections, byte header = 0x5D)
		{
			string imei = header == 0x5D || header == 0x5E ? "0" + Imei : "";
			byte[] body = Convert.FromHexString((header.ToString("X2") + imei + sections).Replace(" ", ""));
			byte[] packet = new byte[body.Length + 8];
			packet[0] = 0xDA;
			packet[1] = 0x04;
			packet[2] = 0x0B;
			packet[3] = (byte)(packet.Length >> 8);
			packet[4] = (byte)packet.Length;
			body.CopyTo(packet, 5);
			ushort crc = CRC.CRC_16(packet, 0, packet.Length - 1);
			packet[packet.Length - 3] = (byte)crc;
			packet[packet.Length - 2] = (byte)(crc >> 8);
			packet[packet.Length - 1] = number;
			return Convert.ToHexString(packet);
		}

		/// <summary>
		/// expected: "name=value" pairs separated by spaces; numbers compare to 3 decimals.
		/// </summary>
		public static void AssertSensors(MTInfo record, string expected)
		{
			foreach (string pair in expected.Split(' ', StringSplitOptions.RemoveEmptyEntries))
			{
				string[] parts = pair.Split('=');
				Assert.True(record.Sensors.ContainsKey(parts[0]), "missing " + parts[0]);
				if (double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
					Assert.Equal(FormattableString.Invariant($"{parts[0]}={number:0.###}"),
								 FormattableString.Invariant($"{parts[0]}={record.getSensorValue(parts[0]):0.###}"));
				else
					Assert.Equal(parts[1], record.Sensors[parts[0]]);
			}
		}
	}
}
