/*
 * Console demo taking a connection string, card ID and password: it loads the card, prints its
 * details, prints the described result of validating the password, then prints each row of the
 * first table that IOList returns.
 */
using System;
using System.Data;

namespace Selnotec.Card.Example
{
	/// <summary>
	/// 调用方示例：查看卡、验证密码、列出交易记录
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("usage: dotnet run --project example -- <connection string> <card id> <password>");
				return 1;
			}
			GiftCard card = new GiftCard(args[0]);
			card.CardID = args[1];
			card.View();
			Console.WriteLine("card {0}: balance {1}, status {2}, type {3}, ends {4:yyyy-MM-dd}", card.CardID, card.Balance, card.Status, card.TypeName, card.EndTime);
			Console.WriteLine(GiftCard.GetResultDesc(card.Validate(args[1], args[2])));
			foreach (DataRow row in card.IOList().Tables[0].Rows)
			{
				// A true Direction prints as a plus sign and false as a minus sign before the
				// amount.
				Console.WriteLine("{0:yyyy-MM-dd HH:mm} {1}{2} {3}", row["OperTime"], (bool)row["Direction"] ? "+" : "-", row["MoneySum"], row["Remark"]);
			}
			return 0;
		}
	}
}
