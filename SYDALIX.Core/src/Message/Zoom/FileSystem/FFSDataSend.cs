using System;
using System.Linq;

namespace SYDALIX.Core.Message.Zoom.FileSystem
{
    /// <summary>
    /// 簡易ファイルシステムのデータ ファイル送信メッセージ
    /// </summary>
    internal class FFSDataSend : FileSystemCommand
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

        #region プロパティ
        /// <summary>
        /// データ ファイル送信コマンド
        /// </summary>
        public byte Command
        {
            // The body byte after the FFS function code.
            get { return MessageBody[1]; } 
            set
            {
                // With one byte present, the command is appended at index 1.
                if (MessageBody.Count == 1)
                {
                    MessageBody.Add(value);
                }
                else if (MessageBody.Count > 1)
                {
                    MessageBody[1] = value;
                }
                else
                {
                    // With an empty body, only the FFS function code is written and value is not
                    // stored.
                    this.FFSFunctionCode = FunctionID;
                }
            }
        } 

        #endregion

        #region コンストラクタ
        /// <summary>
        /// FFSDataSend クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="deviceId">デバイス ID</param>
        public FFSDataSend(byte deviceId) : base(deviceId, functionID) { }
        /// <summary>
        /// FFSDataSend クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="bytes">byte 配列</param>
        public FFSDataSend(byte[] bytes) : base(bytes)
        {
            // The body needs 11 bytes. Together with six framing bytes, that makes 17 total,
            // matching IsValidMessage.
            if (MessageBody.Count < 11 || FFSFunctionCode != functionID)
            {
                throw new ArgumentOutOfRangeException();
            }
        }
        #endregion

        #region 公開メソッド
        /// <summary>
        /// 最低限これだけのデータ数があれば、有効と判定する
        /// </summary>
        /// <param name="bytes">調べる byte 配列</param>
        /// <param name="deviceId">デバイス ID</param>
        /// <param name="command">データ ファイル送信コマンド</param>
        /// <returns>true：有効 / false：無効</returns>
        public static bool IsValidMessage(byte[] bytes, byte deviceId, byte command)
        {
            // bytes[6] is MessageBody[1], the command byte.
            return FileSystemCommand.IsValidMessage(bytes, deviceId, FunctionID)
                && bytes.Length >=17 && bytes[6] == command;
        }
        #endregion
    }
}
