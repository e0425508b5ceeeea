using System;
using System.Data;
using System.Data.SqlClient;

using Microsoft.ApplicationBlocks.Data;
using Xunit;

// GiftCard keeps one static data access object whose command text is a field: the library is
// not safe to call from several threads at once, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selnotec.Card.Tests
{
	/// <summary>
	/// 测试数据：经SQL Server替身写入的行（先运行 db/start.sh）
	/// </summary>
	internal static class Db
	{
		internal const string Conn = "Data Source=127.0.0.1,14330;Initial Catalog=card;User ID=card;Password=card";
		internal const string Pass = "123456";

		internal static string NewId(string prefix)
		{
			return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
		}

		/// <summary>执行参数化SQL，值依次绑定为@p0、@p1……</summary>
		internal static void Exec(string sql, params object[] values)
		{
			SqlParameter[] ps = new SqlParameter[values.Length];
			for (int i = 0; i < values.Length; i++) ps[i] = new SqlParameter("@p" + i, values[i] ?? DBNull.Value);
			SqlHelper.ExecuteNonQuery(Conn, CommandType.Text, sql, ps);
		}

		/// <summary>
		/// 写入一张已发售的卡：余额100，密码123456，昨天生效，30天后截止；set为列名与值的成对列表
		/// </summary>
		internal static string Card(string id, params object[] set)
		{
			id = id ?? NewId("C");
			Exec("insert into GiftCard (CardID, CardPass, CardSum, Status, BeginTime, EndTime) values (@p0, @p1, @p2, @p3, @p4, @p5)",
				id, Pass, 100m, 2, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(30));
			for (int i = 0; i < set.Length; i += 2) Exec("update GiftCard set " + set[i] + "=@p0 where CardID=@p1", set[i + 1], id);
			return id;
		}

		internal static GiftCard View(string id)
		{
			GiftCard card = new GiftCard(Conn);
			card.CardID = id;
			card.View();
			return card;
		}

		internal static DataTable Log(string id)
		{
			GiftCard card = new GiftCard(Conn);
			card.CardID = id;
			return card.IOList().Tables[0];
		}
	}
}
