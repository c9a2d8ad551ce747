using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// Implements a <see cref="LicenseProvider"/> by validation
/// a license key.
/// </summary>
internal partial class LicenseKeyLicenseProvider : System.ComponentModel.LicenseProvider {
	#region Members

			#region private

			private readonly ILogger _logger;

			/// <summary>
			/// Holds the valid character that can appear in a serial number.
			/// </summary>
			private const string AllowableCharacters = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

			/// <summary>
			/// Encrypt and Decrypt both use this key and IV, so a key produced by one only decodes
			/// with the same values in the other.
			/// </summary>
			private static byte[] _key = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
			private static byte[] _iv = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

			/// <summary>
			/// Static, so it is shared by every instance. SetOptions replaces it each time a
			/// product name is passed.
			/// </summary>
			private static LicenseKeyOptions? _ruleExtension;

			#endregion

	#endregion

	#region Constructor

			public LicenseKeyLicenseProvider(ILoggerFactory loggerFactory) {
				_logger = loggerFactory.CreateLogger("LicenseProvider");
			}

	#endregion

	#region static methods

			/// <summary>
			/// Replaces the shared options outright, so the product name of the latest call is the
			/// one later decoding and messages see.
			/// </summary>
			public static void SetOptions(string productName) {
				var ruleExtension = new LicenseKeyOptions();
				ruleExtension.SetProductName(productName);
				_ruleExtension = ruleExtension;
			}

			public static LicenseKeyOptions? RuleExtension {
					get => _ruleExtension;
					set => _ruleExtension = value;
			}

	#endregion

	#region Methods

			/// <summary>
			/// Generated the license key required to run the application.
			/// </summary>
			/// <param name="licenseKey">The options holding the serial number to encode.</param>
			/// <param name="companyName">The name of the company the license will be created for.</param>
			/// <param name="ruleExtension">Contains settings about the license.</param>
			/// <returns>The license that has been generated.</returns>
			/// <exception cref="System.ArgumentNullException">Occurs when a parameter is null.</exception>
			public virtual string CreateLicenseKey(LicenseKeyOptions licenseKey, string? companyName, int ruleExtension) {
				if (licenseKey == null) {
					throw new ArgumentNullException(nameof(licenseKey));
				}
				if (licenseKey.Name == null) {
					throw new InvalidOperationException(nameof(licenseKey.Name));
				}
				// A null company name is encoded as zero bytes.
				companyName ??= "";

				byte[] key = EncodeSerialNumber(licenseKey.Name, licenseKey.Seed);
				byte[] companyNameByte = Encoding.UTF8.GetBytes(companyName);
				
				return CreateLicenseKey(licenseKey, key, companyNameByte, ruleExtension);
			}

			/// <summary>
			/// Decodes a license key in design time mode and returns the message set while decoding.
			/// </summary>
			/// <param name="licenseKey">The license key to decode.</param>
			public virtual string? GetLicenseKeyMessage(string licenseKey) {
				string? message = null;
				// Decodes in design-time mode so the message set during decoding can be returned.
				// The result is null when decoding sets none.
				DecodeLicenseKey(licenseKey, LicenseUsageMode.Designtime, true, ref message);
				return message;
			}

			/// <summary>
			/// Saves the license to the license file of the given type.
			/// </summary>
			public virtual void SaveLicense(Type licensedType, ProductLicense license) {
				if (license == null) {
					throw new ArgumentNullException(nameof(license));
				}
				// The file name comes from the type's full name, so type-based saving, removal and
				// lookup all use one file per type.
				string path = GetLicenseKeyFilePath(LicenseManager.CurrentContext, licensedType);
				SaveLicenseKeyToFile(path, license.LicenseKey);
			}

			/// <summary>
			/// Validates the license key and saves it to the license file of the given type when it is valid.
			/// </summary>
			public virtual ProductLicense? SaveLicense(Type licensedType, string licenseKey) {
				// Only a valid key is written. An invalid key returns null and leaves any existing
				// file untouched.
				ProductLicense? license = ValidateLicenseKey(licenseKey);
				if (license != null) {
					SaveLicense(licensedType, license);
				}
				return license;
			}

