using System;
using System.IO;
using System.Linq;
using FmUtils.Extensions;
using FortProtocols;
using Xunit;

namespace Protocols.Tests
{
	/// <summary>"Config Load=PATH": the configuration goes to the device in DT blocks.</summary>
	public sealed class ConfigurationUploadTests : IDisposable
	{
		// The capability block for a 1,500-byte file, and the device's answers, CRCs written out.
		private const string CapabilityBlock = "44 54 05 00 01 DC 05 00 00 9C B7";
		/// <summary>
		/// Each answer is a DT block holding the type, the result code, and a 2-byte little-endian
		/// block number or value. For example, Block1Ok is code 00 for block 1.
		/// </summary>
		private const string Ready = "44 54 04 00 0A 00 00 00 6B EC";
		private const string NotReady = "44 54 04 00 0A 01 00 00 5B DB";
		private const string Block0Ok = "44 54 04 00 06 00 00 00 59 A3";
		private const string Block1Ok = "44 54 04 00 06 00 01 00 68 90";
		private const string Block0Mismatch = "44 54 04 00 06 01 00 00 69 94";
		private const string Block1NeedReload = "44 54 04 00 06 02 01 00 08 FE";
		private const string Block0Halt = "44 54 04 00 06 03 00 00 09 FA";

		private readonly string _path = Path.GetTempFileName();
		/// <summary>
		/// Taking i % 251 keeps the bytes from repeating every 1024, so sending the wrong block's
		/// data fails AssertBlock: block 1 starts with 20, not 0.
		/// </summary>
		private readonly byte[] _file = Enumerable.Range(0, 1500).Select(i => (byte)(i % 251)).ToArray();
		private readonly Connection _connection = new Connection();

		public ConfigurationUploadTests()
		{
			File.WriteAllBytes(_path, _file);
		}

		public void Dispose()
		{
			File.Delete(_path);
		}

		private void Load()
		{
			_connection.Worker.SendCommand(new Tmsg { Message = "Config Load=" + _path });
		}

		private byte[] LastAnswer => _connection.Answers.Last();

		private void AssertBlock(byte[] block, int number)
		{
			byte[] data = _file.Skip(number * 1024).Take(1024).ToArray();
			Assert.Equal("DT", System.Text.Encoding.ASCII.GetString(block, 0, 2));
			// The length counts the type and the 2-byte block number as well: 1024 + 3 for block
			// 0.
			Assert.Equal(data.Length + 3, block.GetLittleEndianUshort(2));
			Assert.Equal(2, block[4]); // Configuration
			Assert.Equal(number, block.GetLittleEndianUshort(5));
			Assert.Equal(data, block.Skip(7).Take(data.Length).ToArray());
			Assert.Equal(block.CRC16CCITT(4, data.Length + 3), block.GetLittleEndianUshort(block.Length - 2));
			// There are nine bytes of framing, so the 476-byte last block gives a 485-byte block.
			Assert.Equal(data.Length + 9, block.Length);
		}

		[Fact]
		public void WholeFileIsUploadedBlockByBlock()
		{
			Load();
			Assert.Equal(CapabilityBlock.Replace(" ", ""), Convert.ToHexString(LastAnswer));
			// The Load command is marked sent as soon as it is taken, though the upload has only
			// begun.
			Assert.Single(_connection.Sent);

			_connection.Receive(Ready);
			AssertBlock(LastAnswer, 0);
			_connection.Receive(Block0Ok);
			AssertBlock(LastAnswer, 1);
			_connection.Receive(Block1Ok);
			// The answers are the capability question, block 0 and block 1, with nothing after the
			// last Ok.
			Assert.Equal(3, _connection.Answers.Count);
			Assert.Equal(new[] { "Configuration uploaded" }, _connection.Texts);

			// The upload has ended, so another can start.
			Load();
			Assert.Equal(4, _connection.Answers.Count);
			Assert.Equal(CapabilityBlock.Replace(" ", ""), Convert.ToHexString(LastAnswer));
		}

		[Theory]
		[InlineData(Block0Mismatch)] // the device asks for block 0 again
		[InlineData(Block1NeedReload)] // the device starts again
		public void BlockZeroIsSentAgainWhenTheDeviceAsks(string answer)
		{
			Load();
			_connection.Receive(Ready);
			_connection.Receive(answer);

			Assert.Equal(3, _connection.Answers.Count);
			AssertBlock(LastAnswer, 0);
		}

		[Theory]
		[InlineData(Block0Halt, "Configuration uploading halted by the device at block 0")]
		[InlineData(NotReady, "Configuration uploading refused by the device: NotReady")]
		public void DeviceEndsTheUpload(string answer, string text)
		{
			Load();
			// NotReady answers the capability question itself, so no Ready comes first.
			if (answer != NotReady)
				_connection.Receive(Ready);
			int sent = _connection.Answers.Count;
			_connection.Receive(answer);

			// Once the device ends the upload, no further block is sent.
			Assert.Equal(sent, _connection.Answers.Count);
			Assert.Equal(new[] { text }, _connection.Texts);
			Load();
			Assert.Equal(sent + 1, _connection.Answers.Count);
		}

		[Fact]
		public void BlockWithAWrongCrcIsDropped()
		{
			Load();
			// The CRC is off by one, so the answer is dropped and no block 0 follows.
			_connection.Receive(Ready.Replace("6B EC", "6B ED"));

			Assert.Single(_connection.Answers);
		}

		[Fact]
		public void CancelledUploadSendsNothingMore()
		{
			Load();
			_connection.Receive(Ready);
			_connection.Worker.SendCommand(new Tmsg { Message = "Config Load Cancel" });
			_connection.Receive(Block0Ok);

			// Only the capability question and block 0 are sent; the Ok after the cancel sends no
			// block 1.
			Assert.Equal(2, _connection.Answers.Count);
			Assert.Equal(new[] { "Configuration uploading canceled" }, _connection.Texts);
		}

		[Fact]
		public void SecondUploadIsRefusedWhileOneIsInProgress()
		{
			Load();
			Load();

			Assert.Single(_connection.Answers);
			Assert.Equal(new[] { "Uploading in progress. Команда отклонена" }, _connection.Texts);
			// The refused command is still marked sent.
			Assert.Equal(2, _connection.Sent.Count);
		}

		[Fact]
		public void MissingFileIsReported()
		{
			_connection.Worker.SendCommand(new Tmsg { Message = "Config Load=" + _path + ".missing" });

			Assert.Empty(_connection.Answers);
			Assert.Equal(new[] { "Config file not found" }, _connection.Texts);
		}

		[Theory]
		[InlineData("44 54 02 00 0B 01 D4 D1", "Notification: ConfigurationUploadOk")]
		[InlineData("44 54 06 00 0D 02 05 00 07 00 02 21", "Configuration status: Uploaded, 5, 7")]
		[InlineData("44 54 04 00 07 00 03 00 BE 80", "Firmware: Ok, block 3")]
		[InlineData("44 54 04 00 08 03 00 00 53 58", "Command: Halt, block 0")]
		public void DeviceReportIsToldToTheUser(string block, string text)
		{
			// Reports are told to the user even with no upload in progress, and they are never
			// answered.
			_connection.Receive(block);

			Assert.Equal(new[] { text }, _connection.Texts);
			Assert.Empty(_connection.Answers);
		}
	}
}
