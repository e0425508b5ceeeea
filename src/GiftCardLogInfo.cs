/*
 * Carries one gift card transaction record between callers and GiftCardData. Use reads MoneySum,
 * UserID and FormCode, and Fill reads ByPeople, IP and Remark. WriteLog sends every field except
 * AutoID and OperTime. The three constructors fill different subsets and leave the rest at default
 * values.
 */
using System;


/// <summary>
/// GiftCardLogInfo 的摘要說明
/// </summary>
namespace Selnotec.Card
{
	/// <summary>
	/// 代金卡交易日志
	/// </summary>
	public class GiftCardLogInfo
	{
		#region 字段
		private int autoID;
		private string cardID;
		private int userID;
		private long formCode;
		private decimal moneySum;
		private bool direction;
		/// <summary>
		/// No constructor sets this, so it stays DateTime.MinValue unless assigned.
		/// </summary>
		private DateTime operTime;
		private string byPeople;
		private string remark;
		private string iP; 
		#endregion

		#region 属性
		public int AutoID
		{
			set { this.autoID = value; }
			get { return this.autoID; }
		}
		public string CardID
		{
			set { this.cardID = value; }
			get { return this.cardID; }
		}
		public int UserID
		{
			set { this.userID = value; }
			get { return this.userID; }
		}
		public long FormCode
		{
			set { this.formCode = value; }
			get { return this.formCode; }
		}
		public decimal MoneySum
		{
			set { this.moneySum = value; }
			get { return this.moneySum; }
		}
		public bool Direction
		{
			set { this.direction = value; }
			get { return this.direction; }
		}
		public DateTime OperTime
		{
			set { this.operTime = value; }
			get { return this.operTime; }
		}
		public string ByPeople
		{
			set { this.byPeople = value; }
			get { return this.byPeople; }
		}
		public string Remark
		{
			set { this.remark = value; }
			get { return this.remark; }
		}
		public string IP
		{
			set { this.iP = value; }
			get { return this.iP; }
		} 
		#endregion
		#region 构造方法

		public GiftCardLogInfo()
		{ }
		public GiftCardLogInfo(string cardID, int userID, long formCode, decimal moneySum, bool direction, string byPeople, string remark, string iP)
		{
			// Fills every field the log procedure reads, leaving AutoID and OperTime unset.
			this.cardID = cardID;
			this.userID = userID;
			this.formCode = formCode;
			this.moneySum = moneySum;
			this.direction = direction;
			this.byPeople = byPeople;
			this.remark = remark;
			this.iP = iP;
		}
		/// <summary>
		/// 用户
		/// </summary>
		/// <param name="userID"></param>
		/// <param name="formCode"></param>
		/// <param name="moneySum"></param>
		/// <param name="byPeople"></param>
		/// <param name="remark"></param>
		/// <param name="iP"></param>
		public GiftCardLogInfo(int userID, long formCode, decimal moneySum, string byPeople, string remark, string iP)
		{
			// CardID stays null and Direction false, which suits Use, where the card ID is passed
			// separately.
			this.userID = userID;
			this.formCode = formCode;
			this.moneySum = moneySum;
			this.byPeople = byPeople;
			this.remark = remark;
			this.iP = iP;
		}
		/// <summary>
		/// </summary>
		/// 管理员
		/// <param name="byPeople">申请人</param>
		/// <param name="remark">备注</param>
		/// <param name="iP">操作员IP</param>
		public GiftCardLogInfo(string byPeople, string remark, string iP)
		{
			// Only the operator fields are set, which are the ones Fill reads from its log.
			this.byPeople = byPeople;
			this.remark = remark;
			this.iP = iP;
		} 
		#endregion
	}
}