			/// <summary>
			/// Saves the license to the named file in the license folder.
			/// </summary>
			public virtual void SaveLicense(string fileName, ProductLicense license) {
				if (license == null) {
					throw new ArgumentNullException(nameof(license));
				}
				string folderPath = GetLicenseKeyFolderPath(LicenseManager.CurrentContext, null);
				string path = Path.Combine(folderPath, fileName);
				SaveLicenseKeyToFile(path, license.LicenseKey);
			}

			/// <summary>
			/// Validates the license key and saves it to the named file in the license folder when it is valid.
			/// </summary>
			public virtual ProductLicense? SaveLicense(string fileName, string licenseKey) {
				ProductLicense? license = ValidateLicenseKey(licenseKey);
				if (license != null) {
					SaveLicense(fileName, license);
				}
				return license;
			}

			/// <summary>
			/// Deletes the license file of the given type.
			/// </summary>
			public virtual void RemoveLicense(Type licensedType) {
				string path = GetLicenseKeyFilePath(LicenseManager.CurrentContext, licensedType);
				LicenseUtilities.DeleteLicenseFile(path);
			}

			/// <summary>
			/// Deletes the named file in the license folder.
			/// </summary>
			public virtual void RemoveLicense(string fileName) {
				string folderPath = GetLicenseKeyFolderPath(LicenseManager.CurrentContext, null);
				string path = Path.Combine(folderPath, fileName);
				LicenseUtilities.DeleteLicenseFile(path);
			}

			public ProductLicense? ValidateLicenseKey(string? licenseKey) {
				string? message = null;
				return DecodeLicenseKey(licenseKey, LicenseManager.CurrentContext.UsageMode, false, ref message);
			}

			public ProductLicense? ValidateLicenseKey(string productName, string licenseKey) {
				// The product options are set before decoding so the key is checked against this
				// product name.
				SetOptions(productName);
				return ValidateLicenseKey(licenseKey);
			}

			/// <summary>
			/// Reads and validates the license key stored in the named file in the license folder.
			/// </summary>
			public virtual ProductLicense? GetLicense(string fileName) {
				string folderPath = GetLicenseKeyFolderPath(LicenseManager.CurrentContext, null);
				string path = Path.Combine(folderPath, fileName);
				string? licenseKey = GetLicenseKeyFromFile(path);
				return ValidateLicenseKey(licenseKey);
			}

			public ProductLicense? GetLicense(string productName, string fileName) {
				SetOptions(productName);
				return GetLicense(fileName);
			}

			/// <summary>
			/// Encrypts text using DES encryption.
			/// </summary>
			/// <param name="clearText">The text to be encrypted.</param>
			/// <param name="encryptionMethod">The encryption method to be used.</param>
			/// <returns>The encrypted text as a string.</returns>
			protected internal virtual string? Encrypt(byte[] clearText, LicenseKeyEncoding encryptionMethod) {
				using DES des = DES.Create();
				// The same key and IV are set in Decrypt so text encrypted here round-trips.
				des.Key = _key;
				des.IV = _iv;
				var result = des.CreateEncryptor().TransformFinalBlock(clearText, 0, clearText.Length);

				return LicenseUtilities.GetString(result, encryptionMethod);
			}

			/// <summary>
			/// Decrypts the text using DES encryption.
			/// </summary>
			/// <param name="encryptedText">The encrypted text to be decrypted.</param>
			/// <param name="encryptionMethod">The encryption method to be used.</param>
			/// <returns>The decrypted text as a byte array.</returns>
			protected internal virtual byte[] Decrypt(string encryptedText, LicenseKeyEncoding encryptionMethod) {
				byte[] text = LicenseUtilities.GetBytes(encryptedText, encryptionMethod);

				using DES des = DES.Create();
				des.IV = _iv;
				des.Key = _key;
				return des.CreateDecryptor().TransformFinalBlock(text, 0, text.Length);
			}

