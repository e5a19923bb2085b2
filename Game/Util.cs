/*
 * Static helpers for three jobs: AES string encryption to Base64 with a fixed key and IV,
 * directory creation, and opening a prefilled support mail through a mailto link.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>ユーティリティクラス.</summary>
public class Util
{
	/// <summary>
	/// Each call builds a new Rijndael instance with 128-bit blocks, a 256-bit key, CBC mode and
	/// PKCS7 padding. The key text must be 32 UTF-8 bytes and the IV text 16, or the setters throw.
	/// </summary>
	private static RijndaelManaged GetCryptInstance()
	{
		RijndaelManaged rijndaelManaged = new RijndaelManaged();
		rijndaelManaged.BlockSize = 128;
		rijndaelManaged.KeySize = 256;
		rijndaelManaged.Mode = CipherMode.CBC;
		rijndaelManaged.Padding = PaddingMode.PKCS7;
		rijndaelManaged.IV = Encoding.UTF8.GetBytes("IV_PLACEHOLDER00");
		rijndaelManaged.Key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_KEY_PLACEHOLDER_");
		return rijndaelManaged;
	}

	public static string Encrypt(string src)
	{
		RijndaelManaged cryptInstance = GetCryptInstance();
		ICryptoTransform transform = cryptInstance.CreateEncryptor();
		MemoryStream memoryStream = new MemoryStream();
		CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
		byte[] bytes = Encoding.UTF8.GetBytes(src);
		cryptoStream.Write(bytes, 0, bytes.Length);
		// FlushFinalBlock writes the padded last block; without it, the output would be cut short.
		cryptoStream.FlushFinalBlock();
		byte[] inArray = memoryStream.ToArray();
		// For example, a 5-byte UTF-8 input pads to one 16-byte block, which gives 24 Base64
		// characters.
		return Convert.ToBase64String(inArray);
	}

	public static string Decrypt(string src)
	{
		RijndaelManaged cryptInstance = GetCryptInstance();
		ICryptoTransform transform = cryptInstance.CreateDecryptor();
		// Input that is not Base64 throws FormatException. Bytes that were not produced by Encrypt
		// can throw CryptographicException when the padding is removed.
		byte[] array = Convert.FromBase64String(src);
		// Decryption reads to the end, so the text comes back exactly as it was encrypted.
		MemoryStream stream = new MemoryStream(array);
		CryptoStream cryptoStream = new CryptoStream(stream, transform, CryptoStreamMode.Read);
		return new StreamReader(cryptoStream, Encoding.UTF8).ReadToEnd();
	}

	/// <summary>ディレクトリを作成する.</summary>
	public static DirectoryInfo SafeCreateDirectory(string path)
	{
		// Returns null when the directory already exists, so null here does not mean failure.
		if (Directory.Exists(path))
		{
			return null;
		}
		return Directory.CreateDirectory(path);
	}

  /// <summary>お問い合わせのメール.</summary>
  /// <param name="displayid">シンチャンID.</param>
  public static void CreateMail(string displayid)
  {
		string subject = SUBJECT;
		string deviceModel = SystemInfo.deviceModel;
		// Model strings that contain iPhoneUnknown or iPadUnknown become plain iPhone or iPad.
		if (deviceModel.Contains("iPhoneUnknown"))
		{
			deviceModel = "iPhone";
		}
		else if (deviceModel.Contains("iPadUnknown"))
		{
			deviceModel = "iPad";
		}
		string text = string.Empty;
		text += CAUTION_STATEMENT;
		text += CAUTION_NODELETE;
		text = text + "機種 : " + deviceModel + "\n";
		text += "OSとバージョン : ";
		text += SystemInfo.operatingSystem;
		text += "\n";
		text = text + "お問い合わせID : " + displayid + "\n";
		// EscapeDataString percent-encodes the body and subject, so each newline becomes %0A and
		// the text survives inside the mailto query string.
		text = Uri.EscapeDataString(text);
		subject = Uri.EscapeDataString(subject);
		// OpenURL hands the mailto link to the platform, which opens a mail app with the subject
		// and body filled in.
		Application.OpenURL("mailto:" + MAIL_ADRESS + "?subject=" + subject + "&body=" + text);
  }

  /// <summary>メールのメールアドレス.</summary>
	private const string MAIL_ADRESS = "support@mail.example";

	/// <summary>件名.</summary>
	private const string SUBJECT = "[お問い合わせ]クレしんお手伝い大作戦";

	/// <summary>改行.</summary>
	private const string NEW_LINE_STRING = "\n";

  /// <summary>注意書き.</summary>
  private const string CAUTION_STATEMENT = "[以下に具体的な症状等をご記入ください]\n\n";

  /// <summary>症状確認用の文字.</summary>
  private const string CAUTION_NODELETE = "[症状確認のため以下は削除しないでください]\n";
}
