/*
 * Derives an eight-character card password from a card ID and the Public_PW key. The key is
 * reversed first when the ID's last character code is odd. The two private string helpers exist
 * only for this derivation.
 */
using System;

namespace Selnotec.Card
{
	internal class Config
	{
		#region Password
		internal const string Public_PW = "REPLACE_WITH_CARD_PASSWORD_KEY";
		/// <summary>
		/// For each character i of CardID, the character is followed by the two key characters
		/// starting at i*2 modulo the key length, and the last eight characters of the joined
		/// string are returned. An ID of two characters yields only six characters, so Substring
		/// throws.
		/// </summary>
		internal static string getNewPW(string CardID)
		{
			string newPW = "";
			string accessPW = Config.Public_PW;
			string accessPWStr = "";
			// An empty ID returns an empty password without using the key.
			if (CardID == "")
			{
				return newPW;
			}
			if (Config.IsOdd(CardID))
			{
				accessPW = Config.StrReverse(accessPW);
			}
			char[] cid = CardID.ToCharArray();
			for (int i = 0; i < cid.Length; i++)
			{
				accessPWStr = cid[i].ToString() + accessPW.Substring(i * 2 % accessPW.Length, 2);
				if (newPW != "")
				{
					newPW += accessPWStr;
				}
				else
				{
					newPW = accessPWStr;
				}
			}
			return newPW.Substring(newPW.Length - 8, 8);
		}
		#endregion

		#region StringHander
		/// <summary>
		/// Tests the UTF-16 code of the last character; for example, '7' is 55 and so odd. Null or
		/// empty counts as odd.
		/// </summary>
		private static bool IsOdd(string str)
		{
			bool re = true;
			if (str == null || str == "")
			{
				return re;
			}
			char[] chs = str.ToCharArray();
			return Convert.ToInt32(chs[chs.Length - 1]) % 2 > 0;
		}

		private static string StrReverse(string str)
		{
			string newString = "";
			if (str != null && str != "")
			{
				char[] chs = str.ToCharArray();
				for (int i = chs.Length - 1; i >= 0; i--)
				{
					if (newString != "")
					{
						newString += chs[i].ToString();
					}
					else
					{
						newString = chs[i].ToString();
					}
				}
			}
			return newString;
		}
		#endregion
	}
}
