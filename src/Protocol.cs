/*
 * Converts between sensor records and a binary telemetry framing. getMessage turns MTInfo records
 * into packets headed 0xDA 0x04 0x0B; each packet holds tagged, length-prefixed sections, a CRC-16
 * and a running counter byte, and checkMessageAnswer accepts a reply that echoes the last counter.
 * Incoming bytes go through ProcessData, which keeps them in a DataBuffer across calls, cuts out
 * packets of the 0x02 and 0x04 variants, checks their trailer or CRC, decodes them with
 * Razbor_Fort_v3_1 and stores the resulting MTInfo with ToDB. The same loop also recognizes CMD@
 * text replies, which go to RecivedText, and DT blocks, which are routed through
 * ParseAdditionalData to an AdditionalDataProcessor. Acknowledgements are written by V3sendAnswer,
 * which attaches any command queued by SendCommand, so a queued command only leaves with an
 * acknowledgement, and the Fort3 fields carry state between packets to decide which packet numbers
 * get acknowledged.
 */
using FM.Digy;
using System;
using System.Collections.Generic;
using System.Text;
using FmUtils;
using FmUtils.Extensions;
using FortProtocols;
using System.IO;

namespace Protocols
{
	/// <summary>
	/// One instance holds the state of one connection: the outgoing counter, the queued command,
	/// the receive buffer and the Fort3 acknowledgement flags. getNew hands out a fresh instance so
	/// these are never shared between connections.
	/// </summary>
	public class Protocol : Tworker
	{

		#region Конструкторы, деструктор

		/// <summary>
		/// Sets the base-class identity and flags. It also prepares the text encoding and the
		/// helper that handles configuration uploads and DT confirmation blocks.
		/// </summary>
		public Protocol()
		{
			Name = "FORT-111";
			CanChangeProto = true;
			ProtocolUseConfirm = true;
			// windows-1251 is used both to decode CMD@ text replies in ProcessData and to encode
			// outgoing command text in V3sendAnswer.
			_fortEncoding = Encoding.GetEncoding("windows-1251");
			// The processor is given this instance; SendCommand starts and cancels uploads through
			// it, and ParseAdditionalData forwards the device's confirmations to it.
			_additionalDataProcessor = new AdditionalDataProcessor(this);
		}

		#endregion

		#region Поля и свойства

		#region Данные сообщений

		/// <summary>
		/// Counter byte appended to every packet built by getMessage. It is post-incremented per
		/// packet and wraps from 255 to 0; checkMessageAnswer compares a reply against its value
		/// minus one.
		/// </summary>
		private byte mc;
		private readonly Encoding _fortEncoding;
		private readonly AdditionalDataProcessor _additionalDataProcessor;

		/// <summary>
		/// Command waiting to be delivered. It is set by SendCommand, cleared by CancelCommand, and
		/// sent and cleared by V3sendAnswer with the next positive acknowledgement; CanSendCommand
		/// reports false while it is set.
		/// </summary>
		private Tmsg LastKom;
		/// <summary>
		/// Sequence number written as two hex digits into each outgoing CMD@ string; it wraps after
		/// 255.
		/// </summary>
		private byte Fort3cmdNum;
		/// <summary>
		/// Becomes true once a 0x04 packet with marker 0x5A, 0x5B or 0x5E has been seen, and no
		/// shown code sets it back to false. The grouped acknowledgement rules in ProcessData only
		/// run while it is true.
		/// </summary>
		private bool Fort3v40plus;
		/// <summary>
		/// True while packets without IMEI (markers 0x5A/0x5B) have arrived whose acknowledgement
		/// is still owed. It is cleared whenever an acknowledgement is sent from the grouping rules
		/// or at the end of the buffer.
		/// </summary>
		private bool Fort3NewParavoz;
		/// <summary>
		/// Whether the previous 0x04 packet carried an IMEI (marker 0x5D or 0x5E).
		/// </summary>
		private bool Fort3LastIMEI;
		/// <summary>
		/// bb flag of the previous 0x04 packet (markers 0x5B/0x5E). A change of this flag between
		/// packets triggers an acknowledgement of the earlier one.
		/// </summary>
		private bool Fort3LastBB;
		/// <summary>
		/// Counter byte of the previous 0x04 packet. The grouping rules acknowledge this number
		/// instead of the current one.
		/// </summary>
		private byte Fort3LastPaketNum;

		#endregion

		#endregion

		#region Методы

		#region Реализация абстрактных методов единого протокола взаимодействия

		/// <summary>
		/// The returned instance starts with zeroed counters, no queued command and an empty
		/// buffer, whatever state this one holds.
		/// </summary>
		public override Tworker getNew()
		{
			return new Protocol();
		}

