using System;
using System.Linq;
using Xunit;

namespace Protocols.Tests
{
	/// <summary>The rules that decoding rests on: the sections, split packets, batched answers.</summary>
	public class DecodingTests
	{
		[Theory]
		[InlineData("1F 0E 21 31 07 42 2C 01 52 04 10 62 12 34 71 05",
			"caseopen=1 di102=1 state=7 act=300 intpwr=4.1 extpwr=12.34 di101=1 sat=0")]
		[InlineData("2F 20 23 32 41 00 55 30 15 00 11 37 15 00 00 07 24 18 05 04 4C 51 0C A1 0F 60 00 00 48 41 71 05 C9 E7",
			"gps_state=3 gps_source=2 lat=55.5025 lon=-137.25 speed=72.4 angle=180.5 alt=100 hdop=1.2 pdop=1.5 dist=12.5 can99=5 vissat=9 sat=7")]
		[InlineData("3F 10 14 22 00 00 31 C4 CF 48 FA 00 01 00 2C 01 39 30",
			"net=1 wifi=-60 gsm=48.387 mcc=250 mnc=1 lac=300 cell=12345 cellid8=250,1,300,12345")]
		[InlineData("4F 11 12 01 80 21 02 32 F6 30 19 C1 12 34 E2 00 00 20 40",
			"di1=1 di2=0 di16=1 do1=0 do2=1 therm2=-10 therm100=25 ai1=12.34 ai2=2.5")]
		[InlineData("5F 28 11 02 2C 01 1A 02 34 12 43 E8 03 35 D0 07 51 05 61 80 72 00 00 20 40 81 F6 22 0D C3 3C 20 03 5A E8 03 00 00 FA D0 07 00",
			"cnt1=300 rfid1=4660 lls3=1000 lls1=2000 dop_di1=1 dop_di2=0 dop_di3=1 dop_do8=1 dop_ai2=2.5 therm16=-10 " +
			"can_speed=60 can_rpm=800 can_eng_temp=50 can_drt=500 can_tank1=100 can_weight1=1000")]
		[InlineData("7F 0B 04 05 35 12 FF 02 05 12 01 02 12",
			"debug_vissat_snr_5=35 debug_vissat_snr_12=-1 debug_trksat_5=1 debug_trksat_12=1 debug_bad_sat=1 debug_gps_ant_state=2 debug_hdop=1.2")]
		[InlineData("8F 13 18 C8 00 9C FF 64 00 CE FF 21 0F 33 01 02 03 42 05 00 00",
			"acc_x_max=2 acc_x_min=-1 acc_y_max=1 acc_y_min=-0.5 asi15_max=1.5 cnt_acc=1 cnt_brake=2 cnt_acc_y=3 act2=5")]
		[InlineData("AF 17 99 05 00 01 0E 52 46 3A 31 32 33 34 35 36 37 38 39 30 31 02 48 69 00",
			"act1=1 act2=1 di10=1 di11=0 di12=1 di13=0 rfid2=12345678901 sometext1=Hi rfid3=0")]
		[InlineData("CF 0A 01 07 12 E8 03 34 01 00 00 01", "can0=7 can1=1000 can3=16777217")]
		[InlineData("9F 27 05 00 06 64 00 1D 00 06 10 27 46 00 06 B8 88 94 00 07 04 A9 04 00 01 00 0B 02 48 69 98 00 05 E4 02 00 0C 03 01 02 03",
			"can359=100 can375=100 can415=30 universal_id_148_type_7=305412 can601=6 can602=13 device_msg=Hi " +
			"state10=0 state11=1 state12=2 state13=3 prespro_last_contact=1 prespro_status=2 prespro_tires_cnt=3")]
		[InlineData("DF 0B 03 01 DC 05 00 00 02 83 FF 06 5A", "freq203=1.5 therm203=-12.5 can323=90")]
		[InlineData("EF 05 81 02 64 05 C8", "di500=1 di501=0 di507=1 di508=0 di509=1 can500=10 can501=5 can502=72")]
		public void SectionIsDecoded(string section, string expected)
		{
			var connection = new Connection();
			// Every section follows DateSection, since a record without a valid time is not
			// stored.
			connection.Receive(Connection.Packet(1, Connection.DateSection + section));

			// Only the listed sensors are checked; a section may add others.
			Connection.AssertSensors(Assert.Single(connection.Records), expected);
			// An empty log means every element of the section was understood.
			Assert.Empty(connection.Log);
		}

