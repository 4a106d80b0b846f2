namespace SYDALIX.Core.Message.Zoom
{
    /// <summary>
    /// PC アクセスモードへの移行
    /// </summary>
    public class EnterPCAsync : ZoomSysEx
    {
        #region プロパティ
        /// <summary>
        /// Function code 0x52. The body is empty.
        /// </summary>
        private const byte defaultFunctionCode = 0x52;
        #endregion

        #region コンストラクタ
        /// <summary>
        /// EnterPCAsync クラスの初期化
        /// </summary>
        /// <param name="deviceId">デバイス ID</param>
        public EnterPCAsync(byte deviceId        )
            : base(deviceId,defaultFunctionCode) { }
        #endregion

    }
}