		/// <see cref="FortProtocols.Tworker.getMessage"/>
		public override byte[] getMessage(List<MTInfo> pakets)
		{
			// All records are serialized back to back into one list. Each packet is self-contained
			// with its own header, length, CRC and counter, so the result is a concatenation of
			// complete packets.
			List<byte> message = new List<byte>();

			#region старый формат
			// The IMEI most recently written into the output. Because it starts empty on every
			// call, the first record of each call always carries the full IMEI.
			string imei = "";      // IMEI объекта
			#endregion

			// If any step for any record throws, the catch returns null for the whole call, and
			// packets already built for earlier records are discarded too.
			foreach (MTInfo mtInfo in pakets)
			{
				try
				{
					// Offset of this packet's 0xDA byte. The length field at +3/+4 and the CRC
					// range are measured from here.
					int beginPacket = message.Count;
					// Код подробностей и навигационной информации
					double sat = mtInfo.getSensorValue("sat");
					// Four or more satellites count as a fix. With a fix the time goes only into
					// the GNSS section; without one it is written into the 0x1F section as well. A
					// NaN sat value also means no fix.
					bool nav = false;
					if (!double.IsNaN(sat) && sat > 3)
						nav = true;

					// Значение для сохранения предыдущего значения
					double TempSens = double.NaN;

					// 0xDA, 0x04, 0x0B is the header ProcessData and FastCheckForV3_2Protocol look
					// for; the 0x04 selects the CRC-checked variant.
					message.Add(0xDA); // Маркировка пакета
					message.Add(0x04);
					message.Add(0x0B);

					// Two placeholder bytes for the big-endian packet length. They are filled in
					// only after every section is written, because section sizes depend on which
					// sensors are present.
					byte[] lenpac = { 0, 0 };
					message.AddRange(lenpac); // Резерв под поле длинны всего пакета при передаче

					#region Старый формат


					// Marks whether this packet must carry the 8-byte IMEI. That decides both the
					// marker byte and whether the BCD IMEI block follows.
					bool ImeiChanged = false;

					// A record with an empty IMEI leaves imei empty, so every such record is
					// flagged as carrying an IMEI and gets a block of zeros after padding.
					if (string.IsNullOrEmpty(imei))
					{
						imei = mtInfo.IMEI;
						ImeiChanged = true;
					}
					// An IMEI is repeated only when it differs from the one last written;
					// consecutive records of the same unit skip it.
					if (!string.IsNullOrEmpty(mtInfo.IMEI))
					{
						if (mtInfo.IMEI != imei)
						{
							imei = mtInfo.IMEI;
							ImeiChanged = true;
						}
					}

					// Marker byte at packet offset 5. 0x5D/0x5E mean an IMEI follows and 0x5A/0x5B
					// mean none; the 0x5B/0x5E forms are chosen when bb equals 1. Razbor_Fort_v3_1
					// turns the marker back into the bb sensor.
					TempSens = mtInfo.getSensorValue("bb");
					if (TempSens == 1)
					{
						if (ImeiChanged)
							message.Add(0x5E);
						else
							message.Add(0x5B);
					}
					else
					{
						if (ImeiChanged)
							message.Add(0x5D);
						else
							message.Add(0x5A);
					}

					// The IMEI is padded to 15 digits and packed as 8 BCD bytes with a leading
					// zero nibble. For example "351234567890123" becomes 0x03 0x51 0x23 … 0x23,
					// and ParseImei drops that first nibble again. A null IMEI throws here, so the
					// whole call returns null.
					string textIMEI = mtInfo.IMEI.PadLeft(15, '0');
					if (ImeiChanged)
					{
						// Only the first digit is paired with a zero; the remaining 14 digits form
						// 7 two-digit pairs.
						message.Add(ConvertStrtoBCD("0" + textIMEI.Substring(0, 1)));
						message.Add(ConvertStrtoBCD(textIMEI.Substring(1, 2)));
						message.Add(ConvertStrtoBCD(textIMEI.Substring(3, 2)));
						message.Add(ConvertStrtoBCD(textIMEI.Substring(5, 2)));
						message.Add(ConvertStrtoBCD(textIMEI.Substring(7, 2)));
						message.Add(ConvertStrtoBCD(textIMEI.Substring(9, 2)));
						message.Add(ConvertStrtoBCD(textIMEI.Substring(11, 2)));
						message.Add(ConvertStrtoBCD(textIMEI.Substring(13, 2)));
					}
					#endregion

					#region Секция с идентификатором, типом и причиной записи
					// Every section uses the same pattern: a tag byte, a one-byte length
					// placeholder and then items. If no item is written, the tag and placeholder
					// are removed again.
					message.Add(0x1F); // Маркировка секции с типом и причиной записи
					byte dlinsec = 0;
					// Index of the length placeholder. posDlinSec - 1 is the tag, which the
					// empty-section case removes together with it.
					int posDlinSec = message.Count;
					message.Add(0); // Резерв под поле длинны секции

					// Item 0x16 is followed by six BCD bytes: day, month, two-digit year, hour,
					// minute and second. That is 7 bytes in total, which is the layout
					// ParseDateTimeFromBcd reads.
					if (!nav)
					{
						message.Add(0x16); // Код + абсолютное время
						// ToString gives two decimal digits, for example "07", which
						// ConvertStrtoBCD packs as 0x07. "23" becomes 0x23.
						message.Add(ConvertStrtoBCD(mtInfo.MTDate.ToString("dd")));
						message.Add(ConvertStrtoBCD(mtInfo.MTDate.ToString("MM")));
						message.Add(ConvertStrtoBCD(mtInfo.MTDate.ToString("yy")));
						message.Add(ConvertStrtoBCD(mtInfo.MTDate.ToString("HH")));
						message.Add(ConvertStrtoBCD(mtInfo.MTDate.ToString("mm")));
						message.Add(ConvertStrtoBCD(mtInfo.MTDate.ToString("ss")));
						dlinsec += 7;
					}

					// Caseopen
					TempSens = mtInfo.getSensorValue("caseopen");
					if (!double.IsNaN(TempSens))
					{
						// The high nibble 2 identifies the caseopen item, and only the low 4 bits
						// of the value survive, so 17 would be sent as 1.
						message.Add((byte)(0x20 | ((int)TempSens & 0x0F)));
						dlinsec += 1;
					}

					// state
					TempSens = mtInfo.getSensorValue("state");
					if (!double.IsNaN(TempSens))
					{
						// The value is sent little-endian with a length in the low nibble of the
						// code: 0x31 to 0x34 for 1 to 4 bytes. For example 4660 (0x1234) is
						// written 0x32 0x34 0x12. Values at or below 255, including negative ones,
						// take the one-byte form.
						int state = (int)TempSens;

						if (state <= 255)
						{
							message.Add(0x31);
							message.Add((byte)state);
							dlinsec += 2;
						}
						// The four ranges are mutually exclusive, so exactly one branch writes for
						// any int value.
						if ((state > 255) && (state <= 65535))
						{
							message.Add(0x32);
							message.Add((byte)(state));
							message.Add((byte)(state >> 8));
							dlinsec += 3;
						}
						if ((state > 65535) && (state <= 16777215))
						{
							message.Add(0x33);
							message.Add((byte)(state));
							message.Add((byte)(state >> 8));
							message.Add((byte)(state >> 16));
							dlinsec += 4;
						}
						if (state > 16777215)
						{
							message.Add(0x34);
							message.Add((byte)(state));
							message.Add((byte)(state >> 8));
							message.Add((byte)(state >> 16));
							message.Add((byte)(state >> 24));
							dlinsec += 5;
						}
					}

					//act
					TempSens = mtInfo.getSensorValue("act");
					if (!double.IsNaN(TempSens))
					{
						// Same size-dependent encoding as state, with the item nibble 4 (codes
						// 0x41 to 0x44), which Razbor_Fort_v3_1 reads back as act.
						int act = (int)TempSens;

						if (act <= 255)
						{
							message.Add(0x41);
							message.Add((byte)act);
							dlinsec += 2;
						}
						if ((act > 255) && (act <= 65535))
						{
							message.Add(0x42);
							message.Add((byte)(act));
							message.Add((byte)(act >> 8));
							dlinsec += 3;
						}
						if ((act > 65535) && (act <= 16777215))
						{
							message.Add(0x43);
							message.Add((byte)(act));
							message.Add((byte)(act >> 8));
							message.Add((byte)(act >> 16));
							dlinsec += 4;
						}
						if (act > 16777215)
						{
							message.Add(0x44);
							message.Add((byte)(act));
							message.Add((byte)(act >> 8));
							message.Add((byte)(act >> 16));
							message.Add((byte)(act >> 24));
							dlinsec += 5;
						}
					}

					// extpwr
					TempSens = mtInfo.getSensorValue("extpwr");
					if (!double.IsNaN(TempSens))
					{
						// Volts are sent as four BCD digits with two decimals. For example 12.345
						// V becomes 1234.5, rounds to 1234 and is written 0x12 0x34; anything of
						// 100 V or more is clamped to 99.99. Padding makes 5.1 V into "0510",
						// which becomes 0x05 0x10.
						double tmpvar = TempSens * 100;
						tmpvar = Math.Round(tmpvar);
						if (tmpvar > 9999)
							tmpvar = 9999;

						string volt = tmpvar.ToString();
						while (volt.Length < 4)
							volt = "0" + volt;

						// The code combines the item nibble 6 (extpwr) with a data length of 2 in
						// the low nibble.
						message.Add(0x62);
						message.Add(ConvertStrtoBCD(volt.Substring(0, 2)));   // целая часть
						message.Add(ConvertStrtoBCD(volt.Substring(2, 2)));       // дробная часть
						dlinsec += 3;
					}

					// intpwr
					TempSens = mtInfo.getSensorValue("intpwr");
					if (!double.IsNaN(TempSens))
					{
						double tmpvar = TempSens * 100;
						tmpvar = Math.Round(tmpvar);
						if (tmpvar > 9999)
							tmpvar = 9999;

						string volt = tmpvar.ToString();
						while (volt.Length < 4)
							volt = "0" + volt;

						// Item nibble 5 is intpwr, with the same BCD layout and clamp as extpwr.
						message.Add(0x52);
						message.Add(ConvertStrtoBCD(volt.Substring(0, 2)));   // целая часть
						message.Add(ConvertStrtoBCD(volt.Substring(2, 2)));       // дробная часть
						dlinsec += 3;
					}
					// Dropping the tag and length of an empty section keeps the receiver from
					// seeing a zero-length section. dlinsec is a byte, so a section is limited to
					// 255 data bytes.
					if (dlinsec == 0)
						message.RemoveRange(posDlinSec - 1, 2);
					else
						message[posDlinSec] = dlinsec;
					#endregion

					#region Секция с данными от датчиков связи
					// Communication section: Wi-Fi level and GSM signal.
					message.Add(0x3F); // Маркировка секции с датчиками связи
					dlinsec = 0;
					posDlinSec = message.Count;
					message.Add(0); // Резерв под поле длинны секции

					// При наличии доступных сетей Wi-Fi
					TempSens = mtInfo.getSensorValue("wifi");
					if (!double.IsNaN(TempSens))
					{
						// Item nibble 3 with one data byte. The decoder reads that byte back as a
						// signed value.
						message.Add(0x31);
						message.Add((byte)TempSens);
						dlinsec += 2;
					}

					// При наличии GSM сети
					TempSens = mtInfo.getSensorValue("gsm");
					if (!double.IsNaN(TempSens))
					{
						// The GSM level is treated as a percentage mapped onto 0 to 31 and
						// truncated. For example 50 gives 15.5, which becomes 15 and is sent as
						// 0xCF; the decoder turns it back into 15×100/31 ≈ 48.4. Values above 100
						// % are clamped to 31.
						byte gsm = (byte)((TempSens * 31) / 100);
						if (gsm > 31)
							gsm = 31;
						message.Add((byte)(0xC0 + gsm));
						dlinsec += 1;
					}
					if (dlinsec == 0)
						message.RemoveRange(posDlinSec - 1, 2);
					else
						message[posDlinSec] = dlinsec;
					#endregion

					#region Секция с данными с модулей ГЛОНАСС/GPS
					// The GNSS section is always written because the time item below is
					// unconditional, so this section never takes the empty-section removal path.
					message.Add(0x2F); // Маркировка секции с данными с модулей ГЛОНАСС/GPS
					dlinsec = 0;
					posDlinSec = message.Count;
					message.Add(0); // Резерв под поле длинны секции

					if (nav)
					{
						// Module state 3 in the low nibble is what Razbor_Fort_v3_1 treats as a
						// valid fix (NAV).
						message.Add(0x23); // Состояние модуля
						dlinsec++;

						// Item nibble 4 with format 2 marks the 14-byte binary layout: a float for
						// latitude, a float for longitude, speed, course and altitude.
						message.Add(0x42);

						TempSens = mtInfo.getSensorValue("lat");
						if (double.IsNaN(TempSens))
							TempSens = 0;
						// Decimal degrees are turned into a DDMM.mmm number. For example 55.5
						// becomes 55×100 + 0.5×60 = 5530. A negative -55.5 becomes -5530 because
						// both terms keep the sign, and ConvertFromFortLatLon reverses this to
						// 55.5 or -55.5.
						TempSens = (int)TempSens * 100 + (TempSens - (int)TempSens) * 60; // Конвертация из old формата координат в new
						// BitConverter uses the machine byte order. On little-endian hosts this
						// matches the little-endian float that GetLittleEndianFloat reads on the
						// receiving side.
						byte[] tmpByte = BitConverter.GetBytes((float)TempSens);
						message.Add(tmpByte[0]);
						message.Add(tmpByte[1]);
						message.Add(tmpByte[2]);
						message.Add(tmpByte[3]);

						TempSens = mtInfo.getSensorValue("lon");
						if (double.IsNaN(TempSens))
							TempSens = 0;
						TempSens = (int)TempSens * 100 + (TempSens - (int)TempSens) * 60;
						tmpByte = BitConverter.GetBytes((float)TempSens);
						message.Add(tmpByte[0]);
						message.Add(tmpByte[1]);
						message.Add(tmpByte[2]);
						message.Add(tmpByte[3]);

						TempSens = mtInfo.getSensorValue("speed");
						if (double.IsNaN(TempSens))
							TempSens = 0;
						// Speed is sent in tenths as a 16-bit little-endian value, so 72.5 becomes
						// 725 and the decoder divides by 10 again.
						TempSens *= 10;
						int speed = (int)TempSens;
						message.Add((byte)speed);
						message.Add((byte)(speed >> 8));

						TempSens = mtInfo.getSensorValue("angle");
						if (double.IsNaN(TempSens))
							TempSens = 0;
						// Course is truncated to whole degrees and sent as 16 bits little-endian.
						int angle = (int)TempSens;
						message.Add((byte)angle);
						message.Add((byte)(angle >> 8));

						TempSens = mtInfo.getSensorValue("alt");
						if (double.IsNaN(TempSens))
							TempSens = 0;
						// Altitude is truncated to whole units. Its low 16 bits are sent, and the
						// decoder reads them as a signed short, so negative altitudes survive.
						int alt = (int)TempSens;
						message.Add((byte)alt);
						message.Add((byte)(alt >> 8));

						// 15 counts the 0x42 code plus 4 + 4 + 2 + 2 + 2 data bytes; 0x23 was
						// counted separately above.
						dlinsec += 15;
					}
					else
					{
						// State 1 without coordinates. The decoder then leaves NAV false and adds
						// sat = 0.
						message.Add(0x21);
						dlinsec++;
					}

					// This time item is written for every record, with or without a fix, in the
					// same 7-byte layout as in the 0x1F section.
					message.Add(0x16); // Код + абсолютное время
					message.Add(ConvertStrtoBCD(mtInfo.MTDate.ToString("dd")));
					message.Add(ConvertStrtoBCD(mtInfo.MTDate.ToString("MM")));
					message.Add(ConvertStrtoBCD(mtInfo.MTDate.ToString("yy")));
					message.Add(ConvertStrtoBCD(mtInfo.MTDate.ToString("HH")));
					message.Add(ConvertStrtoBCD(mtInfo.MTDate.ToString("mm")));
					message.Add(ConvertStrtoBCD(mtInfo.MTDate.ToString("ss")));
					dlinsec += 7;

					TempSens = mtInfo.getSensorValue("vissat");
					if (!double.IsNaN(TempSens))
					{
						// Visible satellites go in the low 5 bits, clamped to 31. With 0xC0 added,
						// the high nibble is 0xC or 0xD, which is the range the decoder checks.
						byte vissat = (byte)TempSens;
						if (vissat > 31)
							vissat = 31;
						message.Add((byte)(0xC0 + vissat));
						dlinsec++;
					}

					TempSens = mtInfo.getSensorValue("sat");
					if (!double.IsNaN(TempSens))
					{
						// Satellites used in the solution are written the same way with base 0xE0,
						// so the high nibble is 0xE or 0xF.
						byte sat2 = (byte)TempSens;
						if (sat2 > 31)
							sat2 = 31;
						message.Add((byte)(0xE0 + sat2));
						dlinsec++;
					}

					TempSens = mtInfo.getSensorValue("dist");
					if (!double.IsNaN(TempSens))
					{
						// Code 0x60 means item 6, format 0, followed by the distance as a 4-byte
						// float. The 5 counts the code and the float.
						message.Add(0x60);
						dlinsec += 5;
						byte[] tmpByte2 = BitConverter.GetBytes((float)TempSens);
						message.Add(tmpByte2[0]);
						message.Add(tmpByte2[1]);
						message.Add(tmpByte2[2]);
						message.Add(tmpByte2[3]);
					}
					if (dlinsec == 0)
						message.RemoveRange(posDlinSec - 1, 2);
					else
						message[posDlinSec] = dlinsec;
					#endregion

					#region Секция данных от цифровых датчиков
					message.Add(0x4F); // Маркировка секции с данными от цифровых датчиков
					dlinsec = 0;
					posDlinSec = message.Count;
					message.Add(0); // Резерв под поле длинны секции

					// The di group is written only when an aggregate "di" sensor exists. The
					// individual di1..di16 values are then read one by one, and a missing one
					// counts as 0.
					int kol = 16;
					if (double.IsNaN(mtInfo.getSensorValue("di")))
						kol = 0;

					if (kol > 0)
					{
						byte data1 = 0x00;
						byte data2 = 0x00;
						// Kind 1 with a quantity of 2 in the low nibble means two bit-mask bytes
						// follow. The 3 counts the code and both bytes.
						message.Add(0x12);  // состояние дискретных входов
						dlinsec += 3;
						// di1..di8 set bits 0..7 of the first byte and di9..di16 set bits 0..7 of
						// the second. Only an exact value of 1 sets a bit; for example di1 = 1 and
						// di10 = 1 give 0x01 0x02.
						for (int i = 1; i <= kol; i++)
						{
							if (i <= 8)
							{
								byte temp = 0;
								if (mtInfo.getSensorValue("di" + i) == 1)
									temp = (byte)(1 << (i - 1));

								data1 |= temp;
							}
							if ((i > 8) && (i <= 16))
							{
								byte temp = 0;
								if (mtInfo.getSensorValue("di" + i) == 1)
									temp = (byte)(1 << (i - 9));

								data2 |= temp;

							}
						}
						message.Add(data1);
						message.Add(data2);
					}

					// Outputs follow the same scheme under code 0x22, and are gated by an
					// aggregate "do" sensor.
					kol = 16;
					if (double.IsNaN(mtInfo.getSensorValue("do")))
						kol = 0;

					if (kol > 0)
					{
						byte data1 = 0x00;
						byte data2 = 0x00;
						message.Add(0x22);  //состояние дискретных выходов
						dlinsec += 3;
						for (int i = 1; i <= kol; i++)
						{
							// Output doN goes into bit N-1, as the inputs do, which is the bit
							// order the decoder reads.
							if (i <= 8)
							{
								byte temp = 0;
								if (mtInfo.getSensorValue("do" + i) == 1)
									temp = (byte)(1 << (i - 1));

								data1 |= temp;

							}
							if ((i > 8) && (i <= 16))
							{
								byte temp = 0;
								if (mtInfo.getSensorValue("do" + i) == 1)
									temp = (byte)(1 << (i - 9));

								data2 |= temp;

							}
						}
						message.Add(data1);
						message.Add(data2);
					}

					// The analog inputs ai1 and ai2 use codes 0xC1 and 0xC2. The decoder takes the
					// input number from the low 5 bits, and the voltage is the same clamped
					// two-decimal BCD as extpwr.
					for (int i = 1; i <= 2; i++)
					{
						TempSens = mtInfo.getSensorValue("ai" + i);
						if (!double.IsNaN(TempSens))
						{
							message.Add((byte)(0xC0 + i));
							dlinsec += 3;

							double tmpvar = TempSens * 100;
							tmpvar = Math.Round(tmpvar);
							if (tmpvar > 9999)
								tmpvar = 9999;

							string voltage = tmpvar.ToString();
							while (voltage.Length < 4)
								voltage = "0" + voltage;

							message.Add(ConvertStrtoBCD(voltage.Substring(0, 2)));   // целая часть
							message.Add(ConvertStrtoBCD(voltage.Substring(2, 2)));   // дробная часть
						}
					}

					// therm1..therm4 use codes 0x31 to 0x34 followed by one byte of rounded
					// temperature. The decoder reads that byte as signed and names the sensor
					// after the low nibble.
					for (int i = 1; i <= 4; i++)
					{
						TempSens = mtInfo.getSensorValue("therm" + i);
						if (!double.IsNaN(TempSens))
						{
							message.Add((byte)(0x30 + i));
							dlinsec += 2;
							message.Add((byte)Math.Round(TempSens));
						}
					}
					if (dlinsec == 0)
						message.RemoveRange(posDlinSec - 1, 2);
					else
						message[posDlinSec] = dlinsec;
					#endregion

					#region Секция дополнительных данных
					// Additional data section: counters, the first RFID found and fuel level
					// sensors.
					message.Add(0x5F); // Маркировка секции с дополнительными данными

					dlinsec = 0;
					posDlinSec = message.Count;
					message.Add(0); // Резерв под поле длинны секции

					for (int i = 1; i <= 4; i++)
					{
						TempSens = mtInfo.getSensorValue("cnt" + i);
						if (!double.IsNaN(TempSens))
						{
							// Code 0x11 to 0x14 is followed by a byte count and then the value in
							// that many little-endian bytes. For example cnt2 = 300 is written
							// 0x12 0x02 0x2C 0x01.
							message.Add((byte)(0x10 + i));
							// Every possible long value takes exactly one of the branches below.
							// Values at or below 255, including negative ones, take the one-byte
							// form, and values above 0xFFFFFFFFFF take the six-byte form, so only
							// their low 48 bits are sent.
							long tmpvar = (long)(TempSens);
							if (tmpvar <= 0xFF)
							{
								message.Add(1);
								message.Add((byte)tmpvar);
								dlinsec += 3;
							}
							if ((tmpvar > 0xFF) && (tmpvar <= 0xFFFF))
							{
								message.Add(2);
								message.Add((byte)tmpvar);
								message.Add((byte)(tmpvar >> 8));
								dlinsec += 4;
							}
							if ((tmpvar > 0xFFFF) && (tmpvar <= 0xFFFFFF))
							{
								message.Add(3);
								message.Add((byte)tmpvar);
								message.Add((byte)(tmpvar >> 8));
								message.Add((byte)(tmpvar >> 16));
								dlinsec += 5;
							}
							if ((tmpvar > 0xFFFFFF) && (tmpvar <= 0xFFFFFFFF))
							{
								message.Add(4);
								message.Add((byte)tmpvar);
								message.Add((byte)(tmpvar >> 8));
								message.Add((byte)(tmpvar >> 16));
								message.Add((byte)(tmpvar >> 24));
								dlinsec += 6;
							}
							if ((tmpvar > 0xFFFFFFFF) && (tmpvar <= 0xFFFFFFFFFF))
							{
								message.Add(5);
								message.Add((byte)tmpvar);
								message.Add((byte)(tmpvar >> 8));
								message.Add((byte)(tmpvar >> 16));
								message.Add((byte)(tmpvar >> 24));
								message.Add((byte)(tmpvar >> 32));
								dlinsec += 7;
							}
							if (tmpvar > 0xFFFFFFFFFF)
							{
								message.Add(6);
								message.Add((byte)tmpvar);
								message.Add((byte)(tmpvar >> 8));
								message.Add((byte)(tmpvar >> 16));
								message.Add((byte)(tmpvar >> 24));
								message.Add((byte)(tmpvar >> 32));
								message.Add((byte)(tmpvar >> 40));
								dlinsec += 8;
							}
						}
					}

					// Only the first present one of rfid1..rfid9 is sent, always under code 0x1A.
					// The decoder stores it as rfid1 whichever number it came from.
					TempSens = GetRfid(mtInfo);
					if (!double.IsNaN(TempSens))
					{
						message.Add(0x1A);
						// The value is cast to ulong and sent in 1 to 8 little-endian bytes,
						// chosen by magnitude exactly as for the counters.
						ulong tmpvar = (ulong)(TempSens);
						if (tmpvar <= 0xFF)
						{
							message.Add(1);
							message.Add((byte)tmpvar);
							dlinsec += 3;
						}
						if ((tmpvar > 0xFF) && (tmpvar <= 0xFFFF))
						{
							message.Add(2);
							message.Add((byte)tmpvar);
							message.Add((byte)(tmpvar >> 8));
							dlinsec += 4;
						}
						if ((tmpvar > 0xFFFF) && (tmpvar <= 0xFFFFFF))
						{
							message.Add(3);
							message.Add((byte)tmpvar);
							message.Add((byte)(tmpvar >> 8));
							message.Add((byte)(tmpvar >> 16));
							dlinsec += 5;
						}
						if ((tmpvar > 0xFFFFFF) && (tmpvar <= 0xFFFFFFFF))
						{
							message.Add(4);
							message.Add((byte)tmpvar);
							message.Add((byte)(tmpvar >> 8));
							message.Add((byte)(tmpvar >> 16));
							message.Add((byte)(tmpvar >> 24));
							dlinsec += 6;
						}
						if ((tmpvar > 0xFFFFFFFF) && (tmpvar <= 0xFFFFFFFFFF))
						{
							message.Add(5);
							message.Add((byte)tmpvar);
							message.Add((byte)(tmpvar >> 8));
							message.Add((byte)(tmpvar >> 16));
							message.Add((byte)(tmpvar >> 24));
							message.Add((byte)(tmpvar >> 32));
							dlinsec += 7;
						}
						if ((tmpvar > 0xFFFFFFFFFF) && (tmpvar <= 0xFFFFFFFFFFFF))
						{
							message.Add(6);
							message.Add((byte)tmpvar);
							message.Add((byte)(tmpvar >> 8));
							message.Add((byte)(tmpvar >> 16));
							message.Add((byte)(tmpvar >> 24));
							message.Add((byte)(tmpvar >> 32));
							message.Add((byte)(tmpvar >> 40));
							dlinsec += 8;
						}
						if ((tmpvar > 0xFFFFFFFFFFFF) && (tmpvar <= 0xFFFFFFFFFFFFFF))
						{
							message.Add(7);
							message.Add((byte)tmpvar);
							message.Add((byte)(tmpvar >> 8));
							message.Add((byte)(tmpvar >> 16));
							message.Add((byte)(tmpvar >> 24));
							message.Add((byte)(tmpvar >> 32));
							message.Add((byte)(tmpvar >> 40));
							message.Add((byte)(tmpvar >> 48));
							dlinsec += 9;
						}
						if (tmpvar > 0xFFFFFFFFFFFFFF)
						{
							message.Add(8);
							message.Add((byte)tmpvar);
							message.Add((byte)(tmpvar >> 8));
							message.Add((byte)(tmpvar >> 16));
							message.Add((byte)(tmpvar >> 24));
							message.Add((byte)(tmpvar >> 32));
							message.Add((byte)(tmpvar >> 40));
							message.Add((byte)(tmpvar >> 48));
							message.Add((byte)(tmpvar >> 56));
							dlinsec += 10;
						}
					}

					// Code 0x41 to 0x48 (item 4) is followed by a 16-bit little-endian level. The
					// decoder names the sensor after the low nibble, so lls3 comes back as lls3.
					for (int i = 1; i <= 8; i++)
					{
						TempSens = mtInfo.getSensorValue("lls" + i);
						if (!double.IsNaN(TempSens))
						{
							int ll = (int)TempSens;
							message.Add((byte)(0x40 + i));
							dlinsec += 3;
							message.Add((byte)ll);
							message.Add((byte)(ll >> 8));
						}
					}
					if (dlinsec == 0)
						message.RemoveRange(posDlinSec - 1, 2);
					else
						message[posDlinSec] = dlinsec;
					#endregion

					// The length counts from 0xDA to the end, including the two CRC bytes and the
					// counter byte that are not yet appended; that is why 3 is added. For example,
					// with 40 bytes written so far the field becomes 43, stored big-endian as 0x00
					// 0x2B.
					message[beginPacket + 3] = (byte)((message.Count - beginPacket + 3) >> 8);
					message[beginPacket + 4] = (byte)(message.Count - beginPacket + 3);

					// Контрольная сумма
					message.Add(0); // Резерв под контрольную сумму
					message.Add(0); // Резерв под контрольную сумму
					// The CRC covers the packet from 0xDA through the two zero placeholders and is
					// then stored little-endian in their place. ProcessData checks incoming 0x04
					// packets the same way: it zeroes those bytes and recomputes over everything
					// except the trailing counter byte.
					ushort crc = CRC.CRC_16(message.ToArray(), beginPacket, message.Count - beginPacket);
					message[message.Count - 2] = (byte)(crc);
					message[message.Count - 1] = (byte)(crc >> 8);

					// The counter byte is inside the length but outside the CRC.
					// checkMessageAnswer expects the reply to echo the counter of the last packet
					// in the batch.
					message.Add(mc++);
				}
				catch
				{
					// An exception in any record, such as a non-digit string reaching
					// ConvertStrtoBCD, discards the entire batch.
					return null;
				}
			}
			// An empty list of records yields an empty array, not null.
			return message.ToArray();
		}

