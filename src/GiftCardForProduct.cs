/*
 * Represents one batch-to-product link and forwards the storage of such links to GiftCardData. The
 * GiftCardData instance is static, so every instance shares it and its connection string.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

using Selnotec.Card.DAL;
using Selnotec.Card.DTO;

namespace Selnotec.Card
{
	/// <summary>
	/// 代金卡关联商品
	/// </summary>
	public class GiftCardForProduct
	{
		private static GiftCardData dal = new GiftCardData();

		#region 字段
		private int giftCardForProductID;
		private string cardBatchID;
		private string productOrPCID;
		private short kindFlag;
		#endregion

		#region 属性
		public GiftCardForProduct() { }

		public GiftCardForProduct(string connString)
		{
			// Setting the connection here changes it for all instances and all later calls,
			// including those built with the parameterless constructor. A null or empty value
			// makes the data layer reload it from configuration on next use.
			dal.ConnString = connString;
		}

		public int GiftCardForProductID
		{
			set { this.giftCardForProductID = value; }
			get { return this.giftCardForProductID; }
		}
		public string CardBatchID
		{
			set { this.cardBatchID = value; }
			get { return this.cardBatchID; }
		}
		public string ProductOrPCID
		{
			set { this.productOrPCID = value; }
			get { return this.productOrPCID; }
		}
		public short KindFlag
		{
			set { this.kindFlag = value; }
			get { return this.kindFlag; }
		}
		#endregion

		#region 公开方法
		/// <summary>
		/// 新代金卡商品关联存储
		/// </summary>
		/// <param name="cardBatchID"></param>
		/// <param name="productOrPCIDList"></param>
		/// <returns></returns>
		public int InsertGiftCardForProduct(string cardBatchID, List<GiftCardProductDTO> productOrPCIDList)
		{
			// Returns the inserted row count, or 0 when the transaction was rolled back.
			return dal.InsertGiftCardForProduct(cardBatchID, productOrPCIDList);
		}
		#endregion
	}
}