		[Fact]
		public void UniversalSensorTextIsAlsoDeviceText()
		{
			var connection = new Connection();
			connection.Receive(Connection.Packet(1, Connection.DateSection + "9F 06 01 00 0B 02 48 69"));

			Assert.Equal(new[] { "Hi" }, connection.Texts);
		}

		[Theory]
		[InlineData("0E 02 FF FF", false)] // unknown section tag
		[InlineData("DF 04 03 0A 00 00", true)] // unknown BLE parameter
		[InlineData("9F 05 05 00 0D 00 00", true)] // unknown universal sensor type
		public void UnreadableSectionIsSkippedByItsLength(string section, bool logged)
		{
			var connection = new Connection();
			// The wifi section after the unreadable one shows that decoding resumes at the next
			// section. An unknown tag is skipped silently, but an unknown element inside a known
			// section is logged.
			connection.Receive(Connection.Packet(1, Connection.DateSection + section + "3F 02 31 05"));

			Connection.AssertSensors(Assert.Single(connection.Records), "wifi=5");
			Assert.Equal(logged, connection.Log.Any());
		}

		[Theory]
		[InlineData("1F 07 16 32 13 26 21 05 30")] // impossible date
		[InlineData("1F 02 32 07")] // element reads past its section
		[InlineData("")] // no time
		public void RecordWithoutAValidTimeIsAnsweredButNotStored(string section)
		{
			var connection = new Connection();
			// In the cases with a bad time, the bad section follows a valid DateSection, so a
			// later bad time still discards the record.
			connection.Receive(Connection.Packet(1, section.Length == 0 ? "3F 02 31 05" : Connection.DateSection + section));

			Assert.Empty(connection.Records);
			// The packet is still answered with 23 and its number, though nothing is stored.
			Assert.Equal("2301", connection.AnswersHex);
		}

		[Fact]
		public void PacketSplitAcrossTwoDeliveriesIsDecodedOnce()
		{
			byte[] packet = Convert.FromHexString(Connection.Packet(4, Connection.DateSection + "3F 02 31 05"));
			var connection = new Connection();

			// Ten bytes are fewer than the packet holds, so neither a record nor an answer comes
			// until the rest arrives.
			connection.Receive(packet.Take(10).ToArray());
			Assert.Empty(connection.Records);
			Assert.Empty(connection.Answers);

			connection.Receive(packet.Skip(10).ToArray());
			Assert.Single(connection.Records);
			Assert.Equal("2304", connection.AnswersHex);
		}

		[Theory]
		[InlineData(0x5D, 0x5A, false, "2302")] // one batch: only its last packet is answered
		[InlineData(0x5A, 0x5A, false, "2302")]
		[InlineData(0x5A, 0x5D, false, "2301 | 2302")] // a packet with the IMEI closes the open batch
		[InlineData(0x5A, 0x5B, false, "2301 | 2302")] // so does a change of bb within one delivery
		[InlineData(0x5A, 0x5B, true, "2301 | 2302")] // but not across deliveries, each answered already
		public void AnswersAreBatched(byte firstHeader, byte secondHeader, bool separately, string answers)
		{
			var connection = new Connection();
			string first = Connection.Packet(1, Connection.DateSection, firstHeader);
			string second = Connection.Packet(2, Connection.DateSection, secondHeader);
			if (separately)
			{
				connection.Receive(first);
				connection.Receive(second);
			}
			else
				connection.Receive(first + second);

			// Both records are stored whichever packets are answered.
			Assert.Equal(2, connection.Records.Count);
			Assert.Equal(answers, connection.AnswersHex);
		}
	}
}
