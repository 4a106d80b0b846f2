namespace SYDALIX.Core.Message.Zoom.FileSystem
{
    /// <summary>
    /// FFS ディスクリプタリクエストメッセージ
    /// </summary>
    public class FFSGetDescriptor : FileSystemCommand
    {
        #region 定数
        /// <summary>
        /// ファンクション ID
        /// </summary>
        const byte functionID = 0x04;

        /// <summary>
        /// ファンクション ID
        /// </summary>
        public static byte FunctionID { get { return functionID; } }
        #endregion

        #region コンストラクタ
        /// <summary>
        /// FFSGetDescriptor クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="deviceId">デバイス ID</param>
        public FFSGetDescriptor(byte deviceId) : base(deviceId, functionID) { }
        #endregion
    }
}
