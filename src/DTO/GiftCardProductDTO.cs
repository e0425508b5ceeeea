namespace Selnotec.Card.DTO
{
    /// <summary>
    /// 指定购买商品DTO
    /// </summary>
    public struct GiftCardProductDTO
    {
        /// <summary>
        /// 指定购买商品编码或商品对应的PCID
        /// </summary>
        private string productCodeOrPCID;
        /// <summary>
        /// 标志位（0：指定商品购买（由商品编码构成） 1: 指定单品购买（由商品对应的PCID组成））（默认为0）
        /// </summary>
        private short kindFlag;
        /// <summary>
        /// 类型
        /// </summary>
        public short KindFlag
        {
            // As a struct, a default instance has KindFlag 0, the product-code kind, and a copy
            // taken from a collection changes apart from the stored value.
            get { return kindFlag; }
            set { kindFlag = value; }
        }
        /// <summary>
        /// 商品编号
        /// </summary>
        public string ProductCodeOrPCID
        {
            get { return productCodeOrPCID; }
            set { productCodeOrPCID = value; }
        }
  
    }
}
