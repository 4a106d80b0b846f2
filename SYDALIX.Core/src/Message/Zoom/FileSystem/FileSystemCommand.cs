/*
 * Base for file-system messages, all sent under Zoom function code 0x60. The first body byte
 * selects the file-system function, and any later bytes are its arguments. The deviceId
 * constructor writes that selector first, so subclasses append after it. The bytes constructor and
 * IsValidMessage both require at least 7 bytes: six bytes of framing plus the selector.
 */
using System;

namespace SYDALIX.Core.Message.Zoom.FileSystem
{
    /// <summary>
    /// 簡易ファイルシステムのコマンド/レスポンスメッセージの基底クラス
    /// </summary>
    public class FileSystemCommand : ZoomSysEx
    {
        #region 定数
        /// <summary>
        /// ファンクションコード（FFS 要求/応答）
        /// </summary>
        const byte functionCode = 0x60;
        #endregion

        #region プロパティ
        /// <summary>
        /// 簡易ファイルシステムのファンクション
        /// </summary>
        public byte FFSFunctionCode
        {
            // The list indexer throws ArgumentOutOfRangeException while the body is empty.
            get { return MessageBody[0]; }
            set {
                // On an empty body the value is appended so that it lands at index 0; otherwise
                // index 0 is overwritten and the later bytes stay.
                if (MessageBody.Count == 0)
                {
                    MessageBody.Add(value);
                }
                else
                {
                    MessageBody[0] = value;
                }
            }
        }

        #endregion

        #region コンストラクタ
        /// <summary>
        /// FileSystemCommand クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="deviceId">デバイス ID</param>
        /// <param name="ffsFunctionCode">簡易ファイルシステムのファンクションコード</param>
        public FileSystemCommand(byte deviceId, byte ffsFunctionCode)
            : base(deviceId, functionCode)
        {
            this.FFSFunctionCode = ffsFunctionCode;
        }
        /// <summary>
        /// FileSystemCommand クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="bytes">byte配列</param>
        public FileSystemCommand(byte[] bytes) : base(bytes)
        {
            if (bytes.Length < 7 || FunctionCode != functionCode)
            {
                throw new ArgumentOutOfRangeException();
            }
        }
        #endregion

        #region 公開メソッド
        /// <summary>
        /// 有効なメッセージか調べる
        /// </summary>
        /// <param name="bytes">調べる byte 配列</param>
        /// <param name="deviceID">DeviceId</param>
        /// <param name="ffsFunctionCode">ffsFunctionCode</param>
        /// <returns>true：有効 / false：無効</returns>
        public static bool IsValidMessage(byte[] bytes, byte deviceID, byte ffsFunctionCode)
        {
            // bytes[5] is the first body byte, after F0, header, channel, device ID and function
            // code.
            return ZoomSysEx.IsZoomSysEx(bytes, deviceID)
                && bytes.Length >= 7 && bytes[5] == ffsFunctionCode;
        }
        #endregion

    }
}
