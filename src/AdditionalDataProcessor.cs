using System;
using System.IO;
using System.Linq;
using FortProtocols;
using Protocols.MessageProtocol;

namespace Protocols
{
	/// <summary>
	/// Uploads a configuration file to the device in DT blocks, and tells the user what the device
	/// reports of its uploads.
	/// </summary>
	internal class AdditionalDataProcessor
	{
		// A Configuration block's payload (type, block number and data) must fit the 2-byte length field.
		private const int ConfigurationBlockSize = 1024;

		private readonly Tworker _worker;
		private byte[] _configuration;

		public AdditionalDataProcessor(Tworker worker)
		{
			_worker = worker;
		}

		public bool UploadingInProgress { get; private set; }

		/// <summary>
		/// Asks the device whether it can take a file of this size; its answer starts the blocks.
		/// </summary>
		public void UploadConfiguration(string path)
		{
			_configuration = File.ReadAllBytes(path);
			UploadingInProgress = true;
			_worker.SendAnswer(AdditionalDataBlock.Create(AdditionDataBlockType.DataTransferCapability,
														  BitConverter.GetBytes(_configuration.Length)));
		}

		/// <summary>
		/// Confirmations that come after it send nothing.
		/// </summary>
		public void CancelUploadConfiguration()
		{
			UploadingInProgress = false;
		}

		public void ConfirmDataTransferCapability(DataTransferCapabilityResultCode code, ushort value)
		{
			if (!UploadingInProgress)
				return;
			if (code == DataTransferCapabilityResultCode.Ready)
				SendConfigurationBlock(0);
			else
				EndUpload($"Configuration uploading refused by the device: {code}");
		}

		public void ConfirmConfiguration(UploadingResultCode code, ushort blockNumber)
		{
			if (!UploadingInProgress)
				return;
			switch (code)
			{
				case UploadingResultCode.Ok:
					if ((blockNumber + 1) * ConfigurationBlockSize < _configuration.Length)
						SendConfigurationBlock(blockNumber + 1);
					else
						EndUpload("Configuration uploaded");
					break;
				case UploadingResultCode.MismatchBlockNumber:
					// The device names the block it waits for.
					SendConfigurationBlock(blockNumber);
					break;
				case UploadingResultCode.NeedReload:
					SendConfigurationBlock(0);
					break;
				case UploadingResultCode.Halt:
					EndUpload($"Configuration uploading halted by the device at block {blockNumber}");
					break;
			}
		}

		public void ConfirmFirmware(UploadingResultCode code, ushort blockNumber)
		{
			_worker.RecivedText($"Firmware: {code}, block {blockNumber}");
		}

		public void ConfirmCommand(UploadingResultCode code, ushort blockNumber)
		{
			_worker.RecivedText($"Command: {code}, block {blockNumber}");
		}

		public void Notification(NotificationCode code)
		{
			_worker.RecivedText($"Notification: {code}");
		}

		public void StatusUploadingConfiguration(StatusUploadingConfigurationCode code, ushort first, ushort second)
		{
			_worker.RecivedText($"Configuration status: {code}, {first}, {second}");
		}

		/// <summary>
		/// Payload: the type, the block number (2 bytes little-endian), the block's bytes.
		/// </summary>
		private void SendConfigurationBlock(int blockNumber)
		{
			byte[] body = BitConverter.GetBytes((ushort)blockNumber)
				.Concat(_configuration.Skip(blockNumber * ConfigurationBlockSize).Take(ConfigurationBlockSize))
				.ToArray();
			_worker.SendAnswer(AdditionalDataBlock.Create(AdditionDataBlockType.Configuration, body));
		}

		private void EndUpload(string text)
		{
			UploadingInProgress = false;
			_worker.RecivedText(text);
		}
	}
}
