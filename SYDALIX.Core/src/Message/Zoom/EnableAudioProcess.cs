namespace SYDALIX.Core.Message.Zoom
{
    /// <summary>
    /// オーディオ信号処理の許可要求
    /// </summary>
    public class EnableAudioProcess : ZoomSysEx
    {
        #region プロパティ
        /// <summary>
        /// Function code 0x57. The body is empty.
        /// </summary>
        private const byte defaultFunctionCode = 0x57;
        #endregion

        #region コンストラクタ
        /// <summary>
        /// EnableAudioProcess クラスの初期化
        /// </summary>
        /// <param name="deviceId">デバイス ID</param>
        public EnableAudioProcess(byte deviceId        )
            : base(deviceId,defaultFunctionCode) { }
        #endregion

    }
}