		/// <see cref="FortProtocols.Tworker.checkMessageAnswer"/>
		public override bool checkMessageAnswer(byte[] data, int len)
		{
			try
			{
				#region Версия old протокола
				// A valid reply needs at least two bytes. The data.Length check below also guards
				// against a len larger than the array.
				if (len < 2)
					return false;

				if (data.Length < 2)
					return false;

				// (byte)(mc - 1) is the counter of the last packet built; right after a wrap, when
				// mc is 0, it is 255. Only the final two bytes matter, so anything before them is
				// ignored.
				if ((data[len - 2] == 0x23) && (data[len - 1] == (byte)(mc - 1)))
					return true;
				#endregion
			}
			catch (Exception e)
			{
				ToLog("checkMessageAnswer error", e);
			}
			return false;
		}

		#endregion

		#region Вспомогательные функции общего назначения

		#region Для работы с Message

		/// <summary>
		/// Конвертирует строку в BCD
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		private static byte ConvertStrtoBCD(string str)
		{
			// Packs two decimal digits into one byte, high digit first. "42" becomes 0x42 and "7"
			// is padded to "07", giving 0x07. A non-digit character makes Convert.ToByte throw,
			// which getMessage turns into a null result; strings longer than two characters are
			// truncated to their first two digits.
			str = str.PadLeft(2, '0');
			byte b1 = Convert.ToByte(str[0].ToString(), 10);
			byte b2 = Convert.ToByte(str[1].ToString(), 10);
			return (byte)((b1 << 4) + b2);
		}
		#endregion

		/// <summary>
		/// Поиск первого заданного RFID id
		/// </summary>
		private double GetRfid(MTInfo mtInfo)
		{
			// Tries rfid1 through rfid9 in order and returns the first value that is not NaN. It
			// returns NaN when none is present, and getMessage then writes no RFID item.
			for (int number = 1; number < 10; number++)
			{
				double rfid = mtInfo.getSensorValue(string.Format("rfid{0}", number));
				if (!double.IsNaN(rfid))
					return rfid;
			}
			return double.NaN;
		}

		#endregion

		#region Обработка входящих байт

		/// <see cref="FortProtocols.Tworker.checkProtocol"/>
		public override bool checkProtocol(byte[] data, int len, out string _IMEI)
		{
			// Accepts either variant from the first bytes of a connection. For the 0x02 variant
			// the AA 55 trailer must sit right before the counter; for the 0x04 variant the
			// declared length only has to fit in the data.
			_IMEI = string.Empty;

			if (FastCheckForV3Protocol(data)  || FastCheckForV3_2Protocol(data))
			{
				_IMEI = ParseImei(data);

				return true;
			}

			return false;
		}

		private static bool FastCheckForV3Protocol(byte[] data)
		{
			// Six bytes are the minimum for the header plus the marker.
			if (data.Length <= 5) return false;
			if (data[0].Equals(0xDA) && data[1].Equals(0x02) && data[2].Equals(0x0B))
			{
				// The length is read big-endian from bytes 3 and 4, the same field getMessage
				// fills. For this variant it includes the AA 55 trailer and a final counter byte,
				// hence the checks at length-3 and length-2.
				int packetLength = data.GetBigEndianUshort(3);
				if (packetLength <= data.Length && data[packetLength - 3].Equals(0xAA) && data[packetLength - 2].Equals(0x55))
				{
					return true;
				}
			}
			return false;
		}

		private static bool FastCheckForV3_2Protocol(byte[] data)
		{
			// Unlike the 0x02 check, this one does not look at the CRC; it only requires the
			// header and a length that does not exceed the data received.
			if(data.Length > 5
			   && data[0] == 0xDA
			   && data[1] == 0x04
			   && data[2] == 0x0B
			   && data.GetBigEndianUshort(3) <= data.Length)
			{
				return true;
			}
			return false;
		}

		private static string ParseImei(byte[] data)
		{
			// Bytes 6..13 hold the 8-byte BCD IMEI that follows a 0x5D/0x5E marker. Their 16 hex
			// digits begin with the padding zero nibble, which Substring(1) drops, leaving 15
			// digits.
			return data.GetHexString(6, 8).Substring(1);
		}

		/// <summary>
		/// Persists across ProcessData calls, so a packet split over several reads is decoded once
		/// the rest arrives.
		/// </summary>
		private readonly DataBuffer _buffer = new DataBuffer();

		/// <see cref="FortProtocols.Tworker.ProcessData"/>
		public override int ProcessData(byte[] data, int len)
		{
			// Every new chunk is appended before scanning. Bytes left over from earlier calls are
			// examined first because the scan starts at the buffer's current start.
			_buffer.Add(data);
			// The loop guard allows at most len iterations per call, one per byte received, which
			// bounds the work even if a branch does not advance the buffer. Anything left
			// unprocessed stays buffered for the next call.
			var lostbitescount = len; // защита от зацикливания
			try
			{
				// Five bytes or fewer cannot hold a header plus marker, so the loop waits for more
				// data.
				while (_buffer.Length > 5 && lostbitescount > 0)
				{
					lostbitescount--;
					// Besides the 0xDA ?? 0x0B header, byte 5 must be one of the four markers
					// 0x5A/0x5B/0x5D/0x5E. This keeps a stray 0xDA inside other data from being
					// taken as a packet start.
					if (_buffer.Length > 5 && _buffer[0].Equals(0xDA) && _buffer[1].EqualsOneOf(0x02, 0x04) &&
						_buffer[2].Equals(0x0B) && _buffer[5].EqualsOneOf(0x5a, 0x5b, 0x5d, 0x5e))
					{
						// The big-endian packet length covers the whole packet including its
						// trailing counter byte.
						int paketLength = _buffer.GetBigEndianUshort(3);

						// Пакет содержит неверное значение длины, считаем этот байт мусором и продолжаем разбор
						if (paketLength <= 5)
						{
							// A length of 5 or less cannot even cover the header and marker, so
							// the five header bytes are dropped and scanning resumes behind them.
							_buffer.MoveStartIndex(5);
							continue;
						}


						// When the packet is not complete yet, the else path further down stops
						// the loop without discarding anything.
						if (paketLength <= _buffer.Length)
						{

							#region старый формат
							// In the 0x02 variant the AA 55 trailer must sit right before the
							// final counter byte.
							if (_buffer[1].Equals(0x02))
							{
								if (_buffer[paketLength - 3].Equals(0xAA) && _buffer[paketLength - 2].Equals(0x55))
								{
									try
									{
										// The last byte of the packet is the number that the
										// acknowledgement must echo.
										var packetNumber = _buffer[paketLength - 1];
										// Copies the packet without AA 55 and the counter, and
										// patches the copy's length field to the shorter size.
										// Razbor_Fort_v3_1 then reads a length that matches the
										// copy and does not run past its end.
										byte[] oldpaket = _buffer.GetBytes(paketLength - 3);
										oldpaket[3] = (byte)((paketLength - 3) >> 8);
										oldpaket[4] = (byte)(paketLength - 3);
										ToDB(Razbor_Fort_v3_1(oldpaket));

										// The acknowledgement is sent only when this packet fills
										// the buffer or fewer than 9 bytes follow it. A packet
										// that has further ones right behind it in the buffer gets
										// no answer of its own.
										if (_buffer.AllLength == paketLength || _buffer.Length - paketLength < 9)
										{
											V3sendAnswer(packetNumber, 1);
										}
									}
									catch (Exception e)
									{
										ToLog("Ошибка обработки пакета", e);
									}
								}
								else
								{
									// A broken trailer answers with the negative 0x21 0x21
									// response and drops everything buffered, because the framing
									// can no longer be trusted.
									V3sendAnswer(0, 0);
									_buffer.Clear();
									return 0;
								}
							}
							#endregion

							// This check is not an else of the 0x02 branch; it reads byte 1 again,
							// and a 0x02 packet never matches it.
							if (_buffer[1].Equals(0x04))
							{
								try
								{
									var packetNumber = _buffer[paketLength - 1];
									// The stored CRC sits at length-3 and length-2, little-endian.
									// It is zeroed in the copy before the CRC is recomputed over
									// all bytes but the counter, mirroring how getMessage computes
									// it with zero placeholders.
									byte[] packet = _buffer.GetBytes(paketLength);
									ushort packetCRC = packet.GetLittleEndianUshort(paketLength - 3);
									packet.SetLittleEndianUshort(paketLength - 3, 0);
									ushort CRC = packet.CRC16(0, paketLength - 1);
									if (packetCRC == CRC)
									{
										// A packet that fails to decode, or that decodes without a
										// time (MTDate not after DateTime.MinValue), is not
										// stored. It still takes part in the acknowledgement logic
										// below, so the device sees it as received.
										var info = Razbor_Fort_v3_1(packet);
										if (info != null)
											if (info.MTDate > DateTime.MinValue)
												ToDB(info);


										// Set when one of the rules below has just acknowledged
										// the previous packet, so the later rules do not
										// acknowledge it a second time within this packet.
										bool lastWithParavoz = false;
										bool withParavoz = false;
										// Markers 0x5B and 0x5E carry bb = 1, the same bit
										// getMessage selects from the bb sensor.
										if (packet[5] == 0x5b || packet[5] == 0x5e)
										{
											//Последний телеметрический пакет в массиве с паравозиком
											withParavoz = true;
										}
										else
										{
											withParavoz = false;
										}
										// From the first 0x5A, 0x5B or 0x5E packet on, the grouped
										// acknowledgement rules below take effect for the rest of
										// the connection.
										if (packet[5] == 0x5a || packet[5] == 0x5b || packet[5] == 0x5e)
										{
											//Наличие первого телеметрического пакета в массиве
											Fort3v40plus = true;
										}

										// A run of packets without IMEI that is still owed an
										// acknowledgement ends when an IMEI-carrying packet
										// (0x5D/0x5E) arrives. The previous packet's number is
										// acknowledged at that point.
										if (Fort3v40plus && Fort3NewParavoz)
										{
											if (packet[5] == 0x5d || packet[5] == 0x5e)
											{
												V3sendAnswer(Fort3LastPaketNum, 1);
												Fort3NewParavoz = false;
												lastWithParavoz = true;
											}
										}

										// Two IMEI-carrying packets in a row also close the
										// earlier one with an acknowledgement of its number.
										if (Fort3v40plus && !lastWithParavoz && Fort3LastIMEI)
										{
											if (packet[5] == 0x5d || packet[5] == 0x5e)
											{
												V3sendAnswer(Fort3LastPaketNum, 1);
												Fort3NewParavoz = false;
												lastWithParavoz = true;
											}
										}

										// A change of the bb flag between this packet and the
										// previous one acknowledges the previous packet, but only
										// when StartIndex is above zero, meaning the buffer start
										// has moved during this read.
										if (Fort3v40plus && !lastWithParavoz && !withParavoz.Equals(Fort3LastBB) && _buffer.StartIndex>0)
										{
											V3sendAnswer(Fort3LastPaketNum, 1);
											Fort3NewParavoz = false;
											lastWithParavoz = true;
										}

                                        // A packet without IMEI that did not close a previous
                                        // group opens, or continues, a group whose acknowledgement
                                        // is still owed.
                                        if (Fort3v40plus && !lastWithParavoz)
										{
											if (packet[5] == 0x5a || packet[5] == 0x5b)
											{
												Fort3NewParavoz = true;
											}
										}

										// Remembers what this packet looked like so the rules
										// above can compare the next packet against it.
										if (packet[5] == 0x5d || packet[5] == 0x5e)
										{
											Fort3LastIMEI = true;
										}
                                        else
										{
											Fort3LastIMEI = false;
										}

                                        Fort3LastPaketNum = packetNumber;
										Fort3LastBB = withParavoz;

                                        // The same rule as for the 0x02 variant: the packet that
                                        // ends the buffered data is acknowledged directly. Both
                                        // pending flags are reset so the next read starts without
                                        // an open group.
                                        if (_buffer.AllLength == paketLength || _buffer.Length - paketLength < 9)
										{
											V3sendAnswer(packetNumber, 1);
											Fort3NewParavoz = false;
											Fort3LastIMEI = false;
										}
									}
									else
									{
										// On a CRC mismatch the buffer is dropped; the number
										// passed here does not matter because a negative answer
										// always sends 0x21 0x21.
										V3sendAnswer(packetNumber, 0);
										_buffer.Clear();
										return 0;
									}
								}
								catch (Exception e)
								{
									// Any exception while handling a 0x04 packet discards the
									// whole buffer instead of trying to resynchronize inside it.
									ToLog("Ошибка обработки пакета", e);
									_buffer.Clear();
									return 0;
								}
							}
							// Valid or not, a complete packet is consumed as a whole, so the scan
							// continues at the next packet's first byte.
							_buffer.MoveStartIndex(paketLength);

							continue;
						}
						// Incomplete packet: zeroing the guard ends the loop, and the partial
						// bytes stay buffered until the next call supplies the rest.
						lostbitescount = 0;
						continue;
					}
					// A CMD@ text reply is taken from byte 7 up to the next '#'. Bytes 4 to 6 are
					// skipped unread.
					if (_buffer.Length >= 7 && _buffer[0].EqualsChar('C') && _buffer[1].EqualsChar('M') &&
						_buffer[2].EqualsChar('D') && _buffer[3].EqualsChar('@'))
					{
						int endInd = 7;
						while (endInd < _buffer.Length && !_buffer[endInd].EqualsChar('#')) endInd++;
						// Without a closing '#' the reply is incomplete, so scanning stops and the
						// bytes wait for the next call.
						if (endInd >= _buffer.Length) break; // не полный пакет - нужно накопить информации
						// The reply is windows-1251 text. Converting it to UTF-8 bytes and
						// decoding those gives the same string as decoding it as windows-1251
						// directly.
						byte[] textbyte = Encoding.Convert(_fortEncoding, Encoding.UTF8, _buffer.GetBytes(7, endInd - 7));
						RecivedText(Encoding.UTF8.GetString(textbyte));
						// The buffer is advanced only up to the '#', not past it. That '#' is then
						// consumed as an unrecognized byte on the next pass.
						_buffer.MoveStartIndex(endInd);
						continue;
					}
					// A DT block has a 2-byte little-endian payload length after the tag, then the
					// payload, then a 2-byte CRC-16-CCITT over the payload. For example, a length
					// of 6 needs 2 + 2 + 6 + 2 = 12 bytes.
					if (_buffer.Length >= 6 && _buffer[0].EqualsChar('D') && _buffer[1].EqualsChar('T'))
					{
						var length = _buffer.GetLittleEndianUshort(2);
						// An incomplete DT block leaves the buffer untouched; each repetition only
						// uses up the loop guard, and the bytes remain for the next call.
						if (length + 6 > _buffer.Length) continue; // не полный пакет - нужно накопить информации
						var protoCrc = _buffer.GetLittleEndianUshort(length + 4);
						var realCrc = _buffer.CRC16CCITT(4, length);
						if (protoCrc == realCrc)
						{
							// The 4-byte header is removed first because ParseAdditionalData reads
							// the block type at buffer index 0. Afterwards the payload and the 2
							// CRC bytes are skipped.
							_buffer.MoveStartIndex(4);
							ParseAdditionalData(length);
							_buffer.MoveStartIndex(length + 2);
						}
						else
						{
							// A DT block with a bad CRC discards everything buffered and ends this
							// call.
							_buffer.Clear();
							return 0;
						}
						continue;
					}
					// Any byte that starts none of the recognized frames is dropped one at a time
					// until a header lines up.
					_buffer.MoveStartIndex(1);
					continue;
				}
			}
			catch (Exception e)
			{
				ToLog("Ошибка обработки принятых данных", e);
				_buffer.Clear();
				return 0;
			}
			return 0;
		}

		/// <summary>
		/// Builds and sends the answer for one packet. With i == 0 it sends the negative answer,
		/// and otherwise a positive one that also carries the queued command when there is one.
		/// Exceptions are only logged, so a failed answer never interrupts ProcessData.
		/// </summary>
		private void V3sendAnswer(byte packetNumber, int i)
		{
			try
			{
				if (i == 0)
				{
					// The negative answer has the fixed form 0x21 0x21 and does not include the
					// packet number.
					SendAnswer(new byte[] { 0x21, 0x21 });
				}
				else
				{
					// The plain acknowledgement 0x23 followed by the packet number is the same
					// shape checkMessageAnswer expects from the other side.
					if (LastKom == null)
						SendAnswer(new byte[] { 0x23, packetNumber });
					else
					{
						string msg;
						if (LastKom.Message.Contains("#"))
						{
							// A command text that already contains '#' is sent as is. The string
							// starts with '#', the packet number, then CMD@, the two-hex-digit
							// sequence number, '$' and the command text, and a NUL byte ends it.
							msg = string.Format("#{0}CMD@{1}${2}{3}", (char)packetNumber, Fort3cmdNum++.ToString("X2"), LastKom.Message, '\0');
						}
						else
						{
							// Without a '#' in the command, '#' and pass are appended after the
							// command text before the NUL.
							msg = string.Format("#{0}CMD@{1}${2}#{3}{4}", (char)packetNumber, Fort3cmdNum++.ToString("X2"), LastKom.Message, pass, '\0');
						}
						byte[] message = _fortEncoding.GetBytes(msg);
						// Byte 1 is overwritten with the raw packet number, because
						// (char)packetNumber above 0x7F may not have a one-byte form in
						// windows-1251. After that the answer still begins with 0x23 and the
						// packet number, like a plain acknowledgement.
						message[1] = packetNumber;
						SendAnswer(message);
						// The command counts as delivered once it has been written into an
						// acknowledgement, and the slot is freed for the next one.
						KomSended(LastKom);
                        LastKom = null;
					}
				}
			}
			catch (Exception e)
			{
				ToLog("V3sendAnswer error", e);
			}
		}

