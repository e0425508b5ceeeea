/*
 * Represents one gift card. View fills the fields and the must-buy product list from the data
 * layer, and the validation, use, fill, cancel and refund methods pass their arguments to that
 * layer and turn its integer codes into EnumResult through Enum.Parse. The data-layer object is
 * one static instance, so every GiftCard shares its connection strings. Several methods set the
 * cardID field and call View before they act, which replaces this instance's loaded state.
 * ValidateGiftCardForProduct matches cart rows against a card batch's must-buy products and
 * spreads the redeemable amount across the matching rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Selnotec.Card.DAL;
using Selnotec.Card.DTO;

namespace Selnotec.Card
{
    /// <summary>
    /// 礼品卡实体类
    /// </summary>
    public class GiftCard
    {
        public GiftCard() { }
        /// <summary>
        /// The connection string goes onto the static data-layer object, so it applies to every
        /// GiftCard instance, including those created afterwards with the parameterless
        /// constructor.
        /// </summary>
        public GiftCard(string connString)
        {
            dal.ConnString = connString;
        }
        /// <summary>
        /// The second string becomes the read-only connection on the same shared object.
        /// </summary>
        public GiftCard(string connString, string readConnString)
        {
            dal.ConnString = connString;
            dal.ReadOnlyConnString = readConnString;
        }
        /// <summary>
        /// Created once for the type. The constructors only change its connection strings and never
        /// replace the object itself.
        /// </summary>
        private static GiftCardData dal = new GiftCardData();
        #region 枚举
        /// <summary>
        /// 结果
        /// </summary>
        public enum EnumResult
        {
            /// <summary>
            /// Negative values are failure codes and 1 is success. Integer results from the data
            /// layer are mapped onto these members by value.
            /// </summary>
            LimitForbid = -13,     //不能使用（指定特例商品）
            NotContainMustProduct = -12,      //单品中不包含指定购买的商品
            Recyle = -11,      //此卡已作废
            SpecialForbid = -10,  //不能使用（特例）
            ExperienceForbid = -9, //不能使用（体验）
            OldUserOnly = -8,  //此卡限老用户使用
            NewUserOnly = -7,  //此卡限新用户使用
            NotEnough = -6,   //购物金额不满足最低要求
            Lack = -5,   //卡内金额不足
            Overdue = -4,   //超过有效期
            Used = -3,   //已经使用过
            PassError = -2,   //密码错误
            CardError = -1,   //卡号不存在
            Fail = 0,   //失败
            Succ = 1    //成功
        };

        /// <summary>
        /// 状态
        /// </summary>
        public enum EnumStatus
        {
            Canceled = -1,     //已作废
            Create = 1,     //已创建未发售
            Sended = 2,     //已发售未使用
            Used = 3,     //已使用
        };

        /// <summary>
        /// 卡类型枚举
        /// </summary>
        public enum EnumCardType
        {
            Unkonw=0,     //未知
            A = 1,     //抵用卡,普通支付
            B = 2,     //现金礼品卡
            C = 3      //dm宣传卡
        };

        /// <summary>
        /// 使用用户限制
        /// </summary>
        public enum UserTypeLimit
        {
            unlimited = -1,     //无限制
            newUser=0,     //新用户
            oldUser=1     //老用户
        };

        /// <summary>
        /// 记账项目
        /// </summary>
        public enum AccountingType
        {
            other=0,
            sales = 1,
            cs=2,
            gift =3,
            promotion=4
        };
        #endregion

        private string cardID;       // 卡号
        private string cardPass;     // 密码
        private decimal cardSum;      // 卡内金额
        private decimal usedSum;      // 已使用金额
        /// <summary>
        /// Each raw int field below has an enum twin, and the paired property setters keep both in
        /// step whichever one is assigned.
        /// </summary>
        private int cardTypeValue;    // 卡类型
        private EnumCardType cardType;// 卡类型枚举
        private int statusValue;      // 状态
        private EnumStatus status;    // 状态枚举
        private bool isRealThing;     // 是否实物
        private int userID;           // 创建订单号或CS号
        private long formCode;        // 订单号
        private DateTime createTime;  // 创建时间
        private DateTime beginTime;   // 生效日期
        private DateTime endTime;     // 截止日
        private DateTime usedTime;    // 使用日期
        private DateTime sendTime;    // 发放日期
        private string underwrite;    // 保签
        private decimal needSum;      // 满足条件金额
        private int userTypeValue;    // 用户类型值
        private UserTypeLimit userType;//用户类型枚举
        private bool isMulti;         // 是否循环使用
        private bool allowExp;        // 是否可抵运费
        private bool allowSpe;        // 是否可用于特例商品
        private bool allowTrans;      // 是否可转赠
        private int accounting;       // 记账科目
        private AccountingType accountType;//记账科目枚举
        private string deptNO;        // 录入部门
        private bool needCommission;  // 是否有提成
        private bool allowLimit;      // 是否可用于限制商品

        /// <summary>
        /// Starts as an empty list, so MustBuyProductList can be read before View runs; View
        /// replaces it with a newly built list.
        /// </summary>
        private List<GiftCardForProduct> mustBuyProductList = new List<GiftCardForProduct>(); //指定购买商品列表

        #region 属性
        /// <summary>
        /// 卡号
        /// </summary>
        public string CardID
        {
            get { return cardID; }
            set { cardID = value; }
        }

        /// <summary>
        /// 密码
        /// </summary>
        public string CardPass
        {
            get { return cardPass; }
            set { cardPass = value; }
        }

        /// <summary>
        /// 卡内金额
        /// </summary>
        public decimal CardSum
        {
            get { return cardSum; }
            set { cardSum = value; }
        }

        /// <summary>
        /// 已使用金额
        /// </summary>
        public decimal UsedSum
        {
            get { return usedSum; }
            set { usedSum = value; }
        }

        /// <summary>
        /// 结余金额
        /// </summary>
        public decimal Balance
        {
            // Computed on every read rather than stored, e.g. CardSum 100 and UsedSum 30.50 give
            // 69.50.
            get { return cardSum - usedSum; }
        }

        /// <summary>
        /// 是否有提成
        /// </summary>
        public bool NeedCommission
        {
            get { return needCommission; }
            set { needCommission = value; }
        }


        /// <summary>
        /// 卡类型
        /// </summary>
        public int CardTypeValue
        {
            get { return cardTypeValue; }
            set
            {
                cardTypeValue = value;
                // Enum.Parse on the number's text also accepts values that are not defined
                // members, so an unexpected database value is stored as an undefined EnumCardType
                // instead of throwing.
                cardType = (EnumCardType)Enum.Parse(typeof(EnumCardType), value.ToString());
            }
        }

        /// <summary>
        /// 商品中心中的类型名称
        /// </summary>
        public string TypeName
        {
            get {
                // Only type B maps to the CommonCard text; every other type, including Unkonw,
                // maps to the discount-card text.
                if (cardType == EnumCardType.B) return CommonCard;
                else return "折扣卡";
            }
        }

        /// <summary>
        /// 卡类型枚举
        /// </summary>
        public EnumCardType CardType
        {
            get { return cardType; }
            set
            {
                cardType = value;
                // For an int-backed enum, GetHashCode returns the underlying value, so
                // CardTypeValue keeps the enum's number, e.g. B gives 2.
                cardTypeValue = value.GetHashCode();
            }
        }

        /// <summary>
        /// 状态
        /// </summary>
        public int StatusValue
        {
            get { return statusValue; }
            set
            {
                statusValue = value;
                // As with CardTypeValue, a status number without a matching member is still
                // accepted and gives an undefined EnumStatus.
                status = (EnumStatus)Enum.Parse(typeof(EnumStatus), value.ToString());
            }
        }

        /// <summary>
        /// 状态枚举
        /// </summary>
        public EnumStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                // Keeps statusValue equal to the enum's number, e.g. Sended gives 2.
                statusValue = value.GetHashCode();
            }
        }

        /// <summary>
        /// 是否实物
        /// </summary>
        public bool IsRealThing
        {
            get { return isRealThing; }
            set { isRealThing = value; }
        }

        /// <summary>
        /// 创建订单号或CS号
        /// </summary>
        public int UserID
        {
            get { return userID; }
            set { userID = value; }
        }

        /// <summary>
        /// 订单号
        /// </summary>
        public long FormCode
        {
            get { return formCode; }
            set { formCode = value; }
        }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime
        {
            get { return createTime; }
            set { createTime = value; }
        }

        /// <summary>
        /// 生效日期
        /// </summary>
        public DateTime BeginTime
        {
            get { return beginTime; }
            set { beginTime = value; }
        }

        /// <summary>
        /// 截止日期
        /// </summary>
        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        /// <summary>
        /// 使用日期
        /// </summary>
        public DateTime UsedTime
        {
            get { return usedTime; }
            set { usedTime = value; }
        }

        /// <summary>
        /// 发放日期
        /// </summary>
        public DateTime SendTime
        {
            get { return sendTime; }
            set { sendTime = value; }
        }

        /// <summary>
        /// 保签
        /// </summary>
        public string Underwrite
        {
            get { return underwrite; }
            set { underwrite = value; }
        }

        /// <summary>
        /// 满足条件金额
        /// </summary>
        public decimal NeedSum
        {
            get { return needSum; }
            set { needSum = value; }
        }

        /// <summary>
        /// 用户类型值
        /// </summary>
        public int UserTypeValue
        {
            get { return userTypeValue; }
            set
            {
                userTypeValue = value;
                // UserType values -1, 0 and 1 map to unlimited, newUser and oldUser.
                userType = (UserTypeLimit)Enum.Parse(typeof(UserTypeLimit), value.ToString());
            }
        }

        /// <summary>
        /// 用户类型枚举
        /// </summary>
        public UserTypeLimit UserType
        {
            get { return userType; }
            set
            {
                userType = value;
                userTypeValue = value.GetHashCode();
            }
        }

        /// <summary>
        /// 是否循环使用
        /// </summary>
        public bool IsMulti
        {
            get { return isMulti; }
            set { isMulti = value; }
        }

        /// <summary>
        /// 是否可抵运费
        /// </summary>
        public bool AllowExp
        {
            get { return allowExp; }
            set { allowExp = value; }
        }

        /// <summary>
        /// 是否可用于特例商品
        /// </summary>
        public bool AllowSpe
        {
            get { return allowSpe; }
            set { allowSpe = value; }
        }

        /// <summary>
        /// 是否可转赠
        /// </summary>
        public bool AllowTrans
        {
            get { return allowTrans; }
            set { allowTrans = value; }
        }

        /// <summary>
        /// 记账科目
        /// </summary>
        public int Accounting
        {
            get { return accounting; }
            set
            {
                accounting = value;
                // Keeps the accounting number and its AccountingType twin in step, as the other
                // paired setters do.
                accountType = (AccountingType)Enum.Parse(typeof(AccountingType), value.ToString());
            }
        }

        /// <summary>
        /// 记账科目枚举
        /// </summary>
        public AccountingType AccountType
        {
            get { return accountType; }
            set
            {
                accountType = value;
                accounting = value.GetHashCode();
            }
        }

        /// <summary>
        /// 录入部门
        /// </summary>
        public string DeptNO
        {
            get { return deptNO; }
            set { deptNO = value; }
        }

        /// <summary>
        /// 是否可用于限制商品
        /// </summary>
        public bool AllowLimit
        {
            get { return allowLimit; }
            set { allowLimit = value; }
        }

        /// <summary>
        /// 指定购买商品列表
        /// </summary>
        public List<GiftCardForProduct> MustBuyProductList
        {
            get
            {
                return mustBuyProductList;
            }
            set
            {
                mustBuyProductList = value;
            }
        }
        #endregion

        #region 枚举转换
        /// <summary>
        /// 获得商品中心里面的对应支付方式
        /// </summary>
        /// <param name="cardType"></param>
        /// <returns></returns>
        public static string GetPayType(EnumCardType cardType)
        {
            // Discards the display name and returns only the pay-type code.
            string temp;
            return GetPayType(cardType, out temp);
        }

        /// <summary>
        /// 获得商品中心里面的对应支付方式
        /// </summary>
        /// <param name="cardType"></param>
        /// <param name="typeName">返回的支付名称</param>
        /// <returns></returns>
        public static string GetPayType(EnumCardType cardType,out string typeName)
        {
            // B maps to CashCardId, C to DmCardId, and A, Unkonw or any undefined value to
            // CommonCardId, each with its matching display name.
            switch (cardType)
            {
                case EnumCardType.B: typeName = CashCard; return CashCardId;
                case EnumCardType.C: typeName = DmCard; return DmCardId;
                default : typeName = CommonCard; return CommonCardId;
            }
        }

        /// <summary>
        /// 转化为美化的结果显示
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public static string GetResultDesc(EnumResult result)
        {
            // Every defined member has a case. The default text covers integers outside the enum,
            // which Enum.Parse in the methods below can produce.
            string resultStr = string.Empty;
            switch (result)
            {
                case EnumResult.CardError: resultStr = "卡号不存在"; break;
                case EnumResult.Fail: resultStr = "提交失败"; break;
                case EnumResult.Lack: resultStr = "卡内金额不足"; break;
                case EnumResult.NotEnough: resultStr = "购物金额不满足最低要求"; break;
                case EnumResult.Overdue: resultStr = "此卡已超过有效期"; break;
                case EnumResult.PassError: resultStr = "密码错误"; break;
                case EnumResult.Succ: resultStr = "提交成功"; break;
                case EnumResult.Used: resultStr = "此卡已经使用过了"; break;
                case EnumResult.NewUserOnly: resultStr = "此卡限新用户使用"; break;
                case EnumResult.OldUserOnly: resultStr = "此卡限老用户使用"; break;
                case EnumResult.ExperienceForbid: resultStr = "不能购买体验商品"; break;
                case EnumResult.SpecialForbid: resultStr = "不能购买特例商品"; break;
                case EnumResult.Recyle: resultStr = "此卡已作废"; break;
                case EnumResult.NotContainMustProduct: resultStr = "单品中不包含指定购买的商品"; break;
                // LimitForbid uses the same wording as SpecialForbid, so callers cannot tell the
                // two apart from this text.
                case EnumResult.LimitForbid: resultStr = "不能购买特例商品"; break;
                default: resultStr = "此卡出现异常"; break;
            }
            return resultStr;
        }
        #endregion

        #region 领域方法

        /// <summary>
        /// These names and codes are what GetPayType and TypeName return for each card type.
        /// </summary>
        private const string CommonCard = "礼品卡";
        private const string CommonCardId = "05";
        private const string CashCard = "现金礼品卡";
        private const string CashCardId = "08";
        private const string DmCard = "DM宣传卡";
        private const string DmCardId = "10";

        /// <summary>
        /// 查看
        /// </summary>
        public void View()
        {
            // The query is keyed on the cardID field, so set it before calling. Only the first row
            // is read; if there is no row, the scalar fields keep whatever values they had before.
            using (SqlDataReader read = dal.View(cardID))
            {
                if (read.Read())
                {
                    CardID = read["CardID"].ToString();
                    CardPass = read["CardPass"].ToString();
                    // Money columns are rounded to two decimals as they are loaded.
                    CardSum = Math.Round(Convert.ToDecimal(read["CardSum"]), 2);
                    UsedSum = Math.Round(Convert.ToDecimal(read["UsedSum"]), 2);
                    // The direct casts require these columns to come back as int. Assigning
                    // through the Value properties also sets the enum twins.
                    CardTypeValue = (int)read["CardType"];
                    StatusValue = (int)read["Status"];
                    IsRealThing = Convert.ToBoolean(read["IsRealThing"]);
                    UserID = read["UserID"] != DBNull.Value ? Convert.ToInt32(read["UserID"]) : 0;
                    FormCode = read["FormCode"] != DBNull.Value ? Convert.ToInt64(read["FormCode"]) : 0;
                    CreateTime = read["CreateTime"] != DBNull.Value ? Convert.ToDateTime(read["CreateTime"]) : DateTime.MinValue;
                    // A null BeginTime, UsedTime or SendTime becomes DateTime.MaxValue, while a
                    // null CreateTime or EndTime becomes DateTime.MinValue.
                    BeginTime = read["BeginTime"] != DBNull.Value ? Convert.ToDateTime(read["BeginTime"]) : DateTime.MaxValue;
                    EndTime = read["EndTime"] != DBNull.Value ? Convert.ToDateTime(read["EndTime"]) : DateTime.MinValue;
                    UsedTime = read["UsedTime"] != DBNull.Value ? Convert.ToDateTime(read["UsedTime"]) : DateTime.MaxValue;
                    SendTime = read["SendTime"] != DBNull.Value ? Convert.ToDateTime(read["SendTime"]) : DateTime.MaxValue;
                    Underwrite = read["Underwrite"].ToString();
                    NeedSum = Math.Round(Convert.ToDecimal(read["NeedSum"]), 2);
                    UserTypeValue = (int)read["UserType"];
                    IsMulti = (bool)read["IsMulti"];
                    AllowExp = (bool)read["AllowExp"];
                    AllowSpe = (bool)read["AllowSpe"];
                    AllowTrans = (bool)read["AllowTrans"];
                    Accounting = (int)read["Accounting"];
                    DeptNO = read["DeptNO"].ToString();
                    NeedCommission = (bool)read["NeedCommission"];
                    // Unlike the other flags, AllowLimit tolerates a null column and treats it as
                    // false.
                    AllowLimit=read["AllowLimit"]!=DBNull.Value?Convert.ToBoolean(read["AllowLimit"]):false;
                }
            }
            // Runs even when no card row was found. The batch is looked up from cardID, and its
            // must-buy rows are then read.
            using (SqlDataReader reader = dal.GetProductOrPCIDByCardBatchID(dal.GetBatchIdByCardId(cardID)))
            {
                // A new list is built on each call, so calling View again does not pile up
                // duplicate products.
                mustBuyProductList = new List<GiftCardForProduct>();
                while (reader.Read())
                {
                    GiftCardForProduct product = new GiftCardForProduct();
                    product.GiftCardForProductID = (int)reader["GiftCardForProductID"];
                    product.CardBatchID = reader["CardBatchID"].ToString();
                    product.ProductOrPCID = reader["ProductOrPCID"].ToString();
                    // KindFlag is parsed from its text form into a short.
                    product.KindFlag = short.Parse(reader["KindFlag"].ToString());
                    mustBuyProductList.Add(product);
                }
            }
        }

        /// <summary>
        /// 验证卡的有效性
        /// </summary>
        /// <param name="id">卡号</param>
        /// <param name="password">密码</param>
        /// <returns></returns>
        public EnumResult Validate(string id, string password)
        {
            // The data layer decides the result code; this method only converts it to EnumResult.
            int result = dal.Validate(id, password);
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 使用前验证
        /// </summary>
        /// <returns></returns>
        public EnumResult Validate(string id, string password, int userID, bool hasExp, bool hasSpe, decimal shoppingSum)
        {
            // Same conversion, with the user, freight, special-item and shopping-sum checks
            // decided by the data layer.
            int result = dal.Validate(id, password, userID, hasExp, hasSpe, shoppingSum);
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 生成订单前使用
        /// </summary>
        /// <param name="cardID"></param>
        /// <param name="cardPass"></param>
        /// <param name="shopSum"></param>
        /// <returns></returns>
        public EnumResult Use(string cardID, string cardPass, decimal shopSum, GiftCardLogInfo log, bool hasExp, bool hasSpe)
        {
            // Argument checks run in order: log first, then its amount, then its user. Range
            // problems also throw ArgumentNullException.
            if (log == null) { throw new ArgumentNullException("log", "log object cann't be null"); }
            if (log.MoneySum <= 0) { throw new ArgumentNullException("log", "pay sum must greater than 0"); }
            if (log.UserID <= 0) { throw new ArgumentNullException("log", "userID must greater than 0"); }
            // A non-positive shopping sum returns NotEnough without reaching the data layer, so
            // nothing is charged.
            if (shopSum <= 0) { return EnumResult.NotEnough; }
            // The cardID parameter hides the field, so this instance is neither loaded nor
            // changed.
            int result = dal.Use(cardID, cardPass, log, shopSum, hasExp, hasSpe);
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 生成订单后使用
        /// </summary>
        /// <param name="cardID"></param>
        /// <param name="cardPass"></param>
        /// <param name="shopSum"></param>
        /// <param name="paySum"></param>
        /// <param name="userID"></param>
        /// <param name="orderCode"></param>
        /// <returns></returns>
        public EnumResult Use(string cardID, string cardPass, decimal shopSum, decimal paySum, int userID, long orderCode, GiftCardLogInfo log, bool hasExp, bool hasSpe)
        {
            if (log == null) { throw new ArgumentNullException("log", "log object cann't be null"); }
            // Here the user and the paid amount come from the parameters rather than from log.
            if (userID <= 0) { throw new ArgumentNullException("userID", "userID must greater than 0"); }
            if (paySum <= 0) { throw new ArgumentNullException("paySum", "pay sum must greater than 0"); }
            if (shopSum <= 0) { return EnumResult.NotEnough; }
            // The order code is passed to the data layer alongside the log.
            int result = dal.Use(cardID, cardPass, paySum, userID, orderCode, log, shopSum, hasExp, hasSpe);
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 生成算帐单后使用
        /// </summary>
        /// <param name="cardID"></param>
        /// <param name="cardPass"></param>
        /// <param name="goodsSum"></param>
        /// <param name="freight"></param>
        /// <param name="paySum"></param>
        /// <param name="userID"></param>
        /// <param name="orderCode"></param>
        /// <returns></returns>
        public EnumResult Use(string cardID, string cardPass, decimal goodsSum, decimal freight, decimal paySum, int userID, long orderCode, GiftCardLogInfo log, bool hasExp, bool hasSpe)
        {
            if (log == null) { throw new ArgumentNullException("log", "log object cann't be null"); }
            if (userID <= 0) { throw new ArgumentNullException("userID", "userID must greater than 0"); }
            if (paySum <= 0) { throw new ArgumentNullException("paySum", "pay sum must greater than 0"); }
            // Only the goods amount is tested here; freight is added afterwards.
            if (goodsSum <= 0) { return EnumResult.NotEnough; }
            // A positive freight requires the card to allow freight payment. The card is loaded
            // into a separate GiftCard, so this instance's fields stay as they were, and a
            // disallowed card throws a plain Exception instead of returning a code.
            if (freight > 0)//检查是否可以抵消运费
            {
                GiftCard old = new GiftCard();
                old.cardID = cardID;
                old.View();
                if (!old.AllowExp)
                {
                    throw new Exception("不能抵扣运费");
                }
            }
            // The data layer is given goods plus freight as the shopping sum, e.g. goods 80 and
            // freight 10 are passed as 90.
            int result = dal.Use(cardID, cardPass, paySum, userID, orderCode, log, goodsSum + freight, hasExp, hasSpe);
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 卡充值
        /// </summary>
        /// <param name="fillMoney"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public EnumResult Fill(string cardID, decimal fillMoney, GiftCardLogInfo log)
        {
            // The top-up amount and the log go to the data layer unchanged.
            int result = dal.Fill(cardID, fillMoney, log);
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 修改充值的属性
        /// </summary>
        /// <param name="fillMoney"></param>
        /// <param name="deptId"></param>
        /// <param name="usageId"></param>
        /// <param name="newDate"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public EnumResult Fill(decimal fillMoney, string deptId, int usageId, DateTime newDate, GiftCardLogInfo log)
        {
            // Uses the instance's cardID field instead of a parameter, so set CardID or call View
            // before this overload.
            int result = dal.Fill(cardID, fillMoney, deptId, usageId, newDate, log);
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 充值及消费记录
        /// </summary>
        /// <returns></returns>
        public DataSet IOList()
        {
            // Also depends on the cardID field having been set beforehand.
            return dal.IOList(cardID);
        }

        /// <summary>
        /// 取消
        /// </summary>
        /// <returns></returns>
        public EnumResult Cancel(string cardID)
        {
            // Only the cardID parameter is used; the instance state stays as it was.
            int result = dal.Cancel(cardID);
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 修改相关的属性
        /// </summary>
        /// <param name="cardID"></param>
        /// <param name="accounting"></param>
        /// <param name="deptNo"></param>
        /// <param name="expireTime"></param>
        public void Update(string cardID, int accounting, string deptNo, DateTime expireTime)
        {
            // Passes the values straight through and returns nothing, so no result code is
            // available.
            dal.Update(cardID, accounting, deptNo, expireTime);
        }

        /// <summary>
        /// 写明细日志
        /// </summary>
        /// <param name="log"></param>
        /// <returns></returns>
        public void WriteLog(GiftCardLogInfo log)
        {
            // Both checks throw before anything is written, so a log without a card ID is never
            // stored.
            if (log == null) throw new ArgumentNullException("log", "log object cann't be null");
            if (string.IsNullOrEmpty(log.CardID)) throw new ArgumentNullException("log", "card ID cann't be null");
            dal.WriteLog(log);
        }

        /// <summary>
        /// 退款流程
        /// </summary>
        /// <param name="cardId">礼品卡编号</param>
        /// <param name="sum">退款金额</param>
        /// <param name="log">退款日志</param>
        public bool ReturnBack(string cardId, decimal sum, GiftCardLogInfo log)
        {
            // Checks run before any load, in this order: card ID, amount, log object, log remark.
            if (string.IsNullOrEmpty(cardId)) throw new ArgumentNullException("cardId", "card ID cann't be null");
            if (sum <= 0) throw new Exception("sum must be greater than 0");
            if (log == null) throw new ArgumentNullException("log", "log object cann't be null");
            if (string.IsNullOrEmpty(log.Remark)) throw new ArgumentNullException("log", "log description cann't be null");
            // Loads the card into a separate instance, so this object's fields are left alone.
            GiftCard card = new GiftCard();
            card.cardID = cardId;
            card.View();
            // A refund can never exceed the used amount: with UsedSum 30, a refund of 40 returns
            // false and writes neither the refund nor the log.
            if (sum > card.usedSum) return false;
            // The refund is applied first and the log second; the log's CardID is overwritten with
            // cardId so it always matches the refunded card.
            dal.ReturnBack(cardId, sum);
            log.CardID = cardId;
            WriteLog(log);
            return true;
        }

        /// <summary>
        ///  根据卡号获取批次id
        /// </summary>
        /// <param name="cardId"></param>
        /// <returns></returns>
        public string GetBatchIdByCardId(string cardId)
        {
            // Passes through to the data layer; View uses the same lookup internally.
            return dal.GetBatchIdByCardId(cardId);
        }

        /// <summary>
        /// 根据批次ID返回批次内PCID
        /// </summary>
        /// <param name="cardBatchID"></param>
        /// <returns></returns>
        public SqlDataReader GetProductOrPCIDByCardBatchID(string cardBatchID)
        {
            // The caller owns the returned reader and must dispose it, as the callers in this
            // class do with using blocks.
            return dal.GetProductOrPCIDByCardBatchID(cardBatchID);
        }

        /// <summary>
        /// 验证礼品卡是否可用(指定购买商品)
        /// </summary>
        public bool ValidateGiftCardForProduct(string cardId, IList<ProductOrPCIDDTO> buyProductsList, out decimal replaceMoney)
        {
            // hasMustBuy becomes true once any cart row matches the batch's list; mustBuyTotalSum
            // adds up the totals of the matching rows.
            bool hasMustBuy = false;//指定购买商品
            bool existProduct = false;//是否存在商品
            decimal mustBuyTotalSum = 0;//可用指定商品的实际总价
            string cardBatchID = dal.GetBatchIdByCardId(cardId);
            // Fills in ProductCode on the caller's own DTOs where only a SkuId was given, so the
            // matching below can use product codes.
            SkuCodeConvertToProductCode(buyProductsList);
            List<string> mustBuyProductOrPCIDList = new List<string>();
            Dictionary<string, decimal> mustProduct = new Dictionary<string, decimal>();
            Dictionary<string, decimal> PercentForProduct = new Dictionary<string, decimal>();
            Dictionary<string, decimal> replaceMoneyList = new Dictionary<string, decimal>();
            // Collects the batch's product codes and PCIDs into a single list, since a cart row
            // can match on either one.
            using (SqlDataReader productReader = GetProductOrPCIDByCardBatchID(cardBatchID))
            {
                while (productReader.Read())
                {
                    mustBuyProductOrPCIDList.Add(productReader["ProductOrPCID"].ToString());
                }
            }
            // When the batch has must-buy entries, each cart row is checked; otherwise the else
            // branch accepts the card for any cart.
            if (mustBuyProductOrPCIDList.Count > 0)
            {
                foreach (ProductOrPCIDDTO buyProducts in buyProductsList)
                {
                    #region processForEveryRow
                    // A match on product code comes first.
                    if (mustBuyProductOrPCIDList.Contains(buyProducts.ProductCode))
                    {
                        existProduct = true ;
                        mustBuyTotalSum = mustBuyTotalSum + buyProducts.ProductTotalMoney;
                        // Totals are accumulated per product code, so several cart rows of the
                        // same product add into a single entry.
                        mustProduct[buyProducts.ProductCode] = (mustProduct.ContainsKey(buyProducts.ProductCode) ? mustProduct[buyProducts.ProductCode] : 0) + buyProducts.ProductTotalMoney;
                    }
                    // The PCID fallback runs only if the code did not match. It stops at the first
                    // matching PCID, so a row is counted once even when several of its PCIDs
                    // match.
                    if (!existProduct)
                    {
                        foreach (string pcID in buyProducts.PCID)
                        {
                            if (mustBuyProductOrPCIDList.Contains(pcID))
                            {
                                existProduct = true ;
                                mustBuyTotalSum = mustBuyTotalSum + buyProducts.ProductTotalMoney;
                                // The entry is keyed by ProductCode even when the match came
                                // through a PCID, which lets the distribution below find the rows
                                // by code.
                                mustProduct[buyProducts.ProductCode] = (mustProduct.ContainsKey(buyProducts.ProductCode) ? mustProduct[buyProducts.ProductCode] : 0) + buyProducts.ProductTotalMoney;
                                break;
                            }
                        }
                    }
                    if (existProduct && !hasMustBuy)
                    {
                        hasMustBuy = true;
                    }
                    // Reset for each row; hasMustBuy keeps the overall result.
                    existProduct = false ;
                    #endregion
                }
                foreach (KeyValuePair<string, decimal> kvp in mustProduct)
                {
                    // Each product's share of the matched total, e.g. 30 and 70 out of 100 give
                    // 0.3 and 0.7.
                    PercentForProduct.Add(kvp.Key, kvp.Value / mustBuyTotalSum);
                }
            }
            else
            {
                // With no must-buy list any cart qualifies. mustBuyTotalSum stays 0, so
                // replaceMoney comes out no greater than 0 and no amount is spread over the rows.
                hasMustBuy = true;
            }
            cardID = cardId;
            // Loads this instance with the card. Callers such as the last Validate overload rely
            // on these fields, including allowLimit, afterwards.
            View();
            // The redeemable amount is the smaller of the matched total and the card balance, e.g.
            // matched 100 and balance 50 give 50.
            replaceMoney = mustBuyTotalSum < cardSum - usedSum ? mustBuyTotalSum : cardSum - usedSum;
            if (replaceMoney > 0)
            {
                int prosum = 1;//已循环次数
                decimal currentSum = 0;
                foreach (KeyValuePair<string, decimal> kvp in PercentForProduct)
                {
                    // The last product in enumeration order gets the remainder, so the per-product
                    // amounts always add up exactly to replaceMoney.
                    if (prosum == PercentForProduct.Count)
                    {
                        replaceMoneyList.Add(kvp.Key, replaceMoney - currentSum);
                    }
                    else
                    {
                        // Earlier products get their share rounded to cents. For example, shares
                        // of 1/3 and 2/3 of 10 give 3.33 to the first, and the last gets 10 - 3.33
                        // = 6.67.
                        replaceMoneyList.Add(kvp.Key, Math.Round(PercentForProduct[kvp.Key] * replaceMoney, 2));
                        currentSum += Math.Round(PercentForProduct[kvp.Key] * replaceMoney, 2);
                    }
                    prosum++;
                }

                // Spreads each product's amount over its cart rows by writing ReplaceMoney into
                // the caller's DTOs.
                foreach (ProductOrPCIDDTO dto in buyProductsList)
                {
                    if (replaceMoneyList.ContainsKey(dto.ProductCode))
                    {
                        //同一商品的多行按金额分摊，最后一行取余数
                        dto.ReplaceMoney = dto.ProductTotalMoney >= mustProduct[dto.ProductCode] ? replaceMoneyList[dto.ProductCode] : Math.Round(replaceMoneyList[dto.ProductCode] * dto.ProductTotalMoney / mustProduct[dto.ProductCode], 2);
                        // Both remaining figures shrink as rows are processed, so a product's last
                        // row finds its total equal to the remainder and takes what is left: rows
                        // of 4 and 6 sharing 5.00 get 2.00 and then 3.00.
                        replaceMoneyList[dto.ProductCode] -= dto.ReplaceMoney;
                        mustProduct[dto.ProductCode] -= dto.ProductTotalMoney;
                    }
                }
            }
            // replaceMoney is set even when hasMustBuy is false; callers that see false discard it
            // or rely on it being 0.
            return hasMustBuy;
        }

        /// <summary>
        /// 使用前验证(针对商品)
        /// </summary>
        /// <returns>礼品卡状态枚举、实际抵用总摸</returns>
        public EnumResult Validate(string id, string password, int customerId, bool hasExp, bool hasSpe, decimal shoppingSum, IList<ProductOrPCIDDTO> buyProductsList, out decimal totalReplaceMoney)
        {
            // The base checks run first; the product check runs only when they succeed.
            int result = dal.Validate(id, password, customerId, hasExp, hasSpe, shoppingSum);
            totalReplaceMoney = 0;
            // On any failure code totalReplaceMoney stays 0 and the per-row ReplaceMoney values
            // are left untouched.
            if (result == 1)
            {
                if (!ValidateGiftCardForProduct(id, buyProductsList, out totalReplaceMoney))
                {
                    // Takes precedence over the success code when no cart row matches the batch's
                    // must-buy list.
                    return EnumResult.NotContainMustProduct;
                }
            }
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 使用前验证(针对商品)
        /// </summary>
        /// <returns>礼品卡状态枚举、实际抵用总摸</returns>
        public EnumResult Validate(string id, string password, IList<ProductOrPCIDDTO> buyProductsList, out decimal totalReplaceMoney)
        {
            // Same flow as the overload above, but only the card number and password are checked
            // before the product check.
            int result = dal.Validate(id, password);
            totalReplaceMoney = 0;
            if (result == 1)
            {
                if (!ValidateGiftCardForProduct(id, buyProductsList, out totalReplaceMoney))
                {
                    return EnumResult.NotContainMustProduct;
                }
            }
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 使用前验证
        /// </summary>
        /// <returns></returns>
        public EnumResult Validate(string id, string password, int customerId, bool hasExp, bool hasSpe, bool hasLimit, decimal shoppingSum)
        {
            // The card is loaded only when the base checks pass and the cart contains limited
            // products, so View runs only when it is needed.
            int result = dal.Validate(id, password, customerId, hasExp, hasSpe, shoppingSum);
            if (result == 1 && hasLimit)
            {
                cardID = id;
                // View replaces this instance's fields with the card's, as a side effect of
                // validating.
                View();
                if (!allowLimit)
                {
                    return EnumResult.LimitForbid;
                }
            }
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 使用前验证(针对商品)
        /// </summary>
        /// <returns>礼品卡状态枚举、实际抵用总摸</returns>
        public EnumResult Validate(string id, string password, int customerId, bool hasExp, bool hasSpe, bool hasLimit, decimal shoppingSum, IList<ProductOrPCIDDTO> buyProductsList, out decimal totalReplaceMoney)
        {
            // Combines the product check with the limited-product check, in that order.
            int result = dal.Validate(id, password, customerId, hasExp, hasSpe, shoppingSum);
            totalReplaceMoney = 0;
            if (result == 1)
            {
                if (!ValidateGiftCardForProduct(id, buyProductsList, out totalReplaceMoney))
                {
                    return EnumResult.NotContainMustProduct;
                }
                // The per-row ReplaceMoney values already written into buyProductsList are not
                // cleared when LimitForbid is returned.
                if (hasLimit && !allowLimit)  //ValidateGiftCardForProduct已读出此卡
                {
                    // The total is reset so the caller does not apply a deduction to a card it
                    // cannot use.
                    totalReplaceMoney = 0;
                    return EnumResult.LimitForbid;
                }
            }
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 判断是否是作为替代主卡使用的折扣礼品卡类型
        /// </summary>
        /// <param name="cardId">礼品卡编号</param>
        /// <returns>true 是替代主卡礼品卡 false 不是</returns>
        public bool ValidateCardIsProductCard(string cardId)
        {
            // Stays false when the card does not load or is not type A.
            bool isProductCard = false;
            cardID = cardId;
            // Loading the card overwrites this instance's fields.
            View();
            // Only type A cards count, and only when their batch has at least one must-buy row.
            if (cardType == EnumCardType.A)
            {
                string cardBatchID = dal.GetBatchIdByCardId(cardID);
                using (SqlDataReader productReader = GetProductOrPCIDByCardBatchID(cardBatchID))
                {
                    // HasRows is enough for the answer, so no rows are read.
                    if (productReader.HasRows)
                    {
                        isProductCard = true;
                    }
                }
            }
            return isProductCard;
        }

        /// <summary>
        /// 生成订单前使用(带有出商品中心时要使用此方法)
        /// </summary>
        /// <param name="cardID">礼品卡编号</param>
        /// <param name="cardPass">礼品卡密码</param>
        /// <param name="shopSum">替代总金额</param>
        /// <param name="log">日志对象</param>
        /// <param name="hasExp">是否具有运费</param>
        /// <param name="hasSpe">是否特例单</param>
        /// <param name="buyProductsList">购物车商品</param>
        /// <param name="replaceMoney">替代总金额</param>
        /// <returns>礼品卡状态枚举</returns>
        public EnumResult Use(string cardID, string cardPass, decimal shopSum, GiftCardLogInfo log, bool hasExp, bool hasSpe, IList<ProductOrPCIDDTO> buyProductsList, out decimal replaceMoney)
        {
            // Set first so the out value is 0 on every early return.
            replaceMoney = 0;
            if (log == null) { throw new ArgumentNullException("log", "log object cann't be null"); }
            if (log.MoneySum <= 0) { throw new ArgumentNullException("log", "pay sum must greater than 0"); }
            if (log.UserID <= 0) { throw new ArgumentNullException("log", "userID must greater than 0"); }
            // As in the other Use overloads, a non-positive shopping sum returns NotEnough without
            // charging.
            if (shopSum <= 0) { return EnumResult.NotEnough; }
            // The product check runs before the data layer charges the card, so a cart without a
            // must-buy product is never charged. It also loads the card into this instance.
            if (!ValidateGiftCardForProduct(cardID, buyProductsList, out replaceMoney))
            {
                return EnumResult.NotContainMustProduct;
            }
            // The shopping sum passed in, not replaceMoney, is what the data layer receives.
            int result = dal.Use(cardID, cardPass, log, shopSum, hasExp, hasSpe);
            return (EnumResult)Enum.Parse(typeof(EnumResult), result.ToString());
        }

        /// <summary>
        /// 获得所有可用的礼品卡用法
        /// </summary>
        /// <returns>Key为Id，Value为Name</returns>
        public static List<KeyValuePair<string, string>> GetUsageDictionary()
        {
            // Static, so it can be called without a card; it uses the shared data-layer object.
            return dal.GetUsageDictionary();
        }

        #region privateMethed
        /// <summary>
        /// 将Sku编码转换为商品编码
        /// </summary>
        /// <param name="buySkusList">前台传入的购物车List</param>
        private static void SkuCodeConvertToProductCode(IEnumerable<ProductOrPCIDDTO> buySkusList)
        {
            // Rows that already have a ProductCode, or have no SkuId, are left unchanged.
            foreach (ProductOrPCIDDTO dto in buySkusList)
            {
                if (!string.IsNullOrEmpty(dto.SkuId) && string.IsNullOrEmpty(dto.ProductCode))
                {
                    // Takes the code from the first row of the lookup, so each SkuId must resolve
                    // to at least one row; an empty table makes Rows[0] throw.
                    dto.ProductCode = dal.GetProductIdBySkuId(dto.SkuId).Rows[0]["productCode"].ToString();
                }
            }
        }
        #endregion
        #endregion
    }
}
