namespace SYDALIX.Core.Message.Zoom.FileSystem
{
    /// <summary>
    /// FFS ディスクリプタリクエストメッセージ
    /// </summary>
    public class FFSGetDiscriptor : FileSystemCommand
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
        /// FFSGetDiscriptor クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="deviceId">デバイス ID</param>
        public FFSGetDiscriptor(byte deviceId) : base(deviceId, functionID) { }
        #endregion
    }
}