		/// <see cref="Tworker.SendCommand"/>
		public override bool SendCommand(Tmsg command)
		{
			// Проверяем наличие команд для дополнительных данных
			if (command.Message.StartsWith("Config Load=", StringComparison.OrdinalIgnoreCase))
			{
				// Only one configuration upload runs at a time. A second Config Load is reported
				// as rejected but still marked as sent, so it does not stay queued.
				if (_additionalDataProcessor.UploadingInProgress)
				{
					RecivedText("Uploading in progress. Команда отклонена");
					KomSended(command);
					return true;
				}

				// Substring(12) drops the 12 characters of "Config Load=", so "Config
				// Load=cfg.bin" yields the path "cfg.bin". Missing files are reported through
				// RecivedText instead of failing the command.
				string filePath = command.Message.Substring(12);
				if (!File.Exists(filePath))
					RecivedText("Config file not found");
				else
					_additionalDataProcessor.UploadConfiguration(filePath);
				KomSended(command);
				return true;
			}

			// "Config Load Cancel" does not start with "Config Load=", so the earlier check never
			// catches it. Both configuration commands are handled at once and never wait for an
			// acknowledgement.
			if (command.Message.StartsWith("Config Load Cancel", StringComparison.OrdinalIgnoreCase))
			{
				_additionalDataProcessor.CancelUploadConfiguration();
				RecivedText("Configuration uploading canceled");
				KomSended(command);
				return true;
			}

			//Обычные команды
			LastKom = command;
			// Any other command replaces whatever was queued and goes out with the next positive
			// acknowledgement. The method reports acceptance in every case.
			return true;
		}

		/// <see cref="FortProtocols.Tworker.CancelCommand"/>
		public override bool CancelCommand()
		{
			// Drops the queued command, whether or not there was one; a command already written
			// into an answer is not affected.
			LastKom = null;
			return true;
		}

		/// <see cref="FortProtocols.Tworker.CanSendCommand"/>
		public override bool CanSendCommand()
		{
			// A new command is only accepted once V3sendAnswer has delivered the previous one or
			// CancelCommand has dropped it.
			if (LastKom == null)
			{
				return true;
			}
			return false;
		}

		#region Для работы с протоколом v3.0