			/// <summary>
			/// Copies a byte array of seven bytes into a buffer of the full key size.
			/// </summary>
			/// <param name="temp">The byte array to be copied.</param>
			/// <returns>The copied byte array, or the given array when it has another length.</returns>
			private static byte[] ReverseBytes(byte[] temp) {
				// Only a seven-byte input is widened. It is copied to the start of a zero-filled
				// buffer sized for eight bytes, and any other length is returned unchanged.
				if (temp.Length == sizeof(byte) * 7) {
					var revTemp = new byte[LicenseUtilities.GetBufferSize(sizeof(byte) * 8)];
					Array.Copy(temp, 0, revTemp, 0, temp.Length);

					return revTemp;
				}

				return temp;
			}

			/// <summary>
			/// Encodes the serial number described by the options and stores its encoded and encrypted forms.
			/// </summary>
			/// <param name="licenseKey">The options holding the name and the length used for encoding.</param>
			internal static void GenerateLicenceKeys(LicenseKeyOptions licenseKey) {
				byte[] encodedName = ReverseBytes(EncodeSerialNumber(licenseKey.Name, licenseKey.Seed));
				licenseKey.EncodedName = LicenseUtilities.Encode(licenseKey.KeyEncoding, encodedName);

				// The IV is the first seven bytes of the encoded name with the rest zero, so the
				// encrypted name depends on the name itself. The encoded name must be at least
				// seven bytes, or Array.Copy throws.
				var ivBytes = new byte[LicenseUtilities.GetBufferSize(sizeof(byte) * 8)];
				Array.Copy(encodedName, 0, ivBytes, 0, sizeof(byte) * 7);

				using DES des = DES.Create();
				des.Key = _key;
				des.IV = ivBytes;

				byte[] encrypted = des.CreateEncryptor().TransformFinalBlock(encodedName, 0, encodedName.Length);
				// Only the first Seed bytes of the ciphertext are kept. Seed must not exceed the
				// ciphertext length, or Array.Copy throws.
				var nameBytes = new byte[LicenseUtilities.GetBufferSize(licenseKey.Seed)];
				Array.Copy(encrypted, 0, nameBytes, 0, licenseKey.Seed);
				nameBytes = ReverseBytes(nameBytes);
				licenseKey.EncryptedName = LicenseUtilities.Encode(licenseKey.KeyEncoding, nameBytes);
			}

			/// <summary>
			/// Reads the license key from the first line of a file.
			/// </summary>
			/// <param name="path">The file path where the license key is saved.</param>
			/// <returns>The license key, or null if the file does not exist.</returns>
			protected virtual string? GetLicenseKeyFromFile(string path) {
				string? licenseKey = null;

				try {
					if (File.Exists(path)) {
						using Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
						using var read = new StreamReader(stream);
						// Only the first line is read. An empty file yields null, as does a
						// missing one.
						licenseKey = read.ReadLine();
					}
				} catch (Exception e) {
					// Outside debugging, read errors propagate to the caller. While debugging they
					// are shown as a message and null is returned.
					if (!LicenseUtilities.IsDebugging) {
						throw;
					}

					string message = string.Format(LicenseProviderStatus.UnableToReadLicenseFile, e.Message, path);
					ShowMessageBoxAboutIncorrectLicence(LicenseProviderStatus.UnableToReadLicenseFileCaption, message);
				}

				return licenseKey;
			}

			/// <summary>
			/// Saves the provided license key to a file.
			/// </summary>
			/// <param name="path">The file path where the license key will be saved.</param>
			/// <param name="licenseKey">The license key to save.</param>
			protected virtual void SaveLicenseKeyToFile(string path, string? licenseKey) {
				try {
					var directoryName = Path.GetDirectoryName(path);
					if (directoryName != null && !Directory.Exists(directoryName)) {
						Directory.CreateDirectory(directoryName);
					}

					// FileMode.Create truncates an existing file, and FileShare.None blocks other
					// access while writing. Disposing the writer also closes this stream.
					Stream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
					using var write = new StreamWriter(stream);
					write.WriteLine(licenseKey);
				} catch (Exception e) {
					if (!LicenseUtilities.IsDebugging) {
						throw;
					}

					string message = string.Format(LicenseProviderStatus.CannotSaveLicenseFile, e.Message, path);
					ShowMessageBoxAboutIncorrectLicence(LicenseProviderStatus.CannotSaveLicenseFileCaption, message);
				}
			}

