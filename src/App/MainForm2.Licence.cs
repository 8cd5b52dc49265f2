/*
 * Checks and registers a device-bound licence. PrepareBuffers gets identifier bytes from a native
 * call keyed by a byte buffer, and BuildPayload turns them into inputBuffer by appending per-block
 * checksums and a terminator. VerifySignature loads an RSA public key whose modulus is stored
 * AES-encrypted and checks a stored SHA-1 signature over inputBuffer; when allowed,
 * WriteLicenseBlock first encrypts inputBuffer plus a timestamp into Base64 for a registration
 * request. These methods pass data through shared fields such as workBuffer, outputBuffer,
 * dataLength and inputBuffer, so their call order matters. The remaining methods join or look up
 * locked entries and build a size-limited report.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace App
{
	internal partial class MainForm2: Form
	{
		/// <summary>
		/// Fills workBuffer from the chars of a built-in resource string or of Label and calls the
		/// native routine with dataLength preset to 20, the capacity of outputBuffer. Returns false
		/// when the call reports a result other than Position, the reported length exceeds
		/// maxBlockSize or differs from 20, inputBuffer equals sessionKey, or anything throws.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		bool PrepareBuffers(bool useBuiltInKey) {
			permutationTable[Position] = SourceBuffer[Position];
			if(useBuiltInKey) {
				workBuffer = new byte[Indexer.TextLength(AppStrings.Resources2.byz(22048))];
				workBuffer[Position] = SourceBuffer[Position];
				for(int index = Position;index < Indexer.TextLength(AppStrings.Resources2.byz(22104)); index++) {
					// Each char is cast to byte, so only its low 8 bits are kept.
					workBuffer[index] = (byte) cpw(AppStrings.Resources2.byz(22076), index);
				}
			} else {
				workBuffer = new byte[Indexer.TextLength(Label)];
				workBuffer[Position] = permutationTable[Position];
				for(int index = Position;index < Indexer.TextLength(Label); index++) {
					workBuffer[index] = (byte) cpw(Label, index);
				}
			}
			dataLength = 20u;
			outputBuffer = new byte[dataLength];
			try {
				if(NativeGdi.GetDeviceUniqueID(workBuffer, workBuffer.Length, 1, outputBuffer, out dataLength) != Position) {
					return false;
				}
				if(dataLength > maxBlockSize) {
					return false;
				}
				BuildPayload();
				if(dataLength != 20u) {
					return false;
				}
				if(ByteArraysEqual(ref inputBuffer, ref sessionKey)) {
					return false;
				}
			} catch {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Arrays of different length are unequal without any element being read; otherwise
		/// elements are compared from index Position.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		bool ByteArraysEqual(ref byte[] first, ref byte[] second) {
			if(first.Length != second.Length) {
				return false;
			}
			for(int index = Position;index < first.Length; index++) {
				if(first[index] != second[index]) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Copies outputBuffer into inputBuffer and appends one checksum per Step-sized block plus
		/// a final 55. With Position 0, dataLength 20 and a Step of 8, blockCount rounds up to 3,
		/// inputBuffer holds 24 bytes, checksums fill indexes 20 to 22 and 55 lands at 23.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		void BuildPayload() {
			uint blockCount = dataLength / (uint) Step;
			if(dataLength % Step > Position) {
				blockCount++;
			}
			inputBuffer = new byte[dataLength + blockCount + 1];
			ayr((object) outputBuffer, (object) inputBuffer, (int) Position);
			int offset = Position;
			uint chunkLength;
			int block;
			for(block = Position;block < blockCount; block++) {
				// Each checksum starts from Step minus paddingValue and oneValue, adds the block's
				// bytes and a block-number weighting from TargetMask, and is masked with bitMask.
				int checksum = Step - paddingValue - oneValue;
				// The last block may be short: 20 minus 8 times block 2 leaves 4.
				chunkLength = dataLength - (uint) (Step * block);
				if(chunkLength > Step) {
					chunkLength = (uint) Step;
				}
				for(int index = Position;index < chunkLength; index++) {
					checksum += inputBuffer[offset];
					offset++;
				}
				checksum += (block + oneValue) * TargetMask[Accumulator];
				checksum &= bitMask;
				inputBuffer[dataLength + block] = (byte) checksum;
			}
			inputBuffer[dataLength + block] = 55;
			// The identifier bytes are discarded here, so the payload lives only in inputBuffer.
			outputBuffer = new byte[] { oneValue };
		}

		/// <summary>
		/// Encrypts inputBuffer followed by the local date and time, each packed as decimal digits
		/// into four big-endian bytes. The plaintext must fit the PKCS#1 v1.5 limit of modulus size
		/// minus 11 bytes, or Encrypt throws and VerifySignature's catch returns false.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		bool WriteLicenseBlock(RSACryptoServiceProvider rsa) {
			roundTableA[Position] = SourceMask[oneValue];
			roundTableC[Position] = TargetMask[oneValue];
			int offset = Position;
			string text = DecryptToString(ref keyBytes, ref TargetBuffer, ref ResultBuffer);
			DateTime now = cjh();
			int stamp = now.Year * 10000;
			stamp += now.Month * 100;
			stamp += now.Day;
			byte[] dateBytes = BitConverter.GetBytes(cqj(stamp));
			// Time is packed like the date, so 14:07:09 becomes 140709.
			stamp = now.Hour * 10000;
			stamp += now.Minute * 100;
			stamp += now.Second;
			byte[] timeBytes = BitConverter.GetBytes(cqj(stamp));
			text = (string) ayr((object) text, (object) AppStrings.Resources2.byz(22132));
			outputBuffer = new byte[inputBuffer.Length + dateBytes.Length + timeBytes.Length];
			ayr((object) inputBuffer, (object) outputBuffer, offset);
			offset += inputBuffer.Length;
			for(int index = Position;index < dateBytes.Length; index++) {
				outputBuffer[offset] = dateBytes[index];
				offset++;
			}
			for(int index = Position;index < timeBytes.Length; index++) {
				outputBuffer[offset] = timeBytes[index];
				offset++;
			}
			// false selects PKCS#1 v1.5 padding rather than OAEP.
			outputBuffer = rsa.Encrypt(outputBuffer, false);
			// VerifySignature writes this Base64 text out and then clears it.
			encodedOutput = (string) cnn(outputBuffer);
			outputBuffer = new byte[] { (byte) paddingValue };
			return true;
		}

		/// <summary>
		/// Decodes the decrypted bytes as UTF-16 little-endian, two bytes per char.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		string DecryptToString(ref byte[] data, ref byte[] key, ref byte[] iv) {
			byte[] decrypted = DecryptBytes(ref data, ref key, ref iv);
			return(string) ayr(cji(), (object) decrypted, 0, decrypted.Length);
		}

		/// <summary>
		/// Uses RijndaelManaged defaults of CBC mode and PKCS7 padding, reading plaintext one byte
		/// at a time until ReadByte returns -1; a wrong key or damaged data throws to the caller.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		byte[] DecryptBytes(ref byte[] data, ref byte[] key, ref byte[] iv) {
			RijndaelManaged algorithm = new RijndaelManaged();
			ICryptoTransform decryptor = (ICryptoTransform) ckd(algorithm, key, iv);
			MemoryStream source = new MemoryStream(data);
			CryptoStream crypto = new CryptoStream(source, decryptor, CryptoStreamMode.Read);
			List<byte> bytes = new List<byte>();
			int value = cno(crypto);
			while(value >= 0) {
				bytes.Add((byte) value);
				value = cno(crypto);
			}
			byte[] result = new byte[cly(bytes)];
			for(int index = 0;index < cly(bytes); index++) {
				result[index] = bytes[index];
			}
			clz(bytes);
			cnp(crypto);
			cnp(source);
			cle(decryptor);
			cnq(algorithm);
			return result;
		}

		/// <summary>
		/// Returns true only if IsRunning was already set before this call and verification passes;
		/// a verification that first succeeds here returns false. On failure, inputHandler's
		/// settings in scope c are reset.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		bool CheckActivation(bool allowRegistration) {
			bool wasRunning = ContactSettings.IsRunning;
			bool verified = VerifySignature(allowRegistration);
			if(verified) {
				if(wasRunning) {
					return verified;
				}
				return false;
			}
			ayr((object) inputHandler, ContactSettings.ValueScope.c);
			return verified;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		bool VerifySignature(bool allowRegistration) {
			SourceBuffer[Position] = permutationTable[Position];
			workBuffer = new byte[Indexer.TextLength(Label)];
			workBuffer[Position] = SourceBuffer[Position];
			// After one success, later calls return at once without the native call or the key
			// store.
			if(ContactSettings.IsRunning) {
				return ContactSettings.IsRunning;
			}
			if(!PrepareBuffers(false)) {
				if(allowRegistration) {
					ayr((object) SettingsLoader.wh, (object) SettingsLoader.we, MainForm.ViewMode.b);
				}
				return false;
			}
			try {
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				try {
					RSAParameters parameters = default(RSAParameters);
					// The modulus is decrypted with the same key and IV that WriteLicenseBlock
					// uses for keyBytes.
					parameters.Modulus = DecryptBytes(ref rsaModulus, ref TargetBuffer, ref ResultBuffer);
					parameters.Exponent = rsaExponent;
					ayr((object) rsa, parameters);
					byte[] signature = inputHandler.ReadRegistryBytes(ContactSettings.ValueScope.c);
					// The signature must cover the whole inputBuffer, checksums and terminator
					// included.
					if(signature == null || !ayr((object) rsa, (object) inputBuffer, (object) new SHA1CryptoServiceProvider(), (object) signature)) {
						if(!allowRegistration) {
							inputBuffer = null;
							return false;
						}
						// The request is written through axt with keyFilePath and the signature is
						// read again right after, so this check passes only if a valid signature
						// is stored by then.
						WriteLicenseBlock(rsa);
						axt(keyFilePath, (string) ayr((object) AppStrings.Resources2.byz(22138), (object) encodedOutput), true, false);
						encodedOutput = DefaultText;
						signature = inputHandler.ReadRegistryBytes(ContactSettings.ValueScope.c);
						if(signature == null) {
							inputBuffer = null;
							return false;
						}
						if(!ayr((object) rsa, (object) inputBuffer, (object) new SHA1CryptoServiceProvider(), (object) signature)) {
							inputBuffer = null;
							return false;
						}
					}
				} finally {
					// Runs on the early returns too, so rsa always reaches cle once created.
					if(rsa != null) {
						cle(rsa);
					}
				}
			} catch {
				inputBuffer = null;
				return false;
			}
			// inputBuffer is cleared on success as well; IsRunning then short-circuits later
			// calls.
			inputBuffer = null;
			ContactSettings.IsRunning = true;
			auw(false);
			return ContactSettings.IsRunning;
		}

		/// <summary>
		/// Joins, in list order, the Location of the recent entry at each locked item's Index, with
		/// a resource separator between them; no locked items gives an empty string. Each Index
		/// must be valid in recent.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		string JoinRecentEntries(List<TextItem> list, List<RecentEntry> recent) {
			StringBuilder builder = new StringBuilder();
			for(int index = 0;index < list.Count; index++) {
				if(list[index].IsLocked) {
					if(builder.Length > 0) {
						builder.Append(AppStrings.Resources2.byz(22168));
					}
					builder.Append(recent[list[index].Index].Location);
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Returns the locked node's text only when exactly one node is locked and the enabled
		/// clauses are exactly those whose ShortValues contain its index; otherwise null.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		string LookupEntryName() {
			int selected = -1;
			for(int nodeIndex = 0;nodeIndex < Indexer.ItemCount(Indexer.Nodes); nodeIndex++) {
				TextItem node = Indexer.Nodes[nodeIndex];
				if(!node.IsLocked) {
					continue;
				}
				if(selected >= 0) {
					return null;
				}
				selected = nodeIndex;
			}
			for(int keyIndex = 0;keyIndex < Indexer.ItemCount(Indexer.Clauses); keyIndex++) {
				SortKey key = Indexer.Clauses[keyIndex];
				int position = 0;
				// With no locked node, selected stays -1, which no ushort matches.
				while(position < clx(key.ShortValues) && key.ShortValues[position] != selected) {
					position++;
				}
				bool found = position < clx(key.ShortValues);
				// With node 3 locked, an enabled clause listing 1 and 3 passes, but a disabled
				// clause listing 3 ends the search.
				if(key.IsEnabled != found) {
					selected = -1;
					break;
				}
			}
			if(selected >= 0) {
				return Indexer.Nodes[selected].Text;
			}
			return null;
		}

		/// <summary>
		/// Processes enabled clauses at normal thread priority, restoring the previous priority. In
		/// limited mode the result is all-or-nothing: 4900 report characters plus a length of 150
		/// gives 5050, over 5000, so an empty string returns while length keeps what ProcessRecord
		/// added.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		string BuildReport(ref int length, bool limited) {
			PhoneStatusWindow.EmailInfo info = default(PhoneStatusWindow.EmailInfo);
			StringBuilder report = new StringBuilder();
			ThreadPriority priority = SetThreadPriority(ThreadPriority.Normal);
			int count = 0;
			foreach(SortKey key in Indexer.Clauses) {
				if(!key.IsEnabled) {
					continue;
				}
				// cht runs before the first enabled clause, every 200 after it, and once after the
				// loop.
				if(count % 200 == 0) {
					cht();
				}
				count++;
				Indexer.ProcessRecord(report, ref info, ref length, key);
				if(limited && cnj(report) + length > 5000) {
					break;
				}
			}
			cht();
			SetThreadPriority(priority);
			if(limited && cnj(report) + length > 5000) {
				return "";
			}
			return report.ToString();
		}

		void auw(bool pending) {
			WorkPending = pending;
		}

		static DateTime cjh() {
			return DateTime.Now;
		}

		static Encoding cji() {
			return Encoding.Unicode;
		}

		static object ayr(Encoding encoding, object bytes, int index, int count) {
			return encoding.GetString((byte[]) bytes, index, count);
		}

		static object ayr(object first, object second) {
			return string.Concat(first, second);
		}

		/// <summary>
		/// Throws if target lacks room from index onward.
		/// </summary>
		static void ayr(object source, object target, int index) {
			((Array) source).CopyTo((Array) target, index);
		}

		static void ayr(object settings, ContactSettings.ValueScope scope) {
			((ContactSettings) settings).ResetSettings(scope);
		}

		static void ayr(object rsa, RSAParameters parameters) {
			((RSA) rsa).ImportParameters(parameters);
		}

		static bool ayr(object rsa, object data, object hash, object signature) {
			return ((RSACryptoServiceProvider) rsa).VerifyData((byte[]) data, hash, (byte[]) signature);
		}

		static object ckd(Rijndael algorithm, byte[] key, byte[] iv) {
			return algorithm.CreateDecryptor(key, iv);
		}

		static int clx(List<ushort> list) {
			return list.Count;
		}

		static int cly(List<byte> list) {
			return list.Count;
		}

		static void clz(List<byte> list) {
			list.Clear();
		}

		static int cnj(StringBuilder builder) {
			return builder.Length;
		}

		static object cnn(byte[] bytes) {
			return Convert.ToBase64String(bytes);
		}

		static int cno(Stream stream) {
			return stream.ReadByte();
		}

		static void cnp(Stream stream) {
			stream.Close();
		}

		static void cnq(SymmetricAlgorithm algorithm) {
			algorithm.Clear();
		}

		static char cpw(object text, int index) {
			return ((string) text)[index];
		}

		/// <summary>
		/// Reverses byte order on little-endian hosts only.
		/// </summary>
		static int cqj(int value) {
			return System.Net.IPAddress.HostToNetworkOrder(value);
		}
	}
}
