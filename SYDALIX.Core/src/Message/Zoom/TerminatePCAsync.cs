namespace SYDALIX.Core.Message.Zoom
{
    /// <summary>
    /// PC アクセスモードからの移行
    /// </summary>
    public class TerminatePCAsync : ZoomSysEx
    {
        #region プロパティ
        /// <summary>
        /// Function code 0x53. The body is empty.
        /// </summary>
        private const byte defaultFunctionCode = 0x53;
        #endregion

        #region コンストラクタ
        /// <summary>
        /// TerminatePCAsync クラスの初期化
        /// </summary>
        /// <param name="deviceId">デバイス ID</param>
        public TerminatePCAsync(byte deviceId        )
            : base(deviceId,defaultFunctionCode) { }
        #endregion

    }
}
