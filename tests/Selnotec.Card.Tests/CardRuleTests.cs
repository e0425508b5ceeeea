/*
 * Checks GiftCard's rules against a real database. Each test writes its own rows through Db, calls
 * GiftCard or GiftCardForProduct, then reads the card and its money log back through Db.View and
 * Db.Log to check sum, status and log direction. Cards get fresh random ids from Db.Card, so tests
 * never share rows. xUnit builds a new CardRuleTests per test, so the card field starts clean each
 * time; only FillOfBothForms sets its CardID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Selnotec.Card.DTO;
using Xunit;

namespace Selnotec.Card.Tests
{
	/// <summary>
	/// 功能所依赖的规则：返回码、指定购买商品、运费、作废、退款、充值、关联商品与批次
	/// </summary>
	public class CardRuleTests
	{
		/// <summary>
		/// Only the id-less Fill overload reads CardID from this instance; every other call passes
		/// the card id explicitly.
		/// </summary>
		private readonly GiftCard card = new GiftCard(Db.Conn);

		[Fact]
		public void ValidateReturnCodes()
		{
			// A random high id keeps this user from matching log rows written by earlier runs.
			int user = new Random().Next(1000000, int.MaxValue);
			// A multi-use card stays usable after this spend, so only the user's history changes.
			string paid = Db.Card(null, "IsMulti", true);
			Assert.Equal(GiftCard.EnumResult.Succ, card.Use(paid, Db.Pass, 100m, new GiftCardLogInfo(user, 1, 1m, "op", "", ""), false, false));

			var cases = new (GiftCard.EnumResult, string)[]
			{
				(GiftCard.EnumResult.CardError, Db.NewId("X")),
				(GiftCard.EnumResult.CardError, Db.Card(null, "Status", 1)),
				(GiftCard.EnumResult.Recyle, Db.Card(null, "Status", -1)),
				(GiftCard.EnumResult.PassError, Db.Card(null, "CardPass", "other")),
				(GiftCard.EnumResult.Used, Db.Card(null, "Status", 3)),
				(GiftCard.EnumResult.Overdue, Db.Card(null, "BeginTime", DateTime.Now.AddDays(2))),
				(GiftCard.EnumResult.Overdue, Db.Card(null, "EndTime", DateTime.Now.AddDays(-2))),
				(GiftCard.EnumResult.Lack, Db.Card(null, "UsedSum", 100m)),
				(GiftCard.EnumResult.NotEnough, Db.Card(null, "NeedSum", 500m)),
				(GiftCard.EnumResult.NewUserOnly, Db.Card(null, "UserType", 0)),
				(GiftCard.EnumResult.OldUserOnly, Db.Card(null, "UserType", 1, "AllowExp", true, "AllowSpe", true)),
				(GiftCard.EnumResult.ExperienceForbid, Db.Card(null, "UserType", 0, "AllowSpe", true)),
				(GiftCard.EnumResult.SpecialForbid, Db.Card(null, "UserType", 1, "AllowExp", true)),
			};
			foreach (var (expected, id) in cases)
			{
				// After the Use above, user has spent on a card and user+1 has not; the two cases
				// that need a user without that history pass user+1.
				bool fresh = expected == GiftCard.EnumResult.OldUserOnly || expected == GiftCard.EnumResult.ExperienceForbid;
				// The message names the failing case and card id, because one assertion covers the
				// whole table.
				Assert.True(expected == card.Validate(id, Db.Pass, fresh ? user + 1 : user, true, true, 100m), expected + " " + id);
			}
			Assert.Equal(GiftCard.EnumResult.Succ, card.Validate(Db.Card(null, "UserType", 1, "AllowExp", true, "AllowSpe", true), Db.Pass, user, true, true, 100m));
		}

		[Fact]
		public void UseTakesMoneyAndLogsIt()
		{
			string once = Db.Card(null);
			string multi = Db.Card(null, "IsMulti", true);

			// 100.01 is above the balance of 100, so Lack is returned and the card stays unspent
			// for the next call.
			Assert.Equal(GiftCard.EnumResult.Lack, card.Use(once, Db.Pass, 200m, new GiftCardLogInfo(7, 1001, 100.01m, "op", "", ""), false, false));
			Assert.Equal(GiftCard.EnumResult.Succ, card.Use(once, Db.Pass, 200m, new GiftCardLogInfo(7, 1001, 30m, "op", "", ""), false, false));
			Assert.Equal(GiftCard.EnumResult.Succ, card.Use(multi, Db.Pass, 200m, new GiftCardLogInfo(7, 1001, 30m, "op", "", ""), false, false));

			GiftCard viewed = Db.View(once);
			Assert.Equal(30m, viewed.UsedSum);
			// A single-use card turns Used after any spend, while the multi-use card keeps Sended.
			Assert.Equal(GiftCard.EnumStatus.Used, viewed.Status);
			Assert.Equal(GiftCard.EnumStatus.Sended, Db.View(multi).Status);
			DataRow row = Assert.Single(Db.Log(once).Rows.Cast<DataRow>());
			Assert.Equal(30m, row["MoneySum"]);
			// Spends log Direction false; fills log true, as FillOfBothForms checks.
			Assert.Equal(false, row["Direction"]);
			// Once Used, even a 1.00 spend is refused.
			Assert.Equal(GiftCard.EnumResult.Used, card.Use(once, Db.Pass, 200m, new GiftCardLogInfo(7, 1001, 1m, "op", "", ""), false, false));
		}

		[Fact]
		public void MustBuyProductsAndTheSplitOfReplaceMoney()
		{
			string batch = Db.NewId("B");
			string sku = Db.NewId("S");
			// Sum 100 with 20 used leaves a balance of 80.
			string id = Db.Card(null, "BatchId", batch, "UsedSum", 20m);
			// Rows with KindFlag 0 name product codes (P1, P3) and the row with 1 names a PCID
			// (PC9), so P4 with PC4 matches nothing.
			Db.Exec("insert into GiftCardForProduct (CardBatchID, ProductOrPCID, KindFlag) values (@p0, @p1, @p2), (@p0, @p3, @p4), (@p0, @p5, @p2)",
				batch, "P1", (short)0, "PC9", (short)1, "P3");
			// The SKU row maps to P3 only through this clothes row; Validate fills in
			// cart[2].ProductCode from it, as the check after the split shows.
			Db.Exec("insert into clothes (clothesCode, productCode) values (@p0, @p1)", sku, "P3");
			List<ProductOrPCIDDTO> cart = new List<ProductOrPCIDDTO>
			{
				new ProductOrPCIDDTO { ProductCode = "P1", PCID = new List<string>(), ProductTotalMoney = 50m },
				new ProductOrPCIDDTO { ProductCode = "P2", PCID = new List<string> { "PC9" }, ProductTotalMoney = 30m },
				new ProductOrPCIDDTO { SkuId = sku, PCID = new List<string>(), ProductTotalMoney = 20m },
				new ProductOrPCIDDTO { ProductCode = "P4", PCID = new List<string> { "PC4" }, ProductTotalMoney = 40m }
			};

			decimal replace;
			Assert.Equal(GiftCard.EnumResult.Succ, card.Validate(id, Db.Pass, 7, false, false, 140m, cart, out replace));
			// Matching items total 50+30+20 = 100, but only the balance of 80 can be used.
			Assert.Equal(80m, replace);
			// The 80 is split by each matching total's share of 100: 80×50/100 = 40, 80×30/100 =
			// 24, 80×20/100 = 16; P4 gets 0.
			Assert.Equal(new[] { 40m, 24m, 16m, 0m }, cart.Select(p => p.ReplaceMoney));
			Assert.Equal("P3", cart[2].ProductCode);
			// The overload with an extra true argument refuses the same card and cart with
			// LimitForbid.
			Assert.Equal(GiftCard.EnumResult.LimitForbid, card.Validate(id, Db.Pass, 7, false, false, true, 140m, cart, out replace));

			List<ProductOrPCIDDTO> twice = new List<ProductOrPCIDDTO>
			{
				new ProductOrPCIDDTO { ProductCode = "P1", PCID = new List<string>(), ProductTotalMoney = 30m },
				new ProductOrPCIDDTO { ProductCode = "P1", PCID = new List<string>(), ProductTotalMoney = 10m }
			};
			// A product listed twice matches both times; 30+10 = 40 is under the balance, so each
			// line is covered in full.
			Assert.True(card.ValidateGiftCardForProduct(id, twice, out replace));
			Assert.Equal(new[] { 30m, 10m }, twice.Select(p => p.ReplaceMoney));

			List<ProductOrPCIDDTO> other = new List<ProductOrPCIDDTO> { cart[3] };
			// A cart holding only P4 has no must-buy item, and both Validate and Use refuse it.
			Assert.Equal(GiftCard.EnumResult.NotContainMustProduct, card.Validate(id, Db.Pass, other, out replace));
			Assert.Equal(GiftCard.EnumResult.NotContainMustProduct, card.Use(id, Db.Pass, 40m, new GiftCardLogInfo(7, 1, 1m, "op", "", ""), false, false, other, out replace));
		}

		[Fact]
		public void FreightIsRefusedWhenTheCardMayNotPayIt()
		{
			string id = Db.Card(null);
			// The freight overload reports refusal by throwing rather than by a result code, and
			// the card's used sum stays 0.
			Exception e = Assert.Throws<Exception>(() => card.Use(id, Db.Pass, 50m, 10m, 20m, 7, 1L, new GiftCardLogInfo("op", "", ""), true, false));
			Assert.Equal("不能抵扣运费", e.Message);
			Assert.Equal(0m, Db.View(id).UsedSum);
		}

		[Fact]
		public void CancelOnlyAnUnsoldCard()
		{
			string sold = Db.Card(null);
			// Db.Card inserts Status 2, already sold, so Cancel refuses it.
			Assert.Equal(GiftCard.EnumResult.Fail, card.Cancel(sold));
			Assert.Equal(GiftCard.EnumStatus.Sended, Db.View(sold).Status);
			Assert.Equal(GiftCard.EnumResult.CardError, card.Cancel(Db.NewId("X")));
		}

		[Fact]
		public void ReturnBackOfMoreThanWasUsedIsRefused()
		{
			string id = Db.Card(null, "UsedSum", 30m, "Status", 3);
			// 30.01 is more than the 30 used, so the refund returns false, writes no log row and
			// leaves the used sum unchanged.
			Assert.False(card.ReturnBack(id, 30.01m, new GiftCardLogInfo("op", "refund", "")));
			Assert.Equal(30m, Db.View(id).UsedSum);
			Assert.Empty(Db.Log(id).Rows);
		}

		[Fact]
		public void FillOfBothForms()
		{
			// Status 1 with a sum of 0 is a card not yet sold; filling it moves it to Sended.
			string id = Db.Card(null, "Status", 1, "CardSum", 0m);
			DateTime end = new DateTime(2031, 1, 31);

			Assert.Equal(GiftCard.EnumResult.Succ, card.Fill(id, 50m, new GiftCardLogInfo("op", "fill", "")));
			// The second Fill overload takes no card id, so it works on the instance's CardID.
			card.CardID = id;
			Assert.Equal(GiftCard.EnumResult.Succ, card.Fill(25m, "D01", 3, end, new GiftCardLogInfo("op", "fill new", "")));

			GiftCard viewed = Db.View(id);
			// Both fills add up: 50 + 25 = 75.
			Assert.Equal(75m, viewed.CardSum);
			Assert.Equal(GiftCard.EnumStatus.Sended, viewed.Status);
			Assert.Equal("D01", viewed.DeptNO);
			Assert.Equal(3, viewed.Accounting);
			Assert.Equal(end, viewed.EndTime);
			Assert.Equal(new object[] { 50m, 25m }, Db.Log(id).Rows.Cast<DataRow>().Select(r => r["MoneySum"]));
			Assert.All(Db.Log(id).Rows.Cast<DataRow>(), r => Assert.Equal(true, r["Direction"]));
			Assert.Equal(GiftCard.EnumResult.CardError, card.Fill(Db.NewId("X"), 1m, new GiftCardLogInfo("op", "", "")));
			Assert.Equal(GiftCard.EnumResult.Recyle, card.Fill(Db.Card(null, "Status", -1), 1m, new GiftCardLogInfo("op", "", "")));
		}

		[Fact]
		public void InsertGiftCardForProductIsAllOrNone()
		{
			string batch = Db.NewId("B");
			List<GiftCardProductDTO> products = new List<GiftCardProductDTO>
			{
				new GiftCardProductDTO { ProductCodeOrPCID = "P1" },
				new GiftCardProductDTO { ProductCodeOrPCID = new string('P', 51) }
			};

			// The 51-character code makes the insert fail; the result 0 and the empty must-buy
			// list show P1 was not kept either.
			Assert.Equal(0, new GiftCardForProduct(Db.Conn).InsertGiftCardForProduct(batch, products));
			Assert.Empty(Db.View(Db.Card(null, "BatchId", batch)).MustBuyProductList);
		}

		[Fact]
		public void BatchIdFromTheCardIdPrefix()
		{
			string batch = Db.NewId("B");
			// The batch is registered with CardNumber 1000.
			Db.Exec("insert into GiftCardBatch (CardBatchID, CardNumber) values (@p0, @p1)", batch, 1000);
			Assert.Equal(batch, card.GetBatchIdByCardId(Db.Card(batch + "0042")));
			// A card id of the batch plus four characters maps back to the batch; with five
			// characters the lookup returns an empty string.
			Assert.Equal("", card.GetBatchIdByCardId(Db.Card(batch + "00042")));
		}
	}
}