			/// <summary>
			/// Returns the folder where license keys are saved.
			/// </summary>
			protected virtual string GetLicenseKeyFolderPath(LicenseContext context, Type? licensedType) {
				return LicenseUtilities.GetLicenseKeyFolderPath(context, licensedType);
			}

		/// <summary>
		/// Returns the file path where license key is saved.
		/// </summary>
		protected virtual string GetLicenseKeyFilePath(LicenseContext context, Type licensedType) {
			string folderPath = GetLicenseKeyFolderPath(context, licensedType);
			// Produces, for example, "folder/Namespace.Type.licenses", always with a forward
			// slash.
			return string.Format("{0}/{1}.licenses", folderPath, licensedType.FullName);
		}

			/// <summary>
			/// Shows a message about a license problem, with the product name filled into the caption.
			/// </summary>
			/// <param name="caption">The caption format.</param>
			/// <param name="message">The message to show.</param>
			protected virtual void ShowMessageBoxAboutIncorrectLicence(string caption, string message) {
				// The caption is a format string whose {0} receives the product name, or the
				// default name when no options are set.
				string productName = _ruleExtension != null ? _ruleExtension.ProductName : LicenseProviderStatus.DefaultProductName;
				LicenseUtilities.ShowMessage(string.Format(caption, productName), message);
			}
	#endregion

	#region LicenseProvider Members

			/// <summary>
			/// Gets a <see cref="License"/> that has been associated with a component.
			/// </summary>
			/// <param name="context">A <see cref="LicenseContext"/> that specifies where you can use the licensed object.</param>
			/// <param name="type">The <see cref="Type"/> needing the license.</param>
			/// <param name="instance">The instance of the object component requesting the license.</param>
			/// <param name="allowExceptions">true if a <see cref="LicenseException"/> should be thrown if a valid license cannot be granted; otherwise, false </param>
			/// <returns>
			/// A <see cref="License"/> that has been associated with the component.
			/// </returns>
			/// <exception cref="LicenseException"> allowExceptions is true, and no valid license can be granted.</exception>
			public override License? GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
				ProductLicense? key = null;

				// first check to see if there is a key stored with the context, this maybe from a license file
				if (context.UsageMode != LicenseUsageMode.Designtime) {
					try {
						var keyFromContext = context.GetSavedLicenseKey(type, null);
						key = DecodeLicenseKey(keyFromContext, context, type);
					} catch { }
				}

				// second check to see if there is a key stored in the license file
				if (key == null) {
					string licenseKeyPath = GetLicenseKeyFilePath(context, type) ?? "";

					var licenseKeyFromFile = GetLicenseKeyFromFile(licenseKeyPath);
					key = DecodeLicenseKey(licenseKeyFromFile, context, type);
				}

				// if we didnt find a valid key and we must use a valid key then throw an exception
				if (key == null && allowExceptions) {
					throw new LicenseException(type, instance, LicenseProviderStatus.InvalidLicence);
				}

				return key;
			}

			/// <summary>
			/// Gets a <see cref="License"/> that has been associated with a component.
			/// </summary>
			/// <param name="context">A <see cref="LicenseContext"/> that specifies where you can use the licensed object.</param>
			/// <param name="assembly">The assembly containing the component.</param>
			/// <param name="type">The <see cref="Type"/> needing the license.</param>
			/// <returns>
			/// A <see cref="License"/> that has been associated with the component.
			/// </returns>
			[Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
			public virtual ProductLicense? GetLicense(LicenseContext context, Assembly? assembly, Type type) {
				// Without an assembly there is nowhere to look up a saved key.
				if (assembly == null) {
					return null;
				}

				string? licenseKey = LicenseUtilities.GetSavedLicenseKey(assembly, type);
				return DecodeLicenseKey(licenseKey, context, type);
			}
			#endregion
}
