/*
 * Tests the parts that need no database: password length limits, password encryption, pay-type
 * codes and result texts. These are called as static methods of PassWord and GiftCard, so no
 * connection or setup is needed.
 */
using Xunit;

namespace Selnotec.Card.Tests
{
	/// <summary>
	/// 不需要数据库的功能：密码、支付方式与结果说明
	/// </summary>
	public class PassWordTests
	{
		[Fact]
		public void CreateNewPasswordGivesTheDigitsAskedFor()
		{
			string pw = PassWord.CreateNewPassword(8);
			Assert.Matches("^[0-9]{8}$", pw);
			// Repeating 19 digits 200 times shows random draws never break the all-digits rule; 20
			// digits returns an empty string.
			for (int i = 0; i < 200; i++) Assert.Matches("^[0-9]{19}$", PassWord.CreateNewPassword(19));
			Assert.Equal("", PassWord.CreateNewPassword(20));
		}

		[Fact]
		public void EncryptPWDependsOnCardAndPassword()
		{
			string once = PassWord.EncryptPW("100200301", "123456");
			Assert.NotEqual("123456", once);
			Assert.Equal(once, PassWord.EncryptPW("100200301", "123456"));
			Assert.NotEqual(once, PassWord.EncryptPW("100200302", "123456"));
			// An empty password encrypts to an empty string.
			Assert.Equal("", PassWord.EncryptPW("100200301", ""));
		}

		[Fact]
		public void PayTypeAndResultDescription()
		{
			string name;
			Assert.Equal("08", GiftCard.GetPayType(GiftCard.EnumCardType.B, out name));
			Assert.Equal("现金礼品卡", name);
			Assert.Equal("10", GiftCard.GetPayType(GiftCard.EnumCardType.C));
			Assert.Equal("05", GiftCard.GetPayType(GiftCard.EnumCardType.A, out name));
			Assert.Equal("礼品卡", name);
			Assert.Equal("提交成功", GiftCard.GetResultDesc(GiftCard.EnumResult.Succ));
			Assert.Equal("密码错误", GiftCard.GetResultDesc(GiftCard.EnumResult.PassError));
			// An undefined code such as 99 falls back to the generic "this card has an error"
			// text.
			Assert.Equal("此卡出现异常", GiftCard.GetResultDesc((GiftCard.EnumResult)99));
		}
	}
}
