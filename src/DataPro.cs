/*
 * Encrypts and decrypts strings with DES, using a caller-supplied key and an IV built from a fixed
 * constant, with the ciphertext carried as Base64. It also makes numeric card passwords from a
 * cryptographic random source. PassWord.EncryptPW joins the two parts: it fetches a per-card key
 * through Config.getNewPW and passes it to DES.DesEncrypt. Both DES methods give back their input
 * unchanged if any step throws.
 */
using System;
using System.Data;

using Microsoft.ApplicationBlocks.Data;
using System.Data.SqlClient;

namespace Selnotec.Card
{
	internal class  DES
	{
		private const string DESIVKey ="YOUR_DES_IV_KEY";

		/// <summary>
		/// Only the first 8 characters of decryptKey become the key. A shorter key throws inside
		/// the try, and the Base64 input is returned unchanged, which is also what happens with
		/// malformed Base64 or a wrong key.
		/// </summary>
		internal static string DesDecrypt(string inputString , string decryptKey)
		{
			byte[] rgbKey = null;
			byte[] rgbIV = getIV(8);
			byte[] inputByteArray = new Byte[inputString.Length];
			try
			{
				rgbKey = System.Text.Encoding.UTF8.GetBytes(decryptKey.Substring(0,8));
				System.Security.Cryptography.DESCryptoServiceProvider dCSP=new System.Security.Cryptography.DESCryptoServiceProvider();
				inputByteArray = Convert.FromBase64String(inputString);
				System.IO.MemoryStream ms = new System.IO.MemoryStream();
				System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms,
					dCSP.CreateDecryptor(rgbKey, rgbIV), System.Security.Cryptography.CryptoStreamMode.Write);
				cs.Write(inputByteArray,0, inputByteArray.Length);
				// FlushFinalBlock processes the last block and removes its padding; without it the
				// end of the plaintext would never reach ms.
				cs.FlushFinalBlock();   
				inputString = new System.Text.UTF8Encoding().GetString(ms.ToArray());
			}
			catch{}
			return inputString;
		}

		/// <summary>
		/// DES算法加密
		/// </summary>
		/// <param name="inputString"></param>
		/// <returns></returns>
		internal static string DesEncrypt(string inputString , string encryptKey )
		{
			byte[] rgbKey = null;
			byte[] rgbIV = getIV(8);
			try
			{
				// DES needs an 8-byte key, so the first 8 characters of encryptKey must each
				// encode to a single UTF-8 byte.
				rgbKey = System.Text.Encoding.UTF8.GetBytes(encryptKey.Substring(0,8));
				System.Security.Cryptography.DESCryptoServiceProvider dCSP=new System.Security.Cryptography.DESCryptoServiceProvider();
				byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(inputString); 
				System.IO.MemoryStream ms = new System.IO.MemoryStream();
				System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms,
					dCSP.CreateEncryptor(rgbKey, rgbIV), System.Security.Cryptography.CryptoStreamMode.Write);
				cs.Write(inputByteArray,0, inputByteArray.Length);
				cs.FlushFinalBlock();   
				// The Base64 text produced here is the form DesDecrypt expects as input.
				inputString = Convert.ToBase64String(ms.ToArray());        
			}
			catch{}
			return inputString;
		}

		/// <summary>
		/// 3DES解密配置文件中的连接字符串；其解密算法不随本库发布，调用方应通过构造函数传入连接字符串
		/// </summary>
		/// <param name="inputString"></param>
		/// <param name="encoding"></param>
		/// <returns></returns>
		internal static string Decrypt3DES(string inputString, System.Text.Encoding encoding)
		{
			throw new NotSupportedException("The 3DES decoder of the config file's connection strings is not part of this library: pass the connection string to the constructor.");
		}

		/// <summary>
		/// Repeats the constant until it has at least Digit characters, then cuts it to exactly
		/// Digit. For example, a 5-character constant with Digit 8 becomes 10 characters and is cut
		/// back to 8.
		/// </summary>
		private static Byte[] getIV(int Digit)
		{
			string ivKey = DESIVKey;
			while(ivKey.Length<Digit)
			{
				ivKey = ivKey + DESIVKey;
			}
			ivKey = ivKey.Substring(0 ,Digit);
			return System.Text.Encoding.UTF8.GetBytes(ivKey); 
		}

	}

	public class PassWord
	{
		/// <summary>
		/// 创建密码
		/// </summary>
		/// <param name="pwDigit">密码位数</param>
		/// <returns></returns>
		public static string CreateNewPassword(int pwDigit)
		{
			string pw="";
			
			// Lengths above 19 give an empty string because the zero padding below holds only 19
			// digits; a length of 0 also gives an empty string.
			if(pwDigit <= 19)
			{				
				byte[] randomBytes = new byte[8];
				System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
				rng.GetBytes(randomBytes);
				// Shifting off 11 bits leaves 53 random bits, and dividing by 2^53 maps them to a
				// double in [0, 1).
				double rd = (BitConverter.ToUInt64(randomBytes, 0) >> 11) / 9007199254740992.0;
				// Example with pwDigit 6: rd 0.0123456789 gives 12345.6789, which converts to
				// 12346. The padding plus Substring then keep the last six characters, "012346",
				// so leading zeros are kept.
				pw = "0000000000000000000"+Convert.ToUInt64(rd*Math.Pow(10,pwDigit));
				pw = pw.Substring(pw.Length-pwDigit , pwDigit);

			}			
			return pw;

		}
		
		public static string EncryptPW(string CardID, string pw)
		{
			// If the card ID or the password is null or empty, pw comes back unencrypted.
			if(CardID!=null && CardID!="" && pw!=null && pw!="")
			{
				// The key depends on the card ID, so the same password encrypts differently for
				// different cards.
				string key = Config.getNewPW( CardID);
				pw = DES.DesEncrypt( pw ,key);
				
			}
			return pw;
		}
	}
}
