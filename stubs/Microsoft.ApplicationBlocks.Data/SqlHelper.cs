// Stand-in for Microsoft's Data Access Application Block (Microsoft.ApplicationBlocks.Data),
// which NuGet does not serve: only the members that src/DAL/GiftCardData.cs calls, doing
// the work through System.Data.SqlClient.
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.ApplicationBlocks.Data
{
	/// <summary>
	/// 执行SqlClient命令的辅助类
	/// </summary>
	public sealed class SqlHelper
	{
		private SqlHelper() { }

		#region 私有方法
		private static SqlCommand PrepareCommand(SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
		{
			SqlCommand command = new SqlCommand(commandText, connection, transaction);
			command.CommandType = commandType;
			if (commandParameters != null)
			{
				foreach (SqlParameter p in commandParameters)
				{
					if (p.Value == null && (p.Direction == ParameterDirection.Input || p.Direction == ParameterDirection.InputOutput))
					{
						p.Value = DBNull.Value;
					}
					command.Parameters.Add(p);
				}
			}
			return command;
		}

		internal static SqlConnection Open(string connectionString)
		{
			SqlConnection connection = new SqlConnection(connectionString);
			connection.Open();
			return connection;
		}
		#endregion

		#region 公开方法
		/// <summary>
		/// 执行命令，返回读取器；关闭读取器即关闭连接
		/// </summary>
		public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			SqlConnection connection = Open(connectionString);
			try
			{
				SqlCommand command = PrepareCommand(connection, null, commandType, commandText, commandParameters);
				SqlDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
				command.Parameters.Clear();
				return reader;
			}
			catch
			{
				connection.Close();
				throw;
			}
		}

		/// <summary>
		/// 执行命令，返回受影响的行数；输出参数的值写回传入的数组
		/// </summary>
		public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			return Execute(connectionString, commandType, commandText, commandParameters, command => command.ExecuteNonQuery());
		}

		/// <summary>
		/// 在事务中执行命令，返回受影响的行数
		/// </summary>
		public static int ExecuteNonQuery(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			// A null transaction fails here with a NullReferenceException, and a transaction
			// already committed or rolled back has no connection and fails only inside SqlClient;
			// the Data Access Application Block checks both first and throws ArgumentNullException
			// or ArgumentException.
			return Execute(transaction.Connection, transaction, commandType, commandText, commandParameters, command => command.ExecuteNonQuery());
		}

		/// <summary>
		/// 执行命令，返回第一行第一列
		/// </summary>
		public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			return Execute(connectionString, commandType, commandText, commandParameters, command => command.ExecuteScalar());
		}

		/// <summary>
		/// 执行命令，返回数据集
		/// </summary>
		public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			return Execute(connectionString, commandType, commandText, commandParameters, command =>
			{
				DataSet ds = new DataSet();
				new SqlDataAdapter(command).Fill(ds);
				return ds;
			});
		}

		private static T Execute<T>(string connectionString, CommandType commandType, string commandText, SqlParameter[] commandParameters, Func<SqlCommand, T> run)
		{
			using (SqlConnection connection = Open(connectionString))
			{
				return Execute(connection, null, commandType, commandText, commandParameters, run);
			}
		}

		private static T Execute<T>(SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters, Func<SqlCommand, T> run)
		{
			SqlCommand command = PrepareCommand(connection, transaction, commandType, commandText, commandParameters);
			T result = run(command);
			command.Parameters.Clear();
			return result;
		}
		#endregion
	}

	/// <summary>
	/// 存储过程参数缓存
	/// </summary>
	public sealed class SqlHelperParameterCache
	{
		private static ConcurrentDictionary<string, SqlParameter[]> paramCache = new ConcurrentDictionary<string, SqlParameter[]>();

		private SqlHelperParameterCache() { }

		/// <summary>
		/// 存储过程的参数（按声明顺序，不含返回值），每次返回新的副本
		/// </summary>
		public static SqlParameter[] GetSpParameterSet(string connectionString, string spName)
		{
			// Null or empty connection strings and procedure names are not rejected here, whereas
			// the application block throws ArgumentNullException for them.
			SqlParameter[] cached = paramCache.GetOrAdd(connectionString + ":" + spName, key =>
			{
				using (SqlConnection connection = SqlHelper.Open(connectionString))
				{
					SqlCommand command = new SqlCommand(spName, connection);
					command.CommandType = CommandType.StoredProcedure;
					SqlCommandBuilder.DeriveParameters(command);
					command.Parameters.RemoveAt(0);
					SqlParameter[] discovered = new SqlParameter[command.Parameters.Count];
					command.Parameters.CopyTo(discovered, 0);
					command.Parameters.Clear();
					return discovered;
				}
			});
			SqlParameter[] copy = new SqlParameter[cached.Length];
			for (int i = 0; i < cached.Length; i++)
			{
				copy[i] = (SqlParameter)((ICloneable)cached[i]).Clone();
				copy[i].Value = DBNull.Value;
			}
			return copy;
		}

	}
}
