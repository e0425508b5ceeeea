/*
 * Wraps the gift card tables and stored procedures for validating, spending, filling, cancelling,
 * refunding and logging cards, and for linking card batches to products. Writes and parameter
 * discovery go through ConnString, and most reads go through ReadOnlyConnString, which falls back
 * to ConnString when its own setting cannot be read. Stored procedure calls fetch their parameter
 * list from SqlHelperParameterCache and fill it by position, so the indices must follow each
 * procedure's declared parameter order. The sql field is overwritten by every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Microsoft.ApplicationBlocks.Data;

using System.Configuration;
using Selnotec.Card.DTO;


namespace Selnotec.Card.DAL
{
	/// <summary>
	/// GiftCard 的摘要描述
	/// </summary>
	internal class GiftCardData
	{
		/// <summary>
		/// Holds the command text of the current call; every method assigns it before use, so no
		/// value carries over between calls.
		/// </summary>
		protected string sql;
		protected string connString;
		protected string readOnlyConnString;
		/// <summary>
		/// Read lazily from the BackConnString setting, passed through DES.Decrypt3DES with UTF-8,
		/// and cached. A value set from outside is used as given and is not decrypted.
		/// </summary>
		internal string ConnString
		{
			get
			{
				if (String.IsNullOrEmpty(connString))
				{
					connString = ConfigurationManager.ConnectionStrings["BackConnString"].ConnectionString;
					connString = DES.Decrypt3DES(connString, System.Text.Encoding.UTF8);
				}
				return connString;
			}
			set
			{
				connString = value;
			}
		}
		/// <summary>
		/// Loads lazily from QueryConnString in the same way. If reading or decrypting throws, for
		/// example because the entry is missing, this call returns ConnString instead.
		/// </summary>
		internal string ReadOnlyConnString
		{
			get
			{
				try
				{
					if (String.IsNullOrEmpty(readOnlyConnString))
					{
						readOnlyConnString = ConfigurationManager.ConnectionStrings["QueryConnString"].ConnectionString;
						readOnlyConnString = DES.Decrypt3DES(readOnlyConnString, System.Text.Encoding.UTF8);
					}
				}
				catch
				{
					return ConnString;
				}
				return readOnlyConnString;
			}
			set
			{
				readOnlyConnString = value;
			}
		}

		/// <summary>
		/// Returns an open reader on the read-only connection; the caller must dispose it so the
		/// connection is released.
		/// </summary>
		internal SqlDataReader View(string pCardID)
		{
			sql = "select * from GiftCard(nolock) where CardID=@CardID";
			return SqlHelper.ExecuteReader(ReadOnlyConnString, CommandType.Text, sql, new SqlParameter("@CardID", pCardID ?? string.Empty));
		}
		/// <summary>
		/// 查询验证代金卡密码
		/// </summary>
		/// <param name="pCardID"></param>
		/// <param name="pCardPass"></param>
		/// <returns>返回1：代金卡密码对，2：卡无效|不存在|未启用，4：代金卡密码错，5：卡已过期，9：未知错误</returns>
		internal int Validate(string pCardID, string pCardPass)
		{
			// Parameters are discovered on ConnString, but the procedure runs on
			// ReadOnlyConnString. Slot 2 is the output code, and if the procedure leaves it null,
			// Convert.ToInt32 throws on DBNull.
			sql = "ProcGiftCardValidate";
			SqlParameter[] pList = SqlHelperParameterCache.GetSpParameterSet(ConnString, sql);
			pList[0].Value = pCardID;
			pList[1].Value = pCardPass;

			SqlHelper.ExecuteNonQuery(ReadOnlyConnString, CommandType.StoredProcedure, sql, pList);

			return Convert.ToInt32(pList[2].Value);
		}

		/// <summary>
		/// This extended check also passes the user, both flags and the shopping sum; the result
		/// code comes back in slot 6.
		/// </summary>
		internal int Validate(string pCardID, string pCardPass, int userID, bool hasExp, bool hasSpe, decimal shoppingSum)
		{
			sql = "ProcGiftCardValidateEx";
			SqlParameter[] pList = SqlHelperParameterCache.GetSpParameterSet(ConnString, sql);
			pList[0].Value = pCardID;
			pList[1].Value = pCardPass;
			pList[2].Value = userID;
			pList[3].Value = hasExp;
			pList[4].Value = hasSpe;
			pList[5].Value = shoppingSum;

			SqlHelper.ExecuteNonQuery(ReadOnlyConnString, CommandType.StoredProcedure, sql, pList);

			return Convert.ToInt32(pList[6].Value);
		}

		/// <summary>
		///使用代金卡（更新代金卡使用金额字段；插入代金卡交易记录）
		/// </summary>
		/// <param name="cardID"></param>
		/// <param name="cardPass"></param>
		/// <param name="log"></param>
		/// <param name="shopSum"></param>
		/// <param name="hasExp"></param>
		/// <param name="hasSpe"></param>
		/// <returns>返回1：使用成功，2：代金卡未知错误，3：代金卡余额不足，4：代金卡登陆密码不正确，5：卡已过期，9：未知错误</returns>
		internal int Use(string cardID, string cardPass, GiftCardLogInfo log, decimal shopSum, bool hasExp, bool hasSpe)
		{
			// Takes the pay amount, user and order code from log.MoneySum, log.UserID and
			// log.FormCode. The cardID argument is used, not log.CardID.
			return Use(cardID, cardPass, log.MoneySum, log.UserID, log.FormCode, log, shopSum, hasExp, hasSpe);
		}
		/// <summary>
		/// Runs on ConnString because it changes the card balance. Slots 0 to 10 are inputs in the
		/// procedure's order, and slot 11 returns the result code.
		/// </summary>
		internal int Use(string cardID, string cardPass, decimal paySum, int userID, long orderCode, GiftCardLogInfo log, decimal shopSum, bool hasExp, bool hasSpe)
		{
			sql = "ProcGiftCardUse";
			SqlParameter[] pList = SqlHelperParameterCache.GetSpParameterSet(ConnString, sql);
			pList[0].Value = cardID;
			pList[1].Value = cardPass;
			pList[2].Value = paySum;
			pList[3].Value = userID;
			pList[4].Value = orderCode;
			pList[5].Value = log.ByPeople;
			pList[6].Value = log.IP;
			pList[7].Value = log.Remark;
			pList[8].Value = shopSum;
			pList[9].Value = hasExp;
			pList[10].Value = hasSpe;

			SqlHelper.ExecuteNonQuery(ConnString, CommandType.StoredProcedure, sql, pList);

			return Convert.ToInt32(pList[11].Value);
		}
		/// <summary>
		/// 兑换代金卡（更新代金卡使用金额字段；插入代金卡交易记录）
		/// </summary>
		/// <param name="pCardID"></param>
		/// <param name="pFillMoney"></param>
		/// <param name="log"></param>
		/// <returns></returns>
		internal int Fill(string pCardID, decimal pFillMoney, GiftCardLogInfo log)
		{
			// Takes only ByPeople, IP and Remark from log; the result code is in slot 5.
			sql = "ProcGiftCardFill";
			SqlParameter[] pList = SqlHelperParameterCache.GetSpParameterSet(ConnString, sql);
			pList[0].Value = pCardID;
			pList[1].Value = pFillMoney;
			pList[2].Value = log.ByPeople;
			pList[3].Value = log.IP;
			pList[4].Value = log.Remark;

			SqlHelper.ExecuteNonQuery(ConnString, CommandType.StoredProcedure, sql, pList);

			return Convert.ToInt32(pList[5].Value);
		}

		/// <summary>
		/// 新的兑换方法（更新代金卡使用金额字段；插入代金卡交易记录）
		/// </summary>
		/// <param name="cardID"></param>
		/// <param name="fillMoney"></param>
		/// <param name="deptId"></param>
		/// <param name="usageId"></param>
		/// <param name="newDate"></param>
		/// <param name="log"></param>
		/// <returns></returns>
		internal int Fill(string cardID, decimal fillMoney, string deptId, int usageId, DateTime newDate, GiftCardLogInfo log)
		{
			// Parameters are built by name rather than taken from the cache, so their array order
			// does not bind them. pList[8] is the @rs parameter, read back after execution.
			sql = "ProcGiftCardFillNew";
			SqlParameter returnValues = new SqlParameter("@rs", SqlDbType.Int);
			returnValues.Direction = ParameterDirection.InputOutput;		//设置为output参数，但用法却是input/output
			SqlParameter[] pList =
			{
				new SqlParameter("@CardID",cardID),
				new SqlParameter("@fillMoney",fillMoney),
				new SqlParameter("@DeptNo",deptId),
				new SqlParameter("@Accounting",usageId),
				new SqlParameter("@EndTime",newDate),
				new SqlParameter("@ByPeople", log.ByPeople),
				new SqlParameter("@IP", log.IP),
				new SqlParameter("@Remark", log.Remark),
				returnValues
			};
			SqlHelper.ExecuteNonQuery(ConnString, CommandType.StoredProcedure, sql, pList);
			return Convert.ToInt32(pList[8].Value);
		}

		/// <summary>
		/// 查询该代金卡日志
		/// </summary>
		/// <param name="pCardID"></param>
		/// <returns></returns>
		internal DataSet IOList(string pCardID)
		{
			sql = "ProcGiftCardIOList";
			SqlParameter[] pList = SqlHelperParameterCache.GetSpParameterSet(ConnString, sql);
			pList[0].Value = pCardID;
			return SqlHelper.ExecuteDataset(ReadOnlyConnString, CommandType.StoredProcedure, sql, pList);
		}
		/// <summary>
		/// 作废代金卡
		/// </summary>
		/// <param name="cardID"></param>
		/// <returns>1：成功，0：已锁，-1不存在</returns>
		internal int Cancel(string cardID)
		{
			// Status is read on ConnString rather than the read-only connection. No row or a null
			// Status gives -1, and any Status other than 1 gives 0 without a write.
			sql = "select Status from GiftCard(nolock) where CardID=@CardID";
			object state = SqlHelper.ExecuteScalar(ConnString, CommandType.Text, sql, new SqlParameter("@CardID", cardID ?? string.Empty));
			if (state == null || state == DBNull.Value) return -1;
			int _state = Convert.ToInt32(state);
			if (_state != 1)
				return 0;
			sql = "update GiftCard set Status=-1 where CardID=@CardID";
			SqlHelper.ExecuteNonQuery(ConnString, CommandType.Text, sql, new SqlParameter("@CardID", cardID ?? string.Empty));
			return 1;
		}

		internal void Update(string cardID, int accounting, string deptNo, DateTime expireTime)
		{
			// Overwrites expiry, accounting and department unconditionally. Null strings become
			// empty, and an unknown card ID changes nothing without raising an error.
			sql = "update GiftCard set EndTime=@EndTime,accounting=@Accounting,deptno=@DeptNo where CardID=@CardID";
			SqlHelper.ExecuteNonQuery(ConnString, CommandType.Text, sql,
				new SqlParameter("@CardID", cardID ?? string.Empty),
				new SqlParameter("@EndTime", expireTime),
				new SqlParameter("@Accounting", accounting),
				new SqlParameter("@DeptNo", deptNo ?? string.Empty));
		}

		/// <summary>
		/// 加入代金卡交易记录
		/// </summary>
		/// <param name="log"></param>
		internal void WriteLog(GiftCardLogInfo log)
		{
			sql = "ProcGiftCardIOInsert";
			// Slots 0 to 7 must follow ProcGiftCardIOInsert's parameter order; AutoID and OperTime
			// of log are not sent.
			SqlParameter[] pList = SqlHelperParameterCache.GetSpParameterSet(ConnString, sql);
			pList[0].Value = log.CardID;
			pList[1].Value = log.UserID;
			pList[2].Value = log.FormCode;
			pList[3].Value = log.MoneySum;
			pList[4].Value = log.Direction;
			pList[5].Value = log.ByPeople;
			pList[6].Value = log.IP;
			pList[7].Value = log.Remark;

			SqlHelper.ExecuteNonQuery(ConnString, CommandType.StoredProcedure, sql, pList);
		}
		/// <summary>
		/// 代金卡退还
		/// </summary>
		/// <param name="cardID"></param>
		/// <param name="sum"></param>
		internal void ReturnBack(string cardID, decimal sum)
		{
			// The UsedSum>=@Sum guard makes an oversized refund a no-op. With UsedSum 50 and sum
			// 80, no row changes, Status stays, and the caller gets no signal.
			sql = "update GiftCard set UsedSum=UsedSum-@Sum,Status=2 where CardID=@CardID and UsedSum>=@Sum";
			SqlHelper.ExecuteNonQuery(ConnString, CommandType.Text, sql,
				new SqlParameter("@CardID", cardID ?? string.Empty),
				new SqlParameter("@Sum", sum));
		}

		/// <summary>
		/// 代金卡可用商品查询
		///  根据代金卡的卡号返回BatchId
		/// </summary>
		/// <param name="cardId"></param>
		/// <returns></returns>
		internal string GetBatchIdByCardId(string cardId)
		{
			sql = "select batchId from giftcard(nolock) where cardId=@CardID";
			object oBatchId = SqlHelper.ExecuteScalar(ReadOnlyConnString, CommandType.Text, sql, new SqlParameter("@CardID", cardId ?? string.Empty));
			// DBNull.ToString() is empty, so a null batchId column also takes the fallback.
			if (oBatchId == null || String.IsNullOrEmpty(oBatchId.ToString()))
			{
				// The fallback matches the batch whose ID equals the card ID minus as many
				// trailing characters as CardNumber has digits. For example, CardNumber 500 strips
				// three characters, so card AB2000017 matches batch AB2000.
				sql = @"select b.CardBatchID from dbo.GiftCard(nolock) c,dbo.GiftCardBatch(nolock) b where CardID=@CardID 
                                  and left(cardid,len(cardid)-len(cast(b.CardNumber as varchar)))=b.CardBatchID";
				oBatchId = SqlHelper.ExecuteScalar(ReadOnlyConnString, CommandType.Text, sql, new SqlParameter("@CardID", cardId ?? string.Empty));
			}
			// No match in either query gives an empty string.
			return oBatchId == null ? String.Empty : oBatchId.ToString();
		}

		/// <summary>
		/// 新代金卡商品关联商品入库
		/// </summary>
		/// <param name="cardBatchID"></param>
		/// <param name="productOrPCIDList"></param>
		internal int InsertGiftCardForProduct(string cardBatchID, List<GiftCardProductDTO> productOrPCIDList)
		{
			// Counts rows inserted across the list; it stays 0 for an empty list.
			int result = 0;
			using (SqlConnection sqlConn = new SqlConnection(this.ConnString))
			{
				sqlConn.Open();
				// All inserts share one transaction, so either every row of the list is stored or
				// none is.
				SqlTransaction sqlTran = sqlConn.BeginTransaction();
				try
				{
					foreach (GiftCardProductDTO productOrpcid in productOrPCIDList)
					{
						// Without a column list, the three values must match the table's
						// insertable columns in order.
						sql = "Insert Into GiftCardForProduct Values(@CardBatchID,@ProductOrPCID,@KindFlag)";
						result += SqlHelper.ExecuteNonQuery(sqlTran, CommandType.Text, sql,
							new SqlParameter("@CardBatchID", cardBatchID ?? string.Empty),
							new SqlParameter("@ProductOrPCID", productOrpcid.ProductCodeOrPCID ?? string.Empty),
							new SqlParameter("@KindFlag", productOrpcid.KindFlag));
					}
					sqlTran.Commit();
				}
				catch (Exception)
				{
					// Any failure, including a null list, rolls everything back and is reported
					// only as 0; the exception is discarded.
					sqlTran.Rollback();
					result = 0;
				}
				finally
				{
					sqlConn.Close();
				}
			}
			return result;
		}

		/// <summary>
		/// 获取代金卡批次与商品、品类关联信息
		/// </summary>
		/// <param name="cardBatchID"></param>
		/// <returns></returns>
		internal SqlDataReader GetProductOrPCIDByCardBatchID(string cardBatchID)
		{
			// Rows come sorted by KindFlag, and the caller must dispose the reader.
			sql = "Select * From GiftCardForProduct(nolock) Where CardBatchID=@CardBatchID Order By KindFlag";
			return SqlHelper.ExecuteReader(ReadOnlyConnString, CommandType.Text, sql, new SqlParameter("@CardBatchID", cardBatchID ?? string.Empty));
		}

		#region 代金卡理克享
		/// <summary>
		/// 获取用途
		/// </summary>
		/// <returns></returns>
		internal List<KeyValuePair<string, string>> GetUsageDictionary()
		{
			List<KeyValuePair<string, string>> diclist = new List<KeyValuePair<string, string>>();
			sql = "select codeno,codedesc from StatusCodeInfo(nolock) where codetype='giftCardUsage' and enabled=1 order by orderby ";
			using (IDataReader read = SqlHelper.ExecuteReader(ReadOnlyConnString, CommandType.Text, sql))
				while (read.Read())
				{
					diclist.Add(new KeyValuePair<string, string>(read[0].ToString(), read[1].ToString()));
				}
			// The "-1" placeholder is inserted after reading, so it always comes first, even when
			// no enabled usage rows exist.
			diclist.Insert(0, new KeyValuePair<string, string>("-1", "请选择"));
			return diclist;
		}
		/// <summary>
		/// 根据skuid获取商品编号
		/// </summary>
		/// <param name="skuId"></param>
		/// <returns></returns>
		internal DataTable GetProductIdBySkuId(string skuId)
		{
			sql = "select productCode,clothesCode from clothes(nolock) where clothesCode=@SkuId";
			// Returns the first table, which is empty when no clothes row has that code.
			return SqlHelper.ExecuteDataset(ReadOnlyConnString, CommandType.Text, sql, new SqlParameter("@SkuId", skuId ?? string.Empty)).Tables[0];
		}
		#endregion
	}
}
