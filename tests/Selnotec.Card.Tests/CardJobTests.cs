/*
 * Runs one xUnit fact per gift-card feature, from viewing and validating a card through paying,
 * logging, cancelling, updating and refunding to batch lookups, the usage list and tying products
 * to a batch. Each fact calls the public API of a GiftCard (once a GiftCardForProduct) built on
 * Db.Conn. It checks the result codes returned along with what Db.View and Db.Log give afterwards.
 * The card field is not shared between facts, since xUnit builds a new instance of the class for
 * each one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using Selnotec.Card.DTO;
using Xunit;

namespace Selnotec.Card.Tests
{
	/// <summary>
	/// 每项功能一个测试，经 new GiftCard(connString) 调用
	/// </summary>
	public class CardJobTests
	{
		private readonly GiftCard card = new GiftCard(Db.Conn);

		/// <summary>
		/// Log record for the Use calls below; only the amount differs between them.
		/// </summary>
		private static GiftCardLogInfo Log(decimal money)
		{
			return new GiftCardLogInfo(7, 1001, money, "op", "test", "127.0.0.1");
		}

		[Fact]
		public void ViewShowsTheCardAndItsMustBuyProducts()
		{
			string batch = Db.NewId("B");
			string id = Db.Card(null, "UsedSum", 30m, "CardType", 2, "BatchId", batch, "AllowExp", true);
			// Product row with KindFlag 0 under the card's batch; the last assertion expects it as
			// the card's only must-buy product.
			Db.Exec("insert into GiftCardForProduct (CardBatchID, ProductOrPCID, KindFlag) values (@p0, @p1, @p2)", batch, "P1", (short)0);

			GiftCard viewed = Db.View(id);

			Assert.Equal(70m, viewed.Balance);
			Assert.Equal(GiftCard.EnumStatus.Sended, viewed.Status);
			Assert.Equal("礼品卡", viewed.TypeName);
			Assert.True(viewed.AllowExp);
			Assert.Equal("P1", Assert.Single(viewed.MustBuyProductList).ProductOrPCID);
		}

		[Fact]
		public void ValidateChecksACard()
		{
			string id = Db.Card(null);
			Assert.Equal(GiftCard.EnumResult.Succ, card.Validate(id, Db.Pass));
			Assert.Equal(GiftCard.EnumResult.Succ, card.Validate(id, Db.Pass, 7, false, false, 100m));
			Assert.Equal(GiftCard.EnumResult.Succ, card.Validate(id, Db.Pass, 7, false, false, false, 100m));
			// Only the flag before the amount changed from the line above, and true gives
			// LimitForbid unless the card has AllowLimit set, as the next line shows.
			Assert.Equal(GiftCard.EnumResult.LimitForbid, card.Validate(id, Db.Pass, 7, false, false, true, 100m));
			Assert.Equal(GiftCard.EnumResult.Succ, card.Validate(Db.Card(null, "AllowLimit", true), Db.Pass, 7, false, false, true, 100m));
			Assert.Equal(GiftCard.EnumResult.PassError, card.Validate(id, "wrong"));
		}

		[Fact]
		public void UsePaysWithACard()
		{
			string id = Db.Card(null, "IsMulti", true, "AllowExp", true, "CardSum", 500m);
			decimal replace;

			Assert.Equal(GiftCard.EnumResult.Succ, card.Use(id, Db.Pass, 200m, Log(10m), false, false));
			Assert.Equal(GiftCard.EnumResult.Succ, card.Use(id, Db.Pass, 200m, 20m, 7, 5001L, Log(0m), false, false));
			Assert.Equal(GiftCard.EnumResult.Succ, card.Use(id, Db.Pass, 200m, 15m, 30m, 7, 5002L, Log(0m), true, false));
			Assert.Equal(GiftCard.EnumResult.Succ, card.Use(id, Db.Pass, 200m, Log(40m), false, false, new List<ProductOrPCIDDTO>(), out replace));

			Assert.Equal(100m, Db.View(id).UsedSum);
			DataTable log = Db.Log(id);
			Assert.Equal(4, log.Rows.Count);
			// Rows are expected in call order: row 1 carries the 5001 form code passed to the
			// second Use call.
			Assert.Equal(5001L, log.Rows[1]["FormCode"]);
		}

		[Fact]
		public void WriteLogAndIOList()
		{
			string id = Db.Card(null);
			card.WriteLog(new GiftCardLogInfo(id, 5, 99L, 12.5m, true, "op", "note", "127.0.0.1"));

			DataRow row = Assert.Single(Db.Log(id).Rows.Cast<DataRow>());
			Assert.Equal(12.5m, row["MoneySum"]);
			Assert.Equal(true, row["Direction"]);
			Assert.Equal("note", row["Remark"]);
		}

		[Fact]
		public void CancelAndUpdateACard()
		{
			string id = Db.Card(null, "Status", 1);
			DateTime end = new DateTime(2030, 6, 1);

			Assert.Equal(GiftCard.EnumResult.Succ, card.Cancel(id));
			// Account type 2 is expected back as AccountingType.cs.
			card.Update(id, 2, "D9", end);

			GiftCard viewed = Db.View(id);
			Assert.Equal(GiftCard.EnumStatus.Canceled, viewed.Status);
			Assert.Equal(GiftCard.AccountingType.cs, viewed.AccountType);
			Assert.Equal("D9", viewed.DeptNO);
			Assert.Equal(end, viewed.EndTime);
		}

		[Fact]
		public void ReturnBackRefundsToACard()
		{
			string id = Db.Card(null, "UsedSum", 30m, "Status", 3);
			GiftCardLogInfo log = new GiftCardLogInfo("op", "refund", "127.0.0.1") { MoneySum = 20m, Direction = true };

			Assert.True(card.ReturnBack(id, 20m, log));

			GiftCard viewed = Db.View(id);
			// 30 used less the 20 refunded leaves 10, and status 3 is expected to go back to
			// Sended.
			Assert.Equal(10m, viewed.UsedSum);
			Assert.Equal(GiftCard.EnumStatus.Sended, viewed.Status);
			Assert.Equal(20m, Assert.Single(Db.Log(id).Rows.Cast<DataRow>())["MoneySum"]);
		}

		[Fact]
		public void BatchLookups()
		{
			string batch = Db.NewId("B");
			string id = Db.Card(null, "BatchId", batch, "CardType", 1);
			Db.Exec("insert into GiftCardForProduct (CardBatchID, ProductOrPCID, KindFlag) values (@p0, @p1, @p2), (@p0, @p3, @p4)", batch, "PC1", (short)1, "P1", (short)0);

			Assert.Equal(batch, card.GetBatchIdByCardId(id));
			List<string> products = new List<string>();
			using (SqlDataReader r = card.GetProductOrPCIDByCardBatchID(batch))
			{
				while (r.Read()) products.Add(r["ProductOrPCID"].ToString());
			}
			// P1 must come before PC1 although PC1 was inserted first, so this relies on the order
			// in which the lookup returns rows.
			Assert.Equal(new[] { "P1", "PC1" }, products);
			Assert.True(card.ValidateCardIsProductCard(id));
			// The same CardType 1 with no BatchId given must give false, so the type alone does
			// not make a product card.
			Assert.False(card.ValidateCardIsProductCard(Db.Card(null, "CardType", 1)));
		}

		[Fact]
		public void GetUsageDictionaryListsEnabledUsages()
		{
			string code = Db.NewId("U");
			// Two rows of one code type: the one with Enabled 1 must be listed, and the one with
			// Enabled 0 must not.
			Db.Exec("insert into StatusCodeInfo (CodeType, CodeNo, CodeDesc, Enabled, OrderBy) values (@p0, @p1, @p2, @p3, @p4), (@p0, @p5, @p6, @p7, @p4)",
				"giftCardUsage", code, "sales", 1, 1, code + "x", "off", 0);

			List<KeyValuePair<string, string>> usages = GiftCard.GetUsageDictionary();

			// The list must open with a placeholder keyed "-1" ahead of the stored usages.
			Assert.Equal(new KeyValuePair<string, string>("-1", "请选择"), usages[0]);
			Assert.Contains(new KeyValuePair<string, string>(code, "sales"), usages);
			Assert.DoesNotContain(usages, u => u.Key == code + "x");
		}

		[Fact]
		public void InsertGiftCardForProductTiesProductsToABatch()
		{
			string batch = Db.NewId("B");
			List<GiftCardProductDTO> products = new List<GiftCardProductDTO>
			{
				new GiftCardProductDTO { ProductCodeOrPCID = "P1", KindFlag = 0 },
				new GiftCardProductDTO { ProductCodeOrPCID = "PC2", KindFlag = 1 }
			};

			// Each of the two products counts once in the returned 2, and a card on that batch
			// then lists both as must-buy products.
			Assert.Equal(2, new GiftCardForProduct(Db.Conn).InsertGiftCardForProduct(batch, products));
			Assert.Equal(2, Db.View(Db.Card(null, "BatchId", batch)).MustBuyProductList.Count);
		}
	}
}
