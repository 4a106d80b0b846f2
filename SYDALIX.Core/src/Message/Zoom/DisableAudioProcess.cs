namespace SYDALIX.Core.Message.Zoom
{
    /// <summary>
    /// オーディオ信号処理の許可禁止要求
    /// </summary>
    public class DisableAudioProcess : ZoomSysEx
    {
        #region プロパティ
        /// <summary>
        /// Function code 0x56. The body is empty.
        /// </summary>
        private const byte defaultFunctionCode = 0x56;
        #endregion

        #region コンストラクタ
        /// <summary>
        /// DisableAudioProcess クラスの初期化
        /// </summary>
        /// <param name="deviceId">デバイス ID</param>
        public DisableAudioProcess(byte deviceId        )
            : base(deviceId,defaultFunctionCode) { }
        #endregion

    }
}
