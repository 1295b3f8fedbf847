/*
 * Tests the protocol plug-in by feeding bytes to a fresh Connection through Receive. Each test
 * then checks what came out: the Worker's IMEI, the decoded MTInfo records, the hex answers, the
 * passed-on texts and the sent commands. Commands queued on the Worker go out with the next
 * answer. Photo sections raise the PhotoStarted and PhotoAppended events. A forwarding worker's
 * getMessage output is decoded by a new Connection, and the answer it gets back is checked with
 * checkMessageAnswer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FortProtocols;
using Xunit;

namespace Protocols.Tests
{
	/// <summary>One test a job, through the plug-in as the server joins it.</summary>
	public class ProtocolTests
	{
		/// <summary>
		/// Shared by several tests; the checksum test builds its corrupt copy by text replacement,
		/// so the substring "19 B4 01" must stay in this constant.
		/// </summary>
		private const string V32Packet =
			"DA 04 0B 00 1E 5D 03 51 23 45 67 89 01 23 1F 07 16 13 12 26 21 05 30 2F 02 23 E8 19 B4 01";

		[Fact]
		public void V32PacketIsRecognisedDecodedAndAnswered()
		{
			var connection = new Connection();
			connection.Receive(V32Packet);

			Assert.Equal(Connection.Imei, connection.Worker.IMEI);
			MTInfo record = Assert.Single(connection.Records);
			Assert.Equal(Connection.Imei, record.IMEI);
			Assert.Equal(new DateTime(2026, 12, 13, 21, 5, 30), record.MTDate);
			Connection.AssertSensors(record, "bb=0 gps_state=3 sat=8");
			Assert.Equal("2301", connection.AnswersHex);
		}

		[Fact]
		public void V30PacketWithAa55TrailerIsDecodedAndAnswered()
		{
			var connection = new Connection();
			// This packet differs from V32Packet in its second byte and its closing bytes; the
			// assertions expect no bb sensor and the answer 2307 rather than 2301.
			connection.Receive("DA 02 0B 00 1E 5D 03 51 23 45 67 89 01 23 1F 07 16 13 12 26 21 05 30 2F 02 23 E8 AA 55 07");

			Assert.Equal(Connection.Imei, connection.Worker.IMEI);
			MTInfo record = Assert.Single(connection.Records);
			Assert.Equal(new DateTime(2026, 12, 13, 21, 5, 30), record.MTDate);
			Connection.AssertSensors(record, "gps_state=3 sat=8");
			Assert.Equal("2307", connection.AnswersHex);
		}

		[Fact]
		public void CrcMismatchIsAnsweredNegativelyAndDropped()
		{
			var connection = new Connection();
			// If the replaced substring were absent, Replace would return the packet unchanged and
			// the test would fail on the record count, not silently pass.
			connection.Receive(V32Packet.Replace("19 B4 01", "19 4B 01"));

			Assert.Empty(connection.Records);
			Assert.Equal("2121", connection.AnswersHex);
		}

		[Fact]
		public void DeviceTextReplyIsPassedOn()
		{
			var connection = new Connection();
			// Only the part between '$' and the closing '#' is expected as text, so "CMD@01$OUTPUT
			// 1 OK#" yields "OUTPUT 1 OK".
			connection.Receive(Encoding.ASCII.GetBytes("CMD@01$OUTPUT 1 OK#"));

			Assert.Equal(new[] { "OUTPUT 1 OK" }, connection.Texts);
		}

		[Fact]
		public void CommandTravelsOnTheNextAnswerWithThePassword()
		{
			var connection = new Connection();
			connection.Worker.pass = "1234";
			connection.Worker.SendCommand(new Tmsg { Message = "OUTPUT 1" });
			// While a command waits for the next answer, a further one cannot be queued.
			Assert.False(connection.Worker.CanSendCommand());

			connection.Receive(V32Packet);
			// The command frame is '#', byte 1, "CMD@", a two-digit counter starting at 00, '$',
			// the text, '#', the password and a NUL; sending clears the wait.
			Assert.Equal("#\u0001CMD@00$OUTPUT 1#1234\0", Encoding.ASCII.GetString(connection.Answers[0]));
			Assert.Equal(new[] { "OUTPUT 1" }, connection.Sent);
			Assert.True(connection.Worker.CanSendCommand());

			// A command that has its own '#' goes as it stands; the counter has moved on.
			connection.Worker.SendCommand(new Tmsg { Message = "SET#9" });
			connection.Receive(V32Packet);
			// The password is still set but is not appended here.
			Assert.Equal("#\u0001CMD@01$SET#9\0", Encoding.ASCII.GetString(connection.Answers[1]));

			connection.Worker.SendCommand(new Tmsg { Message = "OUTPUT 0" });
			// Cancelling removes the queued command, so the next answer is the plain 2301
			// acknowledgement.
			Assert.True(connection.Worker.CancelCommand());
			Assert.True(connection.Worker.CanSendCommand());
			connection.Receive(V32Packet);
			Assert.Equal("2301", Convert.ToHexString(connection.Answers[2]));
		}

		[Fact]
		public void PhotoSectionStartsAPhotoAndAppendsItsPart()
		{
			var connection = new Connection();
			var started = new List<string>();
			var parts = new List<string>();
			connection.Worker.PhotoStarted += (date, text, type) => started.Add($"{date:yyyy-MM-dd HH:mm:ss} {text} {type}");
			connection.Worker.PhotoAppended += (data, number) => parts.Add($"{Convert.ToHexString(data)} {number}");

			// The expected event values are a date, the text OK, type 1 and a single part numbered
			// 0 carrying FFD8FFD9.
			connection.Receive(Connection.Packet(1, Connection.DateSection +
				"6F 17 12 4F 4B 24 01 00 00 00 34 00 00 00 00 44 80 A9 5E 65 50 FF D8 FF D9"));

			Assert.Equal(new[] { "2023-11-23 01:23:12 OK 1" }, started);
			Assert.Equal(new[] { "FFD8FFD9 0" }, parts);
			// A packet with a photo section still produces its position record.
			Assert.Single(connection.Records);
		}

		[Fact]
		public void ForwardedRecordsAreDecodedByAnotherWorkerWhichConfirmsThem()
		{
			Tworker forwarder = new Protocol().getNew();
			var fix = new MTInfo { IMEI = Connection.Imei, MTDate = new DateTime(2026, 12, 13, 21, 5, 30) };
			foreach (var sensor in new Dictionary<string, double>
			{
				["sat"] = 8, ["lat"] = 55.5, ["lon"] = -37.25, ["speed"] = 72.4, ["angle"] = 90, ["alt"] = 150,
				["vissat"] = 9, ["dist"] = 12.5, ["state"] = 300, ["act"] = 2, ["extpwr"] = 12.34, ["intpwr"] = 4.1,
				["wifi"] = 3, ["di"] = 1, ["di1"] = 1, ["di16"] = 1, ["ai1"] = 5.5, ["therm2"] = 21,
				["cnt1"] = 70000, ["rfid3"] = 4660, ["lls2"] = 1000, ["caseopen"] = 0, ["do"] = 1, ["do1"] = 1, ["do16"] = 1,
			})
				fix.addSensor(sensor.Key, sensor.Value);
			var noFix = new MTInfo { IMEI = Connection.Imei, MTDate = new DateTime(2026, 12, 13, 21, 6, 0) };
			noFix.addSensor("gsm", 100);

			var receiver = new Connection();
			receiver.Receive(forwarder.getMessage(new List<MTInfo> { fix, noFix }));

			Assert.Equal(2, receiver.Records.Count);
			Assert.Equal(fix.MTDate, receiver.Records[0].MTDate);
			// The sensor names do not round-trip unchanged. di1 and di16 come back with di2=0
			// between them, do likewise, rfid3 returns as rfid1, and bb=0 is added.
			Connection.AssertSensors(receiver.Records[0],
				"bb=0 sat=8 lat=55.5 lon=-37.25 speed=72.4 angle=90 alt=150 vissat=9 dist=12.5 state=300 act=2 " +
				"extpwr=12.34 intpwr=4.1 wifi=3 di1=1 di2=0 di16=1 ai1=5.5 therm2=21 cnt1=70000 rfid1=4660 lls2=1000 " +
				"caseopen=0 do1=1 do2=0 do16=1");
			Assert.Equal(Connection.Imei, receiver.Records[1].IMEI);
			Assert.Equal(noFix.MTDate, receiver.Records[1].MTDate);
			// A record without coordinates comes back with gps_state=1 and sat=0 added to its gsm
			// value.
			Connection.AssertSensors(receiver.Records[1], "bb=0 gps_state=1 gsm=100 sat=0");

			byte[] answer = Assert.Single(receiver.Answers);
			Assert.True(forwarder.checkMessageAnswer(answer, answer.Length));
			// The receiver's answer confirms the forwarded batch, while the two bytes 0x23, 0 are
			// rejected.
			Assert.False(forwarder.checkMessageAnswer(new byte[] { 0x23, 0 }, 2));
		}
	}
}