		/// <summary>
		/// Конвертирует BCD в строку
		/// </summary>
		/// <param name="BCD"></param>
		/// <returns></returns>
		private static string ConvertBCDtoStr(byte BCD)
		{
			// Formatting as two hex digits turns a BCD byte into its decimal digits, for example
			// 0x12 into "12". A byte with a nibble above 9, such as 0x1A, gives "1A", which makes
			// the later double.Parse or int.Parse throw.
			return BCD.ToString("X2");
		}
		/// <summary>
		/// Decodes one complete packet into an MTInfo. It returns null when the variant byte is
		/// unknown, a length does not fit, a section overruns its declared length, no progress is
		/// made, or any exception occurs. It walks the tagged sections in order and dispatches on
		/// each tag byte.
		/// </summary>
		private MTInfo Razbor_Fort_v3_1(byte[] data)
		{
			MTInfo paket = new MTInfo();

			// The server receive time is stamped in UTC, separately from MTDate, the time the
			// device reports.
			paket.SRVDate = DateTime.Now.ToUniversalTime();

			// The connection's IMEI is the default; a 0x5D/0x5E marker replaces it with the one
			// inside the packet.
			paket.IMEI = IMEI;


			bool NAV = false;
			string text = "";

			// act2 starts at 0 so the sensor is present even when no 0x8F or 0xAF section sets it.
			paket.addSensor("act2", 0);

			if (data[1] != 0x02 && data[1] != 0x04)
				return null;

			try
			{
				// For the 0x04 variant the length includes CRC and counter. For 0x02 packets
				// ProcessData has already patched it to the copy's shorter length.
				int len_paket = data[3] * 256 + data[4];
				if (len_paket > data.Length)
					return null;

				int lenD = 5;

				#region старый формат

				// Offset 5 is the marker. Only the IMEI-carrying markers are followed by 8 BCD
				// bytes, which is why lenD jumps by 8 for them; an unknown marker adds no bb
				// sensor and no skip.
				switch (data[5])
				{
					case 0x5D:
						paket.addSensor("bb", 0);
						paket.IMEI = ParseImei(data);
						lenD += 8;
						break;
					case 0x5E:
						paket.addSensor("bb", 1);
						paket.IMEI = ParseImei(data);
						lenD += 8;
						break;
					case 0x5A:
						paket.addSensor("bb", 0);
						break;
					case 0x5B:
						paket.addSensor("bb", 1);
						break;
				}
				// Steps over the marker itself, so lenD points at the first section tag.
				lenD++;

				#endregion

				// The 3 bytes excluded at the end are the CRC and counter of a 0x04 packet. Each
				// pass consumes one whole section.
				while (lenD < len_paket - 3)
				{
					// Start of this section, used after the switch to detect a pass that did not
					// advance.
					int prLenD = lenD;
					switch (data[lenD])
					{
						#region Секция с идентификатором, типом и причиной записи
						// Within a section, each item's high nibble selects the field and the low
						// nibble usually gives its data length. An unknown item ends the section
						// early through the idata1 == i check.
						case 0x1F: // секция с идентификатором, типом и причиной записи
							{
								lenD++;
								// Declared section length; lenD is later advanced by it, whatever
								// the items actually consumed.
								int dlisec = data[lenD++];
								int i = 0;
								while (i < dlisec)
								{
									int idata1 = i;
									// The item kind is taken before the time switch runs. A time
									// code (0x16, 0x0E, 0xA6, 0xA4, 0xB6, 0xB4) therefore never
									// also matches one of the nibble checks below.
									byte idata = (byte)((data[lenD + i] & 0xF0) >> 4);
									switch (data[lenD + i])
									{
										// Absolute, relative and event times all write MTDate, so
										// whichever time item comes last in the section wins.
										case 0x16:
											i++;
											//Абсолютное время Date_Fix UTC
											try
											{
												paket.MTDate = ParseDateTimeFromBcd(data, lenD + i);
												i += 6;
												break;

											}
											catch
											{
												// An unreadable BCD date rejects the whole packet;
												// ProcessData then stores nothing for it.
												paket.MTDate = DateTime.Now.ToUniversalTime();
												return null;
											}
										case 0x0E:
											//Абсолютное время Date_Fix Time_T Unix-style
											i++;
											// Four little-endian bytes of Unix seconds. For
											// example 0x00 0x00 0x00 0x01 becomes 16777216 seconds
											// after the 1970 epoch.
											long tmpvar = (long)(data[lenD + i++] + data[lenD + i++] * 256 + data[lenD + i++] * 256 * 256) + (long)(data[lenD + i++] * 256 * 256 * 256);
											DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
											paket.MTDate = dt.AddSeconds(tmpvar);
											break;
										case 0xA6:
											//Относительное время Rel_DateFix UTC
											i++;
											try
											{
												paket.MTDate = ParseDateTimeFromBcd(data, lenD + i);
												i += 6;
												break;
											}
											catch
											{
												return null;
											}
										case 0xA4:
											//Относительное время Rel_DateFix Time_T Unix-style
											i++;
											long tmpvar1 = (long)(data[lenD + i++] + data[lenD + i++] * 256 + data[lenD + i++] * 256 * 256) + (long)(data[lenD + i++] * 256 * 256 * 256);
											DateTime dt1 = new DateTime(1970, 1, 1, 0, 0, 0);
											paket.MTDate = dt1.AddSeconds(tmpvar1);
											break;
										case 0xB6:
											//Время события Secondary_DateFix UTC EvDate
											i++;
											try
											{
												paket.MTDate = ParseDateTimeFromBcd(data, lenD + i);
												i += 6;
												break;
											}
											catch
											{
												return null;
											}
										case 0xB4:
											//Время события Secondary_DateFix Time_T Unix-style EvDate
											i++;
											long tmpvar2 = (long)(data[lenD + i++] + data[lenD + i++] * 256 + data[lenD + i++] * 256 * 256) + (long)(data[lenD + i++] * 256 * 256 * 256);
											DateTime dt2 = new DateTime(1970, 1, 1, 0, 0, 0);
											paket.MTDate = dt2.AddSeconds(tmpvar2);
											break;
									}

									// Case-open status is published twice, as caseopen and as
									// di102, both from the low nibble.
									if (idata == 0x02)
									{
										//Открытие корпуса Caseopen
										paket.addSensor("caseopen", data[lenD + i] & 0x0F);
										paket.addSensor("di102", data[lenD + i] & 0x0F);
										i++;
									}
									if (idata == 0x03)
									{
										//Состояние State
										byte strlen = (byte)(data[lenD + i++] & 0x0F);
										// The low nibble gives the byte count of a little-endian
										// value; lengths outside 1 to 4 consume only the code
										// byte. For example 0x32 0x34 0x12 gives state 4660.
										if (strlen == 1)
										{
											paket.addSensor("state", data[lenD + i++]);
										}
										if (strlen == 2)
										{
											paket.addSensor("state", (data[lenD + i++] + data[lenD + i++] * 256));
										}
										if (strlen == 3)
										{
											paket.addSensor("state", (data[lenD + i++] + data[lenD + i++] * 256 + data[lenD + i++] * 256 * 256));
										}
										if (strlen == 4)
										{
											paket.addSensor("state", (data[lenD + i++] + data[lenD + i++] * 256 + data[lenD + i++] * 256 * 256 + data[lenD + i++] * 256 * 256 * 256));
										}
									}
									if (idata == 0x04)
									{
										//Код события act
										byte strlen = (byte)(data[lenD + i++] & 0x0F);
										if (strlen == 1)
										{
											paket.addSensor("act", data[lenD + i++]);
										}
										if (strlen == 2)
										{
											paket.addSensor("act", (data[lenD + i++] + data[lenD + i++] * 256));
										}
										if (strlen == 3)
										{
											paket.addSensor("act", (data[lenD + i++] + data[lenD + i++] * 256 + data[lenD + i++] * 256 * 256));
										}
										if (strlen == 4)
										{
											paket.addSensor("act", (data[lenD + i++] + data[lenD + i++] * 256 + data[lenD + i++] * 256 * 256 + data[lenD + i++] * 256 * 256 * 256));
										}
									}
									if (idata == 0x05)
									{
										//Внутреннее питание intpwr
										byte strlen = (byte)(data[lenD + i++] & 0x0F);
										// Only the 2-byte BCD form is decoded; with another length
										// just the code byte is consumed and the section usually
										// ends early through the idata1 check.
										if (strlen == 2)
										{
											paket.addSensor("intpwr", ParseVoltage(data, lenD + i));
											i += 2;
										}
									}
									if (idata == 0x06)
									{
										//Внешнее питание extpwr
										byte strlen = (byte)(data[lenD + i++] & 0x0F);
										if (strlen == 2)
										{
											paket.addSensor("extpwr", ParseVoltage(data, lenD + i));
											i += 2;
										}
									}
									// The shock counter is reduced to a flag: any non-zero value
									// sets di101 to 1.
									if (idata == 0x07)
									{
										//Срабатывание датчика удара DI101
										int value = 0;
										byte strlen = (byte)(data[lenD + i++] & 0x0F);
										if (strlen == 1)
										{
											value = data[lenD + i++];
										}
										if (strlen == 2)
										{
											value = (data[lenD + i++] + data[lenD + i++] * 256);
										}
										if (strlen == 3)
										{
											value = (data[lenD + i++] + data[lenD + i++] * 256 + data[lenD + i++] * 256 * 256);
										}
										if (strlen == 4)
										{
											value = (data[lenD + i++] + data[lenD + i++] * 256 + data[lenD + i++] * 256 * 256 + data[lenD + i++] * 256 * 256 * 256);
										}
										if (value > 0)
											paket.addSensor("di101", 1);
										else
											paket.addSensor("di101", 0);
									}
									// If no item consumed anything, i jumps to the end so an
									// unknown code cannot loop forever.
									if (idata1 == i)
										i = dlisec;
								}
								// Items that read beyond the declared section length reject the
								// packet.
								if (dlisec < i)
									return null;
								lenD += dlisec;
								break;
							}
						#endregion

						#region Секция с данными о местоположении
						// GNSS section, the counterpart of the one getMessage writes under the
						// same tag.
						case 0x2F: // Секция с данными о местоположении
							{
								lenD++;
								int dlisec = data[lenD++];
								int i = 0;
								while (i < dlisec)
								{
									int idata1 = i;
									byte idata = (byte)((data[lenD + i] & 0xF0) >> 4);
									if (idata == 0x01)
									{
										// The low nibble selects the time format, 6 for BCD and 4
										// for Unix seconds.
										byte format = (byte)(data[lenD + i++] & 0x0F);
										if (format == 0x06)
										{
											// Абсолютное время Date_Fix UTC
											try
											{
												paket.MTDate = ParseDateTimeFromBcd(data, lenD + i);
											}
											catch
											{
											}
											// The 6 BCD bytes are skipped even when they did not
											// form a valid date, so later items stay aligned.
											// Unlike in the 0x1F section, a bad date does not
											// reject the packet here.
											i += 6;
										}
										if (format == 0x04)
										{
											//Абсолютное время Date_Fix Time_T Unix-style
											long tmpvar = (long)(data[lenD + i++] + data[lenD + i++] * 256 + data[lenD + i++] * 256 * 256) + (long)(data[lenD + i++] * 256 * 256 * 256);
											DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
											paket.MTDate = dt.AddSeconds(tmpvar);
										}
									}
									// Only a state of 3 sets NAV; otherwise sat = 0 is added at
									// the end of the packet.
									if (idata == 0x02)
									{
										//Состояние СН Nav_State
										byte data1 = (byte)(data[lenD + i++] & 0x0F);
										if (data1 == 0x03)
										{
											NAV = true;
										}
										paket.addSensor("gps_state", data1);
									}
									if (idata == 0x03)
									{
										//Источник координат Localize_Sourse
										byte data1 = (byte)(data[lenD + i++] & 0x0F);
										paket.addSensor("gps_source", data1);
									}
									if (idata == 0x04)
									{
										byte format = (byte)(data[lenD + i++] & 0x0F);
										// Format 1 is the 16-byte BCD layout. Latitude is a sign
										// in the high nibble of the first byte, BCD degrees, then
										// minutes with two more BCD bytes for hundredths and
										// ten-thousandths of a minute. For example 0x00 0x55 0x30
										// 0x12 0x34 gives 55 + 30.1234/60 ≈ 55.50206.
										if (format == 0x01)
										{
											//Координаты, скорость, курс, высота NavData
											int znak = 1;
											if ((data[lenD + i] & 0xF0) == 0x10)
												znak = -1;

											double data_2 = data[lenD + i + 1].ConvertFromBcd();
											data_2 += (data[lenD + i + 2].ConvertFromBcd() + data[lenD + i + 3].ConvertFromBcd() / 100d + data[lenD + i + 4].ConvertFromBcd() / 10000d) / 60.0;

											paket.addSensor("lat", data_2 * znak);

											znak = 1;
											// The longitude sign is the high nibble of byte 5, and
											// its low nibble holds the hundreds of degrees. For
											// example 0x01 0x37 gives 137 degrees before the
											// minutes are added.
											if (data[lenD + i + 5].GetLeftHalf() == 0x01)
												znak = -1;

											data_2 = data[lenD + i + 6].ConvertFromBcd() + data[lenD + i + 5].GetRightHalf() * 100;
											data_2 += (data[lenD + i + 7].ConvertFromBcd() + data[lenD + i + 8].ConvertFromBcd() / 100d + data[lenD + i + 9].ConvertFromBcd() / 10000d) / 60d;

											paket.addSensor("lon", data_2 * znak);

											// Speed and course are two BCD bytes each, tens plus
											// tenths. For example 0x12 0x34 gives 120 + 3.4 =
											// 123.4.
											data_2 = data[lenD + i + 10].ConvertFromBcd() * 10d + data[lenD + i + 11].ConvertFromBcd() / 10d;

											paket.addSensor("speed", data_2);

											data_2 = data[lenD + i + 12].ConvertFromBcd() * 10d + data[lenD + i + 13].ConvertFromBcd() / 10d;

											paket.addSensor("angle", data_2);
											// Altitude is big-endian and offset by 1000, so a
											// stored 1150 means 150.
											paket.addSensor("alt", data.GetBigEndianUshort(lenD + i + 14) - 1000);

											i += 16;
										}

										// Format 2 is the binary layout getMessage writes:
										// little-endian DDMM.mmm floats, speed in tenths, course,
										// and signed altitude.
										if (format == 0x02) //New_NavData
										{
											paket.addSensor("lat", ConvertFromFortLatLon(data.GetLittleEndianFloat(lenD + i)));
											paket.addSensor("lon", ConvertFromFortLatLon(data.GetLittleEndianFloat(lenD + i + 4)));
											paket.addSensor("speed", data.GetLittleEndianUshort(lenD + i + 8) / 10.0);
											paket.addSensor("angle", data.GetLittleEndianUshort(lenD + i + 10));
											paket.addSensor("alt", data.GetLittleEndianShort(lenD + i + 12));
											i += 14;
										}
									}

									if (idata == 0x05)
									{
										//Точность hdop
										byte data1 = (byte)(data[lenD + i++] & 0x0F);
										if (data1 == 0x01)
										{
											// Precision values are in tenths, from one byte or two
											// little-endian bytes, so 15 gives 1.5.
											paket.addSensor("hdop", (data[lenD + i++] / 10.0));
										}
										if (data1 == 0x02)
										{
											paket.addSensor("hdop", ((data[lenD + i++] + data[lenD + i++] * 256) / 10.0));
										}
									}
									if (idata == 0x0A)
									{
										//Дополнительный параметр точности pdop
										byte data1 = (byte)(data[lenD + i++] & 0x0F);
										if (data1 == 0x01)
										{
											paket.addSensor("pdop", (data[lenD + i++] / 10.0));
										}
										if (data1 == 0x02)
										{
											paket.addSensor("pdop", ((data[lenD + i++] + data[lenD + i++] * 256) / 10.0));
										}
									}
									if (idata == 0x06)
									{
										//Линейный пробег Dist
										byte data1 = (byte)(data[lenD + i++] & 0x0F);
										if (data1 == 0x00)
										{
											// Format 0 is a 4-byte float assembled in array order,
											// read in the machine byte order by BitConverter.
											float tmpdist = BitConverter.ToSingle(new byte[] { data[lenD + i++], data[lenD + i++], data[lenD + i++], data[lenD + i++] }, 0);
											paket.addSensor("dist", tmpdist);
										}
									}
									if (idata == 0x07)
									{
										//CAN датчик 99
										byte conN = (byte)(data[lenD + i++] & 0x0F);
										if (conN == 0x01)
										{
											// can99 is read from 1 or 2 little-endian bytes,
											// chosen by the low nibble.
											paket.addSensorUInt64("can99", data[lenD + i++]);
										}
										if (conN == 0x02)
										{
											paket.addSensorUInt64("can99", (UInt32)(data[lenD + i++] + data[lenD + i++] * 256));
										}
									}
									// Visible satellites use high nibble C or D, so the low 5 bits
									// hold up to 31; this mirrors the 0xC0 + count encoding in
									// getMessage.
									if (idata == 0x0C || idata == 0x0D)
									{
										//Количество видимых спутников Satvis
										paket.addSensor("vissat", data[lenD + i++] & 0x1F);
									}
									// Satellites used in the solution use high nibble E or F,
									// decoded the same way.
									if (idata == 0x0E || idata == 0x0F)
									{
										//Количество спутников в решении Sat
										paket.addSensor("sat", data[lenD + i++] & 0x1F);
									}
									if (idata1 == i)
										i = dlisec;
								}
								if (dlisec < i)
									return null;
								lenD += dlisec;
								break;
							}
						#endregion

						#region Секция данных о станциях сотовой связи
						// Communication section, the counterpart of the one getMessage writes
						// under the same tag.
						case 0x3F: // Секция данных о состоянии датчиков связи
							{
								lenD++;
								int dlisec = data[lenD++]; // длина секции
								int i = 0;

								while (i < dlisec)
								{
									int idata = i;
									// Each item is keyed by its high nibble. The idata snapshot
									// below ends the section when an unknown item consumes
									// nothing.
									int data1 = (data[lenD + i] & 0xF0) >> 4;
									if (data1 == 0x01)
									{
										//Тип обнаруженной сети net Nettype
										byte data12 = (byte)(data[lenD + i++] & 0x0F);
										// Network type 4 maps to net = 1 and 6 maps to net = 2;
										// other values add no sensor.
										if (data12 == 0x04)
										{
											paket.addSensor("net", 1);
										}
										if (data12 == 0x06)
										{
											paket.addSensor("net", 2);
										}
									}
									if (data1 == 0x02)
									{
										//Общий уровень сигнала сотовой сети GSM_RSSI 
										byte data12 = (byte)(data[lenD + i++] & 0x0F);

										// The overall signal level is skipped without decoding: 1
										// to 4 data bytes according to the low nibble.
										if (data12 == 0x01)
											i++;
										if (data12 == 0x02)
										{
											i++; i++;
										}
										if (data12 == 0x03)
										{
											i++; i++; i++;
										}
										if (data12 == 0x04)
										{
											i++; i++; i++; i++;
										}
									}
									if (data1 == 0x0C || data1 == 0x0D)
									{
										//Уровень сигнала сотовой сети
										byte gsm = (byte)(data[lenD + i++] & 0x1F);
										// Converts the 0 to 31 level back to a percentage, for
										// example 31 to 100 and 15 to about 48.4.
										paket.addSensor("gsm", gsm * 100.0 / 31);
									}
									if (data1 == 0x03)
									{
										//Уровень сигнала Wi-Fi сети
										byte data12 = (byte)(data[lenD + i++] & 0x0F);
										if (data12 == 0x01)
										{
											// The Wi-Fi level byte is read as signed, so 0xB0
											// becomes -80.
											paket.addSensor("wifi", (sbyte)(data[lenD + i++]));
										}
									}

									if (data1 == 0x04) //// mcc mnc lac cell
									{
										// Cell data is four little-endian 16-bit values: MCC, MNC,
										// LAC and cell. The low nibble of the code is used only as
										// the suffix of the cellid sensor name, not as a length.
										var dataLength = (byte)(data[lenD + i++] & 0x0F);

										var mcc = BitConverter.ToUInt16(new byte[] { data[lenD + i++], data[lenD + i++] }, 0);
										var mnc = BitConverter.ToUInt16(new byte[] { data[lenD + i++], data[lenD + i++] }, 0);
										var lac = BitConverter.ToUInt16(new byte[] { data[lenD + i++], data[lenD + i++] }, 0);
										var cell = BitConverter.ToUInt16(new byte[] { data[lenD + i++], data[lenD + i++] }, 0);
										// The combined "mcc,mnc,lac,cell" text is added only when
										// at least one part is non-zero, while the four separate
										// sensors are always added.
										if (mcc > 0 || mnc > 0 || lac > 0 || cell > 0)
										{
											var cellId = $"{mcc},{mnc},{lac},{cell}";
											paket.addSensor($"cellid{dataLength}", cellId);
										}

										paket.addSensor($"mcc", mcc);
										paket.addSensor($"mnc", mnc);
										paket.addSensor($"lac", lac);
										paket.addSensor($"cell", cell);
									}
									if (idata == i)
										i = dlisec;
								}
								if (dlisec < i)
									return null;
								lenD += dlisec;
								break;
							}
						#endregion

						#region Секция данных от цифровых датчиков
						// Digital sensor section, the counterpart of the one getMessage writes
						// under the same tag.
						case 0x4F: // Секция данных от цифровых датчиков
							{
								lenD++;
								int dlisec = data[lenD++]; // длина секции
								int i = 0;

								while (i < dlisec)
								{
									int idata = i;
									// The high nibble is the kind, and the low nibble is a count
									// whose meaning depends on the kind.
									var kind = data[lenD + i].GetLeftHalf();
									byte qty = data[lenD + i].GetRightHalf();
									i++;

									if (kind == 0x01)
									{
										// Each mask byte yields 8 sensors; byte j, bit k becomes
										// di(k + 1 + 8j). For example 0x12 0x01 0x02 sets di1 = 1
										// and di10 = 1.
										for (int j = 0; j < qty; j++)
										{
											for (int k = 0; k <= 7; k++)
												paket.addSensor($"di{k + 1 + j * 8}", data[lenD + i + j].GetBit(k));
										}
										i += qty;
									}

									if (kind == 0x02)
									{
										for (int j = 0; j < qty; j++)
										{
											for (int k = 0; k <= 7; k++)
												paket.addSensor($"do{k + 1 + j * 8}", data[lenD + i + j].GetBit(k));
										}
										i += qty;
									}

									if (kind == 0x03)
									{
										// For temperatures the low nibble is the sensor number; 0
										// is published as therm100. The value is one signed byte.
										if (qty == 0)
											paket.addSensor("therm100", (sbyte)data[lenD + i]);
										else
											paket.addSensor($"therm{qty}", (sbyte)data[lenD + i]);
										i++;
									}

									// напряжение ai1-ai2
									if (kind == 0x0C || kind == 0x0D)
									{
										// The input number comes from the low 5 bits of the code
										// byte just consumed, so 0xC1 gives ai1 and 0xD2 gives
										// ai18.
										var apnum = (byte)(data[lenD + i - 1] & 0x1F);
										paket.addSensor("ai" + apnum, ParseVoltage(data, lenD + i));
										i += 2;
									}

									// ток ai1-ai2
									if (kind == 0x0E || kind == 0x0F)
									{
										// Codes E/F carry a 4-byte little-endian float instead of
										// BCD, under the same ai numbering from the low 5 bits.
										var apnum = (byte)(data[lenD + i - 1] & 0x1F);
										paket.addSensor("ai" + apnum, data.GetLittleEndianFloat(lenD + i));
										i += 4;
									}

									if (idata == i)
										i = dlisec;
								}
								if (dlisec < i)
									return null;
								lenD += dlisec;
								break;
							}
						#endregion

						#region Секция дополнительных данных
						// Additional data section: counters, RFID, CAN, fuel levels, extra inputs
						// and outputs, extra analogs and extra temperatures.
						case 0x5F: // Секция дополнительных данных
							{
								lenD++;
								int dlisec = data[lenD++]; // длина секции
								int i = 0;

								while (i < dlisec)
								{
									int idata = i;
									byte data1 = (byte)((data[lenD + i] & 0xF0) >> 4);
									// Low nibbles 0 to 9 are counters and 0x0A is RFID; other low
									// nibbles consume only the code byte.
									if (data1 == 0x01) // Счетчики№1-4
									{
										byte data_2 = (byte)(data[lenD + i++] & 0x0F);
										if (data_2 < 0x0A)
										{
											int len1 = data[lenD + i++];

											long value = 0;
											for (int y = 0; y < len1; y++)
											{
												// Little-endian accumulation. For example length 2
												// with bytes 0x2C 0x01 gives 44 + 256 = 300, stored
												// as cnt of that low nibble.
												value += (long)(Math.Pow(256, y) * data[lenD + i++]);
											}
											paket.addSensor("cnt" + data_2, value);
										}
										// Whatever RFID number the device meant, the value is
										// stored as rfid1, matching getMessage, which sends the
										// first RFID found.
										if (data_2 == 0x0A) // RFID
										{
											int len1 = data[lenD + i++];

											UInt64 value = 0;
											for (int y = 0; y < len1; y++)
											{
												value += (UInt64)Math.Pow(256, y) * data[lenD + i++];
											}
											paket.addSensorUInt64("rfid1", value);
										}
									}

									if (data1 == 0x02) // CAN
									{
										// V3_parsing_can reads its own sub-header and returns the
										// index after the bytes it consumed, so the loop continues
										// from there.
										i = V3_parsing_can(data, paket, lenD, i);
									}

									if (data1 == 0x03) // llsN
									{
										var conN = data[lenD + i++] & 0x0F;
										// This code only decodes sub-type 5 as lls1. Other
										// sub-types consume only the code byte, which ends the
										// section through the idata check.
										if (conN == 0x05)
										{
											paket.addSensor("lls1", (data[lenD + i++] + data[lenD + i++] * 256));
										}
									}

									if (data1 == 0x04) // LLSx
									{
										var conN = data[lenD + i++] & 0x0F;
										// The low nibble names the fuel level sensor, so 0x43
										// followed by two bytes gives lls3.
										paket.addSensor("lls" + conN, (data[lenD + i++] + data[lenD + i++] * 256));
									}

									if (data1 == 0x05) // ДОП ДИСКРЕТНЫЕ ВХОДЫ
									{
										byte data_2 = (byte)(data[lenD + i++] & 0x0F);
										// 0x01 - состояние 8 доп. дискретных входов 
										if (data_2 == 0x01)
										{
											// Converting to a binary string and padding to 8
											// characters puts bit 7 first. Walking k from 7 down
											// to 0 maps bit n to dop_di(n+1); for example 0x05
											// sets dop_di1 and dop_di3.
											string val = Convert.ToString(data[lenD + i++], 2);
											while (val.Length < 8)
												val = "0" + val;
											for (int k = 7; k >= 0; k--)
											{
												if (val[k] == '1')
													paket.addSensor($"dop_di{8 - k}", 1);
												else
													paket.addSensor($"dop_di{8 - k}", 0);
											}
										}
										// 0x02 - состояние 16 доп. дискретных входов 
										if (data_2 == 0x02)
										{
											string val = Convert.ToString(data[lenD + i++], 2);

											while (val.Length < 8)
												val = "0" + val;
											string val2 = Convert.ToString(data[lenD + i++], 2);
											while (val2.Length < 8)
												val2 = "0" + val2;

											// The second byte is prepended, so it supplies the
											// higher inputs dop_di9..dop_di16.
											val = val2 + val;

											for (int k = 15; k >= 0; k--)
											{
												if (val[k] == '1')
													paket.addSensor($"dop_di{16 - k}", 1);
												else
													paket.addSensor($"dop_di{16 - k}", 0);
											}
										}
										// 0x03 - состояние 24 доп. дискретных входов 
										if (data_2 == 0x03)
										{
											// The 24-input form builds the same string more
											// compactly with PadLeft. The third byte ends up in
											// front, so it supplies dop_di17..dop_di24.
											string val = Convert.ToString(data[lenD + i++], 2).PadLeft(8, '0');
											val = Convert.ToString(data[lenD + i++], 2).PadLeft(8, '0') + val;
											val = Convert.ToString(data[lenD + i++], 2).PadLeft(8, '0') + val;

											for (int k = 23; k >= 0; k--)
											{
												if (val[k] == '1')
													paket.addSensor($"dop_di{24 - k}", 1);
												else
													paket.addSensor($"dop_di{24 - k}", 0);
											}
										}
										// 0x04 - состояние 32 доп. дискретных входов 
										if (data_2 == 0x04)
										{
											string val = Convert.ToString(data[lenD + i++], 2);
											while (val.Length < 8)
												val = "0" + val;
											string val2 = Convert.ToString(data[lenD + i++], 2);
											while (val2.Length < 8)
												val2 = "0" + val2;
											val = val2 + val;
											string val3 = Convert.ToString(data[lenD + i++], 2);
											while (val3.Length < 8)
												val3 = "0" + val3;
											val = val3 + val;

											string val4 = Convert.ToString(data[lenD + i++], 2);
											while (val4.Length < 8)
												val4 = "0" + val4;
											val = val4 + val;

											for (int k = 31; k >= 0; k--)
											{
												if (val[k] == '1')
													paket.addSensor($"dop_di{32 - k}", 1);
												else
													paket.addSensor($"dop_di{32 - k}", 0);
											}
										}
									}
									// ДОП ДИСКРЕТНЫЕ ВЫХОДЫ
									if (data1 == 0x06)
									{
										byte data_2 = (byte)(data[lenD + i++] & 0x0F);
										// 0x01 - состояние 8 доп. дискретных выходов 
										if (data_2 == 0x01)
										{
											string val = Convert.ToString(data[lenD + i++], 2);
											while (val.Length < 8)
												val = "0" + val;
											for (int k = 7; k >= 0; k--)
											{
												if (val[k] == '1')
													paket.addSensor($"dop_do{8 - k}", 1);
												else
													paket.addSensor($"dop_do{8 - k}", 0);
											}
										}
										// 0x02 - состояние 16 доп. дискретных выходов 
										if (data_2 == 0x02)
										{
											string val = Convert.ToString(data[lenD + i++], 2);
											while (val.Length < 8)
												val = "0" + val;
											string val2 = Convert.ToString(data[lenD + i++], 2);
											while (val2.Length < 8)
												val2 = "0" + val2;
											val = val2 + val;

											for (int k = 15; k >= 0; k--)
											{
												if (val[k] == '1')
													paket.addSensor($"dop_do{16 - k}", 1);
												else
													paket.addSensor($"dop_do{16 - k}", 0);
											}
										}
										// 0x03 - состояние 24 доп. дискретных выходов 
										if (data_2 == 0x03)
										{
											string val = Convert.ToString(data[lenD + i++], 2);
											while (val.Length < 8)
												val = "0" + val;
											string val2 = Convert.ToString(data[lenD + i++], 2);
											while (val2.Length < 8)
												val2 = "0" + val2;
											val = val2 + val;
											val2 = Convert.ToString(data[lenD + i++], 2);
											while (val2.Length < 8)
												val2 = "0" + val2;
											val = val2 + val;

											for (int k = 23; k >= 0; k--)
											{
												if (val[k] == '1')
													paket.addSensor($"dop_do{24 - k}", 1);
												else
													paket.addSensor($"dop_do{24 - k}", 0);
											}
										}
										// 0x04 - состояние 32 доп. дискретных выходов 
										if (data_2 == 0x04)
										{
											string val = Convert.ToString(data[lenD + i++], 2);
											while (val.Length < 8)
												val = "0" + val;
											string val2 = Convert.ToString(data[lenD + i++], 2);
											while (val2.Length < 8)
												val2 = "0" + val2;
											val = val2 + val;
											val2 = Convert.ToString(data[lenD + i++], 2);
											while (val2.Length < 8)
												val2 = "0" + val2;
											val = val2 + val;
											val2 = Convert.ToString(data[lenD + i++], 2);
											while (val2.Length < 8)
												val2 = "0" + val2;
											val = val2 + val;

											for (int k = 31; k >= 0; k--)
											{
												if (val[k] == '1')
													paket.addSensor($"dop_do{32 - k}", 1);
												else
													paket.addSensor($"dop_do{32 - k}", 0);
											}
										}
									}
									// ДОП АНАЛОГОВЫЕ ВХОДЫ
									if (data1 == 0x07)
									{
										// The low nibble numbers the extra analog input, followed
										// by a 4-byte float.
										byte nomer = (byte)(data[lenD + i++] & 0x0F);
										float value5 = BitConverter.ToSingle(new byte[] { data[lenD + i++], data[lenD + i++], data[lenD + i++], data[lenD + i++] }, 0);
										paket.addSensor($"dop_ai{nomer}", value5);
									}

									//ДОП ТЕРМОДАТЧИКИ
									if (data1 == 0x08)
									{
										byte nomer = (byte)(data[lenD + i++] & 0x0F);
										double temper = (sbyte)data[lenD + i++];
										// Extra temperatures are numbered from therm15 upward, so
										// extra sensor 1 becomes therm16. The value is one signed
										// byte.
										paket.addSensor($"therm{nomer + 15}", temper);
									}

									if (idata == i)
										i = dlisec;
								}
								if (dlisec < i)
									return null;
								lenD += dlisec;
								break;
							}
						#endregion

						#region Секция сообщений от устройства
						// Message section from the device: text fragments, message type, photo
						// part number, time and photo bytes. The photo item relies on the items
						// before it in the same section.
						case 0x6F: // Секция сообщений от устройства
							{
								lenD++;
								int dlisec = data[lenD++]; // длина секции
								int i = 0;
								int type_sms = 0;
								int photoarcp_num = 0;
								DateTime dateTime2 = DateTime.MinValue;
								while (i < dlisec)
								{
									int idata = i;
									byte idata5 = (byte)((data[lenD + i] & 0xF0) >> 4);
									//Код части сообщения Msg_Data
									if (idata5 == 0x01)
									{
										// The low nibble is the number of characters. Each byte
										// becomes the char with the same code, and the text
										// accumulates across fragments and across 0x6F sections of
										// the packet.
										byte slen = (byte)(data[lenD + i++] & 0x0F);
										for (int k = 0; k < slen; k++)
										{
											text += (Convert.ToChar(data[lenD + i++]).ToString());
										}
									}
									// These items check the whole code byte, not just the nibble;
									// each is followed by a 4-byte value read by
									// ByteConverter.getIntFromLI.
									if (idata5 == 0x02 && data[lenD + i] == 0x24)
									{
										i++;
										type_sms = ByteConverter.getIntFromLI(data, lenD + i);
										i += 4;
									}
									if (idata5 == 0x03 && data[lenD + i] == 0x34)
									{
										i++;
										photoarcp_num = ByteConverter.getIntFromLI(data, lenD + i);
										i += 4;
									}
									if (idata5 == 0x04 && data[lenD + i] == 0x44)
									{
										//Абсолютное время Time_T Unix-style
										i++;
										long tmpvar = (long)(data[lenD + i++] + data[lenD + i++] * 256 + data[lenD + i++] * 256 * 256) + (long)(data[lenD + i++] * 256 * 256 * 256);
										DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
										dateTime2 = dt.AddSeconds(tmpvar);
									}
									if (idata5 == 0x05 && data[lenD + i] == 0x50)
									{
										i++;
										// Everything after the 0x50 code up to the end of the
										// section is photo data. Part number 0 first opens a new
										// photo with the time, text and type read so far, then the
										// bytes are appended.
										int length_p = dlisec - i;
										if (photoarcp_num == 0)
											ToNewPhoto(dateTime2, text, type_sms);
										ToAppendPhoto(data, lenD + i, length_p, photoarcp_num);
										i += length_p;
									}

									if (idata == i)
										i = dlisec;
								}
								if (dlisec < i)
									return null;
								lenD += dlisec;
								break;
							}
						#endregion

						#region Диагностическая секция
						// Diagnostic section: per-satellite signal levels, tracked satellites, bad
						// satellite count, antenna state and HDOP.
						case 0x7F: // Диагностическая секция
							{
								lenD++;
								int dlisec = data[lenD++]; // длина секции
								int i = 0;

								while (i < dlisec)
								{
									int idata = i;
									byte cnt = data[lenD + i];
									i++;

									// The first count is in bytes, two per satellite, so the loop
									// steps by 2. An SNR byte of 0xFF is published as -1;
									// otherwise both satellite number and SNR are BCD.
									for (int k = 0; k < cnt; k += 2)
									{
										var satNumber = data[lenD + i++];
										var snrBcd = data[lenD + i++];
										int snr = -1;
										if (snrBcd != 255)
											snr = snrBcd.ConvertFromBcd();
										paket.addSensor($"debug_vissat_snr_{satNumber.ConvertFromBcd()}", snr);
									}

									// The second count is in satellites, one BCD number each, and
									// each satellite is flagged as tracked with the value 1.
									cnt = data[lenD + i++];
									for (int k = 0; k < cnt; k++)
									{
										paket.addSensor($"debug_trksat_{data[lenD + i++].ConvertFromBcd()}", 1);
									}

									paket.addSensor($"debug_bad_sat", data[lenD + i++]);
									paket.addSensor($"debug_gps_ant_state", data[lenD + i++]);
									int hdop = 99;
									// HDOP is BCD in tenths. 0x99 is kept as 99, so it is
									// published as 9.9, and for example 0x12 gives 1.2.
									var hb = data[lenD + i++];
									if (hb != 0x99) hdop = hb.ConvertFromBcd();
									paket.addSensor($"debug_hdop", hdop / 10.0);

									if (idata == i)
										i = dlisec;
								}
								if (dlisec < i)
									return null;
								lenD += dlisec;
								break;
							}
						#endregion

						#region Секция данных датчиков. 3D акселерометр, дополнительные аналоговые входы, сотовые сети
						// Accelerometer, extra analog and extra counter section. Each item's low
						// nibble is a length, and unrecognized lengths are skipped by that length.
						case 0x8F:
							{
								lenD++;
								int dlisec = data[lenD++]; // длина секции
								int i = 0;

								while (i < dlisec)
								{
									var i_start = i;
									byte type = (byte)((data[lenD + i] & 0xF0) >> 4);

									// A type of 0 is treated as padding and ends the section.
									if (type == 0x00)
									{
										i = dlisec;
										break;
									}

									if (type == 0x01)
									{
										// Amplitudes are signed 16-bit values in hundredths. A
										// length of 8 carries only the X and Y axes, 12 adds Z;
										// for example a raw value of 150 gives 1.5.
										int amplitudeDataLength = data[lenD + i++] & 0x0F;
										switch (amplitudeDataLength)
										{
											case 0x08:
												paket.addSensor("acc_x_max", ByteConverter.getShortFromLI(data, lenD + i) / 100.0);
												i += 2;
												paket.addSensor("acc_x_min", ByteConverter.getShortFromLI(data, lenD + i) / 100.0);
												i += 2;
												paket.addSensor("acc_y_max", (ByteConverter.getShortFromLI(data, lenD + i) / 100.0));
												i += 2;
												paket.addSensor("acc_y_min", (ByteConverter.getShortFromLI(data, lenD + i) / 100.0));
												i += 2;
												break;
											case 0x0C:
												paket.addSensor("acc_x_max", ByteConverter.getShortFromLI(data, lenD + i) / 100.0);
												i += 2;
												paket.addSensor("acc_x_min", ByteConverter.getShortFromLI(data, lenD + i) / 100.0);
												i += 2;
												paket.addSensor("acc_y_max", (ByteConverter.getShortFromLI(data, lenD + i) / 100.0));
												i += 2;
												paket.addSensor("acc_y_min", (ByteConverter.getShortFromLI(data, lenD + i) / 100.0));
												i += 2;
												paket.addSensor("acc_z_max", (ByteConverter.getShortFromLI(data, lenD + i) / 100.0));
												i += 2;
												paket.addSensor("acc_z_min", (ByteConverter.getShortFromLI(data, lenD + i) / 100.0));
												i += 2;
												break;
											default:
												i += amplitudeDataLength;
												break;
										}
									}

									if (type == 0x02)
									{
										// A length of 1 is one byte in tenths, so 25 gives 2.5.
										int thresholdsDataLength = data[lenD + i++] & 0x0F;
										switch (thresholdsDataLength)
										{
											case 0x01:
												paket.addSensor("asi15_max", data[lenD + i++] / 10.0);
												break;
											default:
												i += thresholdsDataLength;
												break;
										}
									}

									if (type == 0x03)
									{
										// A length of 3 gives the three basic event counters; 8
										// adds left and right turns and impacts per axis.
										int countersDataLength = data[lenD + i++] & 0x0F;
										switch (countersDataLength)
										{
											case 0x03:
												paket.addSensor("cnt_acc", data[lenD + i++]);
												paket.addSensor("cnt_brake", data[lenD + i++]);
												paket.addSensor("cnt_acc_y", data[lenD + i++]);
												break;
											case 0x08:
												paket.addSensor("cnt_acc", data[lenD + i++]);
												paket.addSensor("cnt_brake", data[lenD + i++]);
												paket.addSensor("cnt_acc_y", data[lenD + i++]);
												paket.addSensor("cnt_acc_y_left", data[lenD + i++]);
												paket.addSensor("cnt_acc_y_right", data[lenD + i++]);
												paket.addSensor("cnt_impact_x", data[lenD + i++]);
												paket.addSensor("cnt_impact_y", data[lenD + i++]);
												paket.addSensor("cnt_impact_z", data[lenD + i++]);
												break;
											default:
												i += countersDataLength;
												break;
										}
									}

									if (type == 0x04)
									{
										int additionalActionsDataLength = data[lenD + i++] & 0x0F;
										switch (additionalActionsDataLength)
										{
											case 0x02:
												// act2 from this section replaces the 0 default set
												// at the start of decoding.
												paket.addSensor("act2", ByteConverter.getShortFromLI(data, lenD + i));
												i += 2;
												break;
											default:
												i += additionalActionsDataLength;
												break;
										}
									}

									if (type == 0x05)
									{
										int additionalAnalogInputDataLength = data[lenD + i++] & 0x0F;
										switch (additionalAnalogInputDataLength)
										{
											case 0x06:
												// A length of 6 is two groups of three bytes: a
												// 16-bit value followed by a byte in tenths. Note
												// the naming order ai11, ai13, ai12, ai14.
												paket.addSensor("ai11", ByteConverter.getShortFromLI(data, lenD + i));
												i += 2;
												paket.addSensor("ai13", data[lenD + i] / 10.0);
												i++;
												paket.addSensor("ai12", ByteConverter.getShortFromLI(data, lenD + i));
												i += 2;
												paket.addSensor("ai14", data[lenD + i] / 10.0);
												i++;
												break;
											default:
												i += additionalAnalogInputDataLength;
												break;
										}
									}

									if (type == 0x06)
									{
										// A length of 15 is three groups of a 16-bit value, a byte
										// in tenths and another 16-bit value, named
										// ai15/ai18/ai21, ai16/ai19/ai22 and ai17/ai20/ai23.
										int cellularNetworkDataLength = data[lenD + i++] & 0x0F;
										switch (cellularNetworkDataLength)
										{
											case 0x0F:
												paket.addSensor("ai15", ByteConverter.getShortFromLI(data, lenD + i));
												i += 2;
												paket.addSensor("ai18", data[lenD + i] / 10.0);
												i++;
												paket.addSensor("ai21", ByteConverter.getShortFromLI(data, lenD + i));
												i += 2;
												paket.addSensor("ai16", ByteConverter.getShortFromLI(data, lenD + i));
												i += 2;
												paket.addSensor("ai19", data[lenD + i] / 10.0);
												i++;
												paket.addSensor("ai22", ByteConverter.getShortFromLI(data, lenD + i));
												i += 2;
												paket.addSensor("ai17", ByteConverter.getShortFromLI(data, lenD + i));
												i += 2;
												paket.addSensor("ai20", data[lenD + i] / 10.0);
												i++;
												paket.addSensor("ai23", ByteConverter.getShortFromLI(data, lenD + i));
												i += 2;

												break;
											default:
												i += cellularNetworkDataLength;
												break;
										}
									}
									if (i_start == i)
										i = dlisec;
								}
								if (dlisec < i)
									return null;
								lenD += dlisec;
								break;
							}
						#endregion

						#region Секция данных датчиков BLE
						case 0xDF:
							ParseBleData(paket, data, ref lenD);
							break;
						#endregion

						#region Секция данных датчиков MOVON MDAS-9
						case 0xEF:
							ParseMovonMdas9Data(paket, data, ref lenD);
							break;
						#endregion

						#region Секция данных аккаунта пользователя
						// User account section. Its length byte follows the tag, and lenD is
						// advanced by it at the end even if parsing stopped part-way.
						case 0xAF:
							lenD++; // Пропускаем байт тэга
							byte userDataLength = data[lenD++]; // Получаем длину секции данных аккаунта

							int ind = 0;
							try
							{
								// In byte 0, bits 2 to 3 equal to 10 mean key data is present, and
								// its bits 0 to 1 become act1. Bits 6 to 7 equal to 10 mean a
								// message is present, and its bits 4 to 5 become act2.
								bool isRfidKeyboardPresent = false;
								bool isMsgPresent = false;

								// байт 0: Код датчика связи и состояние. Код определяет группу связанных данных:
								if ((data[lenD] & 0x0C) == 0x08)
								{
									isRfidKeyboardPresent = true;
								}
								if ((data[lenD] & 0xC0) == 0x80)
								{
									isMsgPresent = true;
								}

								if (isRfidKeyboardPresent)
								{
									paket.addSensor("act1", data[lenD] & 0x03);
								}
								if (isMsgPresent)
								{
									paket.addSensor("act2", (data[lenD] & 0x30) >> 4);
								}
								ind++;

								// байт 1: 
								paket.addSensor("di10", ByteConverter.getBit(data[lenD + ind], 0));
								paket.addSensor("di11", ByteConverter.getBit(data[lenD + ind], 1));
								paket.addSensor("di12", ByteConverter.getBit(data[lenD + ind], 2));
								paket.addSensor("di13", ByteConverter.getBit(data[lenD + ind], 4));
								// Bits 0, 1, 2 and 4 of byte 1 become di10 to di13. Byte 2 is
								// skipped unread.
								ind += 2;

								// байт 3: признак наличия данных ключа
								int data11 = data[lenD + ind++];
								// далее: длина и данные ключа, длина и данные сообщения
								if (data11 == 0x01 && userDataLength > ind)
								{
									try
									{
										// The layout is a key length, key bytes, a message length
										// and message bytes. The message length is read right
										// after the key, and ind only counts the two length bytes
										// here; the key and message bytes are added in one step
										// further down.
										int lenKey = data[lenD + ind++];
										byte[] key = new byte[lenKey];
										for (int i = 0; i < lenKey; i++)
										{
											key[i] = data[lenD + ind + i];
										}

										int lenMSG = data[lenD + ind++ + lenKey];
										byte[] msg = new byte[lenMSG];
										for (int i = 0; i < lenMSG; i++)
										{
											msg[i] = data[lenD + ind + lenKey + i];
										}

										// Both key and message are windows-1251 text. The key text
										// is cut to 11 characters starting at position 3 and
										// parsed as a number; if that fails, no rfid2 is added.
										var utf8 = Encoding.GetEncoding("UTF-8");
										var windows = Encoding.GetEncoding("Windows-1251");

										if (lenKey > 0)
										{
											try
											{
												byte[] utf8bytes = Encoding.Convert(windows, utf8, key);
												paket.addSensorUInt64("rfid2", UInt64.Parse(utf8.GetString(utf8bytes).Substring(3, 11)));
											}
											catch
											{
											}
										}

										if (lenMSG > 0)
										{
											try
											{
												byte[] utf8bytes = Encoding.Convert(windows, utf8, msg);
												paket.addSensor("sometext1", utf8.GetString(utf8bytes));
											}
											catch
											{
											}
										}

										ind += lenKey + lenMSG;
									}
									catch
									{
									}
								}

								else
								{
									// Without key data rfid2 is still published, as 0.
									paket.addSensorUInt64("rfid2", 0);
								}

								// признак наличия данных второго ключа
								int data12 = data[lenD + ind++];

								// далее: длина и данные второго ключа, длина и данные сообщения
								if (data12 == 0x01 && userDataLength > ind)
								{
									// The second key uses the same layout and goes to rfid3 and
									// sometext2. Any failure is swallowed and leaves ind where it
									// stopped.
									try
									{
										int lenKey = data[lenD + ind++];
										byte[] key = new byte[lenKey];
										for (int i = 0; i < lenKey; i++)
										{
											key[i] = data[lenD + ind + i];
										}

										int lenMSG = data[lenD + ind++ + lenKey];
										byte[] msg = new byte[lenMSG];
										for (int i = 0; i < lenMSG; i++)
										{
											msg[i] = data[lenD + ind + lenKey + i];
										}

										var utf8 = Encoding.GetEncoding("UTF-8");
										var windows = Encoding.GetEncoding("Windows-1251");

										if (lenKey > 0)
										{
											try
											{
												byte[] utf8bytes = Encoding.Convert(windows, utf8, key);
												paket.addSensorUInt64("rfid3", UInt64.Parse(utf8.GetString(utf8bytes).Substring(3, 11)));
											}
											catch
											{
											}
										}

										if (lenMSG > 0)
										{
											try
											{
												byte[] utf8bytes = Encoding.Convert(windows, utf8, msg);
												paket.addSensor("sometext2", utf8.GetString(utf8bytes));
											}
											catch
											{
											}
										}

										ind += lenKey + lenMSG;
									}
									catch
									{
									}
								}
								else
								{
									// Without a second key rfid3 is published as 0.
									paket.addSensorUInt64("rfid3", 0);
								}
							}
							catch
							{
							}


							// Reading past the declared length rejects the packet; exceptions
							// inside the section are ignored.
							if (userDataLength < ind)
								return null;
							lenD += userDataLength;
							break;
						#endregion

						#region Секция данных CAN
						// CAN section: the high nibble of each item numbers the CAN sensor, and
						// the low nibble gives 1 to 6 little-endian bytes. For example 0x32 0x10
						// 0x27 gives can3 = 10000.
						case 0xCF:
							{
								lenD++;
								var dataSectionLength = data[lenD++];
								int dataLength = 0;

								while (dataLength < dataSectionLength)
								{
									int codeStartIndex = dataLength;
									byte idata = (byte)((data[lenD + dataLength] & 0xF0) >> 4);

									byte strlen = (byte)(data[lenD + dataLength++] & 0x0F);

									//Функциональный датчик 0...6 CANn
									if (strlen == 0x01)
									{
										paket.addSensorUInt64("can" + idata, data[lenD + dataLength++]);
									}

									if (strlen == 0x02)
									{
										paket.addSensorUInt64("can" + idata, (data[lenD + dataLength++] + data[lenD + dataLength++] * 256UL));
									}

									if (strlen == 0x03)
									{
										paket.addSensorUInt64("can" + idata, (data[lenD + dataLength++] + data[lenD + dataLength++] * 256UL + data[lenD + dataLength++] * 256UL * 256UL));
									}

									if (strlen == 0x04)
									{
										paket.addSensorUInt64("can" + idata, (data[lenD + dataLength++] + data[lenD + dataLength++] * 256UL + data[lenD + dataLength++] * 256UL * 256UL + data[lenD + dataLength++] * 256UL * 256UL * 256UL));
									}

									if (strlen == 0x05)
									{
										paket.addSensorUInt64("can" + idata, (data[lenD + dataLength++] + data[lenD + dataLength++] * 256UL + data[lenD + dataLength++] * 256UL * 256UL + data[lenD + dataLength++] * 256UL * 256UL * 256UL + data[lenD + dataLength++] * 256UL * 256UL * 256UL * 256UL));
									}

									if (strlen == 0x06)
									{
										paket.addSensorUInt64("can" + idata, (data[lenD + dataLength++] + data[lenD + dataLength++] * 256UL + data[lenD + dataLength++] * 256UL * 256UL + data[lenD + dataLength++] * 256UL * 256UL * 256UL + data[lenD + dataLength++] * 256UL * 256UL * 256UL * 256UL + data[lenD + dataLength++] * 256UL * 256UL * 256UL * 256UL * 256UL));
									}

									// A length outside 1 to 6 consumes only the code byte and ends
									// the section.
									if (codeStartIndex == dataLength)
										dataLength = dataSectionLength;
								}

								if (dataSectionLength < dataLength)
									return null;

								lenD += dataSectionLength;

								break;
							}
						#endregion

						#region Секция данных универсальных датчиков
						// The helper advances lenD itself, either to where its items ended or,
						// after an error, to the declared end.
						case 0x9F: // Секция данных универсальных датчиков
						{
							ParseUniversalSensorsData(paket, data, ref lenD);
							break;
						}
						#endregion

						// Unknown tags are skipped by their length byte, so sections added later
						// do not stop the decoding of the rest.
						default:
							lenD++;
							int lenn = data[lenD++];
							lenD += lenn;
							break;
					}


					// A pass that leaves lenD where it was would loop forever, so the packet is
					// rejected instead.
					if (prLenD == lenD)
						return null;
				}

				#region старый формат
				// Without a Nav_State of 3 the record is given sat = 0, which getMessage reads
				// back as no fix.
				if (!NAV)
				{
					paket.addSensor("sat", 0);
				}
				#endregion
			}
			catch (Exception e)
			{
				// Any exception, including an index past the end of data, rejects the packet after
				// logging.
				ToLog("razbor_fort_v3_1 error", e);
				return null;
			}
			return paket;
		}


