/*
 * Plain holder for one product line: SKU, product code, category IDs, the line's total money and
 * its replacement money, with no checks in any setter.
 */
using System.Collections.Generic;


namespace Selnotec.Card.DTO
{
	public class ProductOrPCIDDTO
	{
		#region 字段
		private string skuId;
		private string productCode;
		private List<string> pcid;
		private decimal productTotalMoney;
		private decimal replaceMoney;
		#endregion

		#region 属性
		public string SkuId
		{
			get
			{
				return this.skuId;
			}
			set { this.skuId = value; }
		}
		public string ProductCode
		{
			get
			{
				return this.productCode;
			}
			set { this.productCode = value; }
		}
		/// <summary>
		/// The list is not created here, so PCID is null until a caller assigns one.
		/// </summary>
		public List<string> PCID
		{
			get
			{
				return this.pcid;
			}
			set { this.pcid = value; }
		}
		public decimal ProductTotalMoney
		{
			get
			{
				return this.productTotalMoney;
			}
			set { this.productTotalMoney = value; }
		}
		public decimal ReplaceMoney
		{
			get
			{
				return this.replaceMoney;
			}
			set { this.replaceMoney = value; }
		}
		#endregion
	}
}