		/// <summary>
		/// Turns DDMM.mmm into decimal degrees, keeping the sign. For example 5530 gives 55 + 30/60
		/// = 55.5, and -3745.6 gives -37.76.
		/// </summary>
		private double ConvertFromFortLatLon(double value)
		{
			var absValue = Math.Abs(value);
			int degree = (int)(absValue / 100);
			absValue -= (degree * 100);
			absValue = degree + (absValue / 60);
			if (value < 0)
			{
				return -1 * absValue;
			}
			return absValue;
		}

		/// <summary>
		/// Обработка CAN датчиков
		/// </summary>
		private static int V3_parsing_can(byte[] data, MTInfo paket, int lenD, int l5f)
		{
			// The low nibble of the code selects the layout, and the next byte is the data length;
			// the returned index points behind what was read. For other layouts only these two
			// bytes are consumed.
			int conN = data[lenD + l5f++] & 0x0F;
			int len = data[lenD + l5f++];

			if (conN == 0x01) // данные получены по протоколу can 1939
			{
				// Layout 1 packs speed, pedal position, 6 BCD bytes of total distance in tenths,
				// tank level, 2 BCD bytes of engine speed, a 4-byte weight block, 6 BCD bytes of
				// engine hours in hundredths, 6 BCD bytes of distance in hundredths and a
				// temperature byte offset by 40.
				if (len == 0x1C) // Данные по шине CAN
				{
					paket.addSensor("can_speed", data[lenD + l5f++]); //Скорость
					paket.addSensor("can_gas", data[lenD + l5f++]); //Педаль подачи топлива

					string txt = ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) +
								 ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]); // Пробег общий, метры
					// For example BCD bytes 00 00 01 23 45 67 give "000001234567", which becomes
					// 123456.7.
					paket.addSensor("can_drt", double.Parse(txt) / 10.0); //Пробег общий, метры

					byte tank1 = data[lenD + l5f++]; // Уровень топлива в баке 1
					// A tank level of 0 is not published.
					if (tank1 > 0)
						paket.addSensor("can_tank1", tank1);

					txt = ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]); // Обороты двигателя
					// Engine speed is four BCD digits, so 0x12 0x50 gives 1250.
					paket.addSensor("can_rpm", int.Parse(txt));

					// A non-zero first byte of the weight block puts the axle number in its high
					// nibble and a 3-byte big-endian weight in tenths after it. Both paths skip
					// the 4 bytes, so the following fields stay aligned.
					if (data[lenD + l5f] != 0)
					{
						try
						{
							int weight = (data[lenD + l5f + 1] * 256 * 256) + (data[lenD + l5f + 2] * 256) + data[lenD + l5f + 3];
							paket.addSensor("can_weight" + ((data[lenD + l5f] & 0xF0) >> 4), weight / 10.0);
						}
						catch
						{
						}
						l5f++;
						l5f++;
						l5f++;
						l5f++;
					}
					else
					{
						l5f++;
						l5f++;
						l5f++;
						l5f++;
					}

					txt = ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) +
						  ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]); // Моточасы
					paket.addSensor("can_mh", double.Parse(txt) / 100.0); //Моточасы

					txt = ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) +
						  ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]); // Пробег
					paket.addSensor("can_dist", double.Parse(txt) / 100.0); //Пробег

					// The temperature byte is offset by 40, so 0x5A (90) gives 50.
					paket.addSensor("can_eng_temp", data[lenD + l5f++] - 40); //Температура двигателя
				}
				// A length of 0x14 is read with exactly the same fields as the 0x1C layout above.
				if (len == 0x14) // Данные по шине CAN
				{
					paket.addSensor("can_speed", data[lenD + l5f++]); //Скорость
					paket.addSensor("can_gas", data[lenD + l5f++]); //Педаль подачи топлива

					string txt = ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) +
								 ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]); // Пробег общий, метры
					paket.addSensor("can_drt", double.Parse(txt) / 10.0); //Пробег общий, метры

					byte tank1 = data[lenD + l5f++]; // Уровень топлива в баке 1
					if (tank1 > 0)
						paket.addSensor("can_tank1", tank1);

					txt = ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]); // Обороты двигателя
					paket.addSensor("can_rpm", int.Parse(txt));

					if (data[lenD + l5f] != 0)
					{
						try
						{
							int weight = (data[lenD + l5f + 1] * 256 * 256) + (data[lenD + l5f + 2] * 256) + data[lenD + l5f + 3];
							paket.addSensor("can_weight" + ((data[lenD + l5f] & 0xF0) >> 4), weight / 10.0);
						}
						catch
						{
						}
						l5f++;
						l5f++;
						l5f++;
						l5f++;
					}
					else
					{
						l5f++;
						l5f++;
						l5f++;
						l5f++;
					}

					txt = ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) +
						  ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]); // Моточасы
					paket.addSensor("can_mh", double.Parse(txt) / 100.0); //Моточасы

					txt = ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) +
						  ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]) + ConvertBCDtoStr(data[lenD + l5f++]); // Пробег
					paket.addSensor("can_dist", double.Parse(txt) / 100.0); //Пробег

					paket.addSensor("can_eng_temp", data[lenD + l5f++] - 40); //Температура двигателя
				}
			}

			if (conN == 0x02) //сырые данные
			{
				// Layout 2 is flag-driven. lenCANsector marks the flag byte, and the weight loop
				// below stops once len bytes from there are used up.
				int lenCANsector = l5f;
				byte flag = data[lenD + l5f++];
				// Bit 7 brings speed, 16-bit little-endian engine speed and a temperature offset
				// by 40, 4 bytes in all.
				if ((flag & (1 << 7)) > 0)
				{
					paket.addSensor("can_speed", data[lenD + l5f++]);				//Скорость
					int rpm = data[lenD + l5f++] + data[lenD + l5f++] * 256;
					paket.addSensor("can_rpm", rpm);								//Обороты двигателя
					paket.addSensor("can_eng_temp", (data[lenD + l5f++] - 40));		//Температура двигателя
				}
				if ((flag & (1 << 6)) > 0)
				{
					UInt32 drt = (UInt32)(data[lenD + l5f++] + data[lenD + l5f++] * 256 + data[lenD + l5f++] * 256 * 256) + (UInt32)(data[lenD + l5f++] * 256 * 256 * 256);
					// Bits 6, 5 and 4 each add a 4-byte little-endian counter, scaled by 1/2, 1/20
					// and 1/200 respectively.
					paket.addSensor("can_drt", drt / 2.0);							//Пробег общий, метры
				}
				if ((flag & (1 << 5)) > 0)
				{
					UInt32 mh = (UInt32)(data[lenD + l5f++] + data[lenD + l5f++] * 256 + data[lenD + l5f++] * 256 * 256) + (UInt32)(data[lenD + l5f++] * 256 * 256 * 256);
					paket.addSensor("can_mh", mh / 20.0);						//Моточасы
				}
				if ((flag & (1 << 4)) > 0)
				{
					UInt32 dist = (UInt32)(data[lenD + l5f++] + data[lenD + l5f++] * 256 + data[lenD + l5f++] * 256 * 256) + (UInt32)(data[lenD + l5f++] * 256 * 256 * 256);
					paket.addSensor("can_dist", dist / 200.0);					//Пробег
				}
				// Bits 1 to 3 hold the number of tank bytes that follow, 0 to 7, each in steps of
				// 0.4. For example 250 gives 100.
				byte count_tank = (byte)((flag >> 1) & 0x07);
				for (int i = 1; i <= count_tank; i++)
				{
					paket.addSensor("can_tank" + i, data[lenD + l5f++] * 0.4);		//Уровень топлива
				}

				if ((flag & 1) > 0)
				{
					int n = 1;
					// With bit 0 set, 3-byte little-endian weights in halves are read as
					// can_weight1, can_weight2 and so on until len bytes are used.
					while (l5f - lenCANsector < len)
					{
						try
						{
							int weight = data[lenD + l5f++] + data[lenD + l5f++] * 256 + data[lenD + l5f++] * 256 * 256;
							paket.addSensor("can_weight" + n++, weight / 2d);
						}
						catch
						{
						}
					}
				}
			}
			return l5f;
		}


		/// <summary>
		/// Парсинг данных датчиков BLE
		/// </summary>
		private void ParseBleData(MTInfo result, byte[] packet, ref int sectionStartIndex)
		{
			// sectionStartIndex - индекс тэга
			int i = sectionStartIndex + 1; // стартовый индекс блока данных сенсоров BLE
			// The total length counts the tag and the length byte, so the end index is the tag
			// position plus 2 plus the declared data length.
			int sectionLength = 2 + packet[i++];

			try
			{
				byte sensorNumber = packet[i++];
				// One sensor number per section. Parameters are named from it with fixed offsets;
				// sensor 3, for example, gives freq203, therm203, can303 and can353.
				int sensorPrefixValue = 200 + sensorNumber;

				while (i < sectionStartIndex + sectionLength)
				{
					// Each parameter is a type byte followed by a fixed-size little-endian value
					// whose size depends on the type. Frequency, fuel and temperature are scaled
					// to thousandths or tenths.
					BluetoothParamType paramType = (BluetoothParamType)packet[i++];
					switch (paramType)
					{
						case BluetoothParamType.Frequency: // частота
							result.addSensor($"freq{sensorPrefixValue}", packet.GetLittleEndianUint(i) / 1000d);
							i += 4;
							break;
						case BluetoothParamType.Temperature: // температура
							result.addSensor($"therm{sensorPrefixValue}", packet.GetLittleEndianShort(i) / 10d);
							i += 2;
							break;
						case BluetoothParamType.MalfunctionMask: // маска неисправностей
							result.addSensor($"can{300 + sensorNumber}", packet.GetLittleEndianUint(i));
							i += 4;
							break;
						case BluetoothParamType.UnitEventsMask: // маска событий модуля
							result.addSensor($"can{310 + sensorNumber}", packet.GetLittleEndianUint(i));
							i += 4;
							break;
						case BluetoothParamType.TotalFuelConsumption: // общий расход топлива
							result.addSensor($"cnt{sensorPrefixValue}", packet.GetLittleEndianUint(i) / 1000d);
							i += 4;
							break;
						case BluetoothParamType.BatteryLevel: // заряд батареи
							result.addSensor($"can{320 + sensorNumber}", packet[i]);
							i++;
							break;
						case BluetoothParamType.PneumaticSystemPressure: // давление в пневмосистеме
							result.addSensor($"can{330 + sensorNumber}", packet.GetLittleEndianUshort(i) / 10d);
							i += 2;
							break;
						case BluetoothParamType.DeflectionAngle: // угол отклонения
							result.addSensor($"can{340 + sensorNumber}", packet.GetLittleEndianUshort(i) / 10d);
							i += 2;
							break;
						case BluetoothParamType.BatteryPower: // напряжение батареи
							result.addSensor($"can{350 + sensorNumber}", packet.GetLittleEndianUshort(i) / 10d);
							i += 2;
							break;
						default:
							// An unknown type ends decoding of this section, because its size is
							// unknown. Values read before it stay in the record.
							throw new Exception($"Неизвестный тип параметра ({paramType}).");
					}
				}
			}
			catch (Exception ex)
			{
				ToLog("Ошибка обработки секции \"Датчики BLE\": " + ex.Message, ex);
			}

			// The index always moves to the declared section end, whether decoding succeeded or
			// stopped on an error.
			sectionStartIndex = sectionStartIndex + sectionLength;
		}

		/// <summary>
		/// Парсинг данных датчиков MOVON MDAS-9
		/// </summary>
		private void ParseMovonMdas9Data(MTInfo result, byte[] packet, ref int sectionStartIndex)
		{
			// sectionStartIndex - индекс тэга
			int i = sectionStartIndex + 1; // стартовый индекс блока данных
			// Fixed layout: two flag bytes for di500 to di509, then three value bytes.
			int sectionLength = 2 + packet[i++];

			try
			{
				// di500 - бит 0
				result.addSensor("di500", ((packet[i] & 0x01) == 0) ? 0 : 1);
				// di501 - бит 1
				result.addSensor("di501", ((packet[i] & 0x02) == 0) ? 0 : 1);
				// di502 - бит 2
				result.addSensor("di502", ((packet[i] & 0x04) == 0) ? 0 : 1);
				// di503 - бит 3
				result.addSensor("di503", ((packet[i] & 0x08) == 0) ? 0 : 1);
				// di504 - бит 4
				result.addSensor("di504", ((packet[i] & 0x10) == 0) ? 0 : 1);
				// di505 - бит 5
				result.addSensor("di505", ((packet[i] & 0x20) == 0) ? 0 : 1);
				// di506 - бит 6
				result.addSensor("di506", ((packet[i] & 0x40) == 0) ? 0 : 1);
				// di507 - бит 7
				result.addSensor("di507", ((packet[i] & 0x80) == 0) ? 0 : 1);
				i++;

				// di508 - бит 0
				result.addSensor("di508", ((packet[i] & 0x01) == 0) ? 0 : 1);
				// di509 - бит 1
				result.addSensor("di509", ((packet[i] & 0x02) == 0) ? 0 : 1);
				// can500 is in tenths, can501 is raw, and can502 is offset by 128, so 0x80 gives
				// 0.
				i++;

				// CAN500
				result.addSensor("can500", packet[i++] * 0.1);
				// CAN501
				result.addSensor("can501", packet[i++]);
				// CAN502
				result.addSensor("can502", packet[i++] - 128);
			}
			catch (Exception ex)
			{
				ToLog("Ошибка обработки секции \"MOVON MDAS-9\": " + ex.Message, ex);
			}

			// As with BLE, the next section starts at the declared end regardless of errors.
			sectionStartIndex = sectionStartIndex + sectionLength;
		}

		/// <summary>
		/// Заполняет геозоны по значению универсального датчика №148. 
		/// </summary>
		/// <remarks>
		/// Значение датчика может содержать в себе сразу две причины срабатывания: первую (значение / 1000) и вторую (значение % 1000).
		/// </remarks>
		private void FillGeofencesEntries(MTInfo result, uint reasonValue)
		{
			// For example 301405 splits into 301 and 405, so can601 = 2 and can602 = 6. A value
			// below 1000 has only a first reason.
			uint firstReason = 0;
			uint secondReason = 0;
			if (reasonValue < 1000)
			{
				firstReason = reasonValue;
			}
			else
			{
				firstReason = reasonValue / 1000;
				secondReason = reasonValue % 1000;
			}
			result.addSensor("can601", GetGeofenceValue(firstReason, secondReason, 300, 350));
			result.addSensor("can602", GetGeofenceValue(firstReason, secondReason, 400, 450));
		}

		/// <summary>
		/// The first reason takes priority when both fall in range. The result is 1 to 51 for
		/// reasons minValue to maxValue, and 0 when neither does.
		/// </summary>
		private uint GetGeofenceValue(uint firstReason, uint secondReason, uint minValue, uint maxValue)
		{
			uint result = 0;
			if (firstReason >= minValue && firstReason <= maxValue)
			{
				result = firstReason - minValue + 1;
			}
			else if (secondReason >= minValue && secondReason <= maxValue)
			{
				result = secondReason - minValue + 1;
			}
			return result;
		}

		/// <summary>
		/// Парсинг данных универсальных датчиков
		/// </summary>
		private void ParseUniversalSensorsData(MTInfo result, byte[] packet, ref int sectionStartIndex)
		{
			// sectionStartIndex - индекс тэга
			int i = sectionStartIndex + 2; // стартовый индекс блока данных
			// Here the length is read from the byte after the tag, and items start two bytes after
			// the tag.
			int sectionLength = packet[sectionStartIndex + 1];

			try
			{
				// Each item is a 2-byte little-endian sensor id, a type byte and a value whose
				// size depends on the type. Item ids 151, 152, 177 and 178 carry fixed-size values
				// and ignore the type byte.
				int lengthToRead = sectionStartIndex + 2 + sectionLength;
				while (i < lengthToRead)
				{
					int universalSensorId = packet.GetLittleEndianUshort(i);
					i += 2;
					int universalSensorDataType = packet[i];
					i++;
					string paramName = string.Empty;
					// The final value is the raw value times the multiplier, plus the increment.
					double multiplier = 1.0;
					double increment = 0;
					bool isNumberParam = true;

					switch (universalSensorId)
					{
						case 1: //Текстовое содержимое от устройства
							paramName = "device_msg";
							break;
						case 5:
						case 6:
						case 7:
						case 8:
						case 9:
						case 10:
						case 11:
						case 12: //Данные ДУТ
							// Ids 5 to 20 map to can359 to can374 unscaled.
							paramName = $"can{354 + universalSensorId}";
							break;
						case 13:
						case 14:
						case 15:
						case 16:
						case 17:
						case 18:
						case 19:
						case 20: //Данные ДУТ
							paramName = $"can{354 + universalSensorId}";
							break;

						case 29:
						case 30:
						case 31:
						case 32:
						case 33:
						case 34:
						case 35:
						case 36: //Данные ДУТ
							// Ids 29 to 36 become can375 to can382 in hundredths, and ids 37 to 44
							// become can383 to can390 in tenths.
							paramName = $"can{346 + universalSensorId}";
							multiplier = 0.01;
							break;

						case 37:
						case 38:
						case 39:
						case 40:
						case 41:
						case 42:
						case 43:
						case 44: //Данные ДУТ
							paramName = $"can{346 + universalSensorId}";
							multiplier = 0.1;
							break;

						case 46:
						case 47:
						case 48:
						case 49:
						case 50:
						case 51:
						case 52:
						case 53: //Данные ДУТ
							// From id 46 the offset is 345, so ids 46 to 69 map to can391 to
							// can414.
							paramName = $"can{345 + universalSensorId}";
							break;
						case 54:
						case 55:
						case 56:
						case 57:
						case 58:
						case 59:
						case 60:
						case 61: //Данные ДУТ
							paramName = $"can{345 + universalSensorId}";
							break;
						case 62:
						case 63:
						case 64:
						case 65:
						case 66:
						case 67:
						case 68:
						case 69: //Данные ДУТ
							paramName = $"can{345 + universalSensorId}";
							multiplier = 0.01;
							break;
						case 70:
						case 71:
						case 72:
						case 73:
						case 74:
						case 75:
						case 76:
						case 77: //Данные ДУТ
							paramName = $"can{345 + universalSensorId}";
							multiplier = 0.01;
							// For ids 70 to 93 the value is in hundredths shifted down by 320. For
							// example a raw 35000 gives 350 - 320 = 30.
							increment = -320;
							break;
						case 78:
						case 79:
						case 80:
						case 81:
						case 82:
						case 83:
						case 84:
						case 85: //Данные ДУТ
							paramName = $"can{345 + universalSensorId}";
							multiplier = 0.01;
							increment = -320;
							break;
						case 86:
						case 87:
						case 88:
						case 89:
						case 90:
						case 91:
						case 92:
						case 93: //Данные ДУТ
							paramName = $"can{345 + universalSensorId}";
							multiplier = 0.01;
							increment = -320;
							break;
						case 95:
							paramName = "can600";
							multiplier = 0.1;
							break;
						case 151: // Тип срабатывания универсального датчика
							isNumberParam = false;
							// Four bytes give eight nibbles. The low nibble of the last byte is
							// state2, and the high nibble of the first is state9.
							result.addSensor($"state2", packet[i + 3].GetRightHalf());
							result.addSensor($"state3", packet[i + 3].GetLeftHalf());
							result.addSensor($"state4", packet[i + 2].GetRightHalf());
							result.addSensor($"state5", packet[i + 2].GetLeftHalf());
							result.addSensor($"state6", packet[i + 1].GetRightHalf());
							result.addSensor($"state7", packet[i + 1].GetLeftHalf());
							result.addSensor($"state8", packet[i].GetRightHalf());
							result.addSensor($"state9", packet[i].GetLeftHalf());
							i += 4;
							break;
						case 152: // Тип срабатывания универсального датчика
							isNumberParam = false;
							// One byte is split by GetPart into four 2-bit parts at offsets 0, 2,
							// 4 and 6, giving state10 to state13.
							result.addSensor($"state10", packet[i].GetPart(0, 2));
							result.addSensor($"state11", packet[i].GetPart(2, 2));
							result.addSensor($"state12", packet[i].GetPart(4, 2));
							result.addSensor($"state13", packet[i].GetPart(6, 2));
							i++;
							break;
						case 153:
							paramName = $"can603";
							multiplier = 5;
							// Raw value times 5, minus 160635.
							increment = -160635;
							break;
						case 154:
							paramName = $"can604";
							multiplier = 0.05;
							break;
						case 155:
							paramName = $"can605";
							multiplier = 0.001;
							break;
						case 156:
							paramName = $"can606";
							multiplier = 0.4;
							break;
						case 157:
							paramName = $"can607";
							break;
						case 158:
							paramName = $"can608";
							multiplier = 0.4;
							break;
						case 177: // версия протокола обмена с датчиком чтения карт
							isNumberParam = false;
							// Text built from two bytes, the second zero-padded to two digits
							// first: bytes 5 and 1 give "01.5".
							result.addSensor("sometext3", $"{packet[i + 1]:D2}.{packet[i]}");
							i += 2;
							break;
						case 178: // номер программы датчика чтения карт
							isNumberParam = false;
							// Uses three of the four bytes, in reverse order: bytes 7, 2 and 1
							// give "1.2B7".
							result.addSensor("sometext4", $"{packet[i + 2]}.{packet[i + 1]}B{packet[i]}");
							i += 4;
							break;
						case 179: // Функциональный тип устройства
							paramName = "functional_type";
							break;
						default:
							// Unknown ids are still kept, under a name that records the id and the
							// data type.
							paramName = $"universal_id_{universalSensorId}_type_{universalSensorDataType}";
							break;
					}

					if (isNumberParam)
					{
						bool addSensorValue = true;
						double sensorValue = 0;
						// Signed and unsigned integers, floats and doubles are read little-endian
						// at their natural sizes.
						switch (universalSensorDataType)
						{
							case 1: // Int8
								sensorValue = (sbyte)packet[i];
								i++;
								break;
							case 2: // Int16
								sensorValue = packet.GetLittleEndianShort(i);
								i += 2;
								break;
							case 3: // Int32
								sensorValue = packet.GetLittleEndianInt(i);
								i += 4;
								break;
							case 4: // Int64
								sensorValue = packet.GetLittleEndianLong(i);
								i += 8;
								break;
							case 5: // UInt8
								sensorValue = packet[i];
								i++;
								break;
							case 6: // UInt16
								sensorValue = packet.GetLittleEndianUshort(i);
								i += 2;
								break;
							case 7: // UInt32
								sensorValue = packet.GetLittleEndianUint(i);
								// Id 148 is also split into geofence entries by
								// FillGeofencesEntries.
								if(universalSensorId == 148)
								{
									FillGeofencesEntries(result, packet.GetLittleEndianUint(i));
								}
								i += 4;
								break;
							case 8: // UInt64
								sensorValue = packet.GetLittleEndianULong(i);
								i += 8;
								break;
							case 9: // Float
								sensorValue = packet.GetLittleEndianFloat(i);
								i += 4;
								break;
							case 10: // Double
								sensorValue = packet.GetLittleEndianDouble(i);
								i += 8;
								break;
							case 11: // String
								addSensorValue = false;
								// The string form is a length byte followed by that many ASCII
								// bytes. Id 1 also goes to RecivedText.
								byte textLength = packet[i];
								i++;
								string textData = Encoding.ASCII.GetString(packet, i, textLength);
								result.addSensor(paramName, textData);
                                if (universalSensorId == 1) // текстовое содержимое от устройства
								{
									RecivedText(textData);
								}
								i += textLength;
								break;
							case 12: // Array
								addSensorValue = false;
								// The array form is a length byte followed by that many bytes. Ids
								// 2 and 3 read only the entries that exist, by position; any other
								// id stores the bytes as a hex string.
								byte arrayLength = packet[i];
								i++;
								switch (universalSensorId)
								{
									case 2: // диагностика связи с датчиками давления в шинах
                                        if (arrayLength > 0)
                                            result.addSensor("prespro_last_contact", packet[i]);
                                        if (arrayLength > 1)
                                            result.addSensor("prespro_status", packet[i + 1]);
                                        if (arrayLength > 2)
                                            result.addSensor("prespro_tires_cnt", packet[i + 2]);
                                        break;
									case 3: // параметры шины
										// The first entry gives the tire tracker index used in the
										// sensor names, for example prespro_4_psi.
										int trackerIndex = 0;
										if (arrayLength > 0)
										{
											trackerIndex = packet[i];
										}
										if (arrayLength > 1)
										{
											result.addSensor($"prespro_{trackerIndex}_psi", packet[i + 1]);
										}
										if (arrayLength > 2)
										{
											result.addSensor($"prespro_{trackerIndex}_temperature", packet[i + 2]);
										}
										if (arrayLength > 3)
										{
											result.addSensor($"prespro_{trackerIndex}_alarm", packet[i + 3]);
										}
										break;
									default:
										result.addSensor(paramName, packet.GetHexString(i, arrayLength));
										break;
								}
								i += arrayLength;
								break;
							case 14: // Char
								addSensorValue = false;
								byte charsLength = packet[i];
								i++;
								string charData = Encoding.ASCII.GetString(packet, i, charsLength);
								result.addSensor(paramName, charData);
								i += charsLength;
								break;
							default:
								// An unknown data type has an unknown size, so the index jumps to
								// the declared section end and the rest of the section is ignored.
								sectionStartIndex = lengthToRead;
								ToLog($"Ошибка обработки секции данных универсальных датчиков: неизвестный Sensor Type ({universalSensorDataType}).");
								return;
						}

						if (addSensorValue)
						{
							// A zero value is not multiplied but still gets the increment; for id
							// 153 a raw 0 therefore becomes -160635.
							if (sensorValue != 0 && multiplier != 1)
							{
								sensorValue *= multiplier;
							}
							sensorValue += increment;
							result.addSensor(paramName, sensorValue);
						}
					}
				}

				// After a normal run the index is where the items ended, which is the declared end
				// only if the items filled it exactly.
				sectionStartIndex = i; //Переход в конец секции
			}
			catch (Exception exception)
			{
				// В любой непонятной ситуации переходим в начало следующей секции
				sectionStartIndex = sectionStartIndex + 2 + sectionLength;
				ToLog("Ошибка обработки данных универсальных датчиков: " + exception.Message, exception);
			}
		}
		#endregion

		private static DateTime ParseDateTimeFromBcd(byte[] data, int index)
		{
			//BCD Day, Month, Year, hour, minutes, seconds. (yy < 90 = 20yy)
			int year = data[index + 2].ConvertFromBcd();
			// Two-digit years below 90 land in the 2000s and the rest in the 1900s. Out-of-range
			// values make the DateTime constructor throw, which the callers catch.
			if (year < 90)
				year += 2000;
			else
				year += 1900;
			return new DateTime(year, data[index + 1].ConvertFromBcd(), data[index + 0].ConvertFromBcd(),
								data[index + 3].ConvertFromBcd(), data[index + 4].ConvertFromBcd(),
								data[index + 5].ConvertFromBcd());
		}

		/// <summary>
		/// Two BCD bytes, whole volts then hundredths: 0x12 0x34 gives 12.34, the inverse of the
		/// encoding in getMessage.
		/// </summary>
		private static double ParseVoltage(byte[] data, int index)
		{
			return
				Math.Round(
					(data[index].ConvertFromBcd()) + (data[index + 1].ConvertFromBcd()) / 100.0, 2);
		}

		/// <summary>
		/// The buffer start is at the DT payload. Byte 0 is the block type and byte 1 the result
		/// code, followed by one or two little-endian 16-bit values depending on the block.
		/// </summary>
		private void ParseAdditionalData(int dataLength)
		{
			try
			{
				// Unknown block types are ignored. Exceptions are only logged, so ProcessData
				// continues with the next frame.
				switch ((AdditionDataBlockType)_buffer[0])
				{
					case AdditionDataBlockType.ConfirmConfiguration:
						_additionalDataProcessor.ConfirmConfiguration((UploadingResultCode)_buffer[1],
																		  _buffer.GetLittleEndianUshort(2));
						break;

					case AdditionDataBlockType.ConfirmFirmware:
						_additionalDataProcessor.ConfirmFirmware((UploadingResultCode)_buffer[1], _buffer.GetLittleEndianUshort(2));
						break;

					case AdditionDataBlockType.ConfirmCommand:
						_additionalDataProcessor.ConfirmCommand((UploadingResultCode)_buffer[1], _buffer.GetLittleEndianUshort(2));
						break;

					case AdditionDataBlockType.ConfirmDataTransferCapability:
						_additionalDataProcessor.ConfirmDataTransferCapability((DataTransferCapabilityResultCode)_buffer[1],
																			   _buffer.GetLittleEndianUshort(2));
						break;

					case AdditionDataBlockType.NotificationForServer:
						_additionalDataProcessor.Notification((NotificationCode)_buffer[1]);
						break;

					case AdditionDataBlockType.StatusUploadingConfiguration:
						_additionalDataProcessor.StatusUploadingConfiguration((StatusUploadingConfigurationCode)_buffer[1],
																			  _buffer.GetLittleEndianUshort(2),
																			  _buffer.GetLittleEndianUshort(4));
						break;
				}
			}
			catch (Exception e)
			{
				ToLog("ParseAdditionalData", e);
			}
		}

		#endregion

		#endregion
	}
}
