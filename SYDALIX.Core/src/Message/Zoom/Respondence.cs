using System;

namespace SYDALIX.Core.Message.Zoom
{
    /// <summary>
    /// 応答メッセージ
    /// </summary>
    public class Respondence : ZoomSysEx
    {
        #region プロパティ
        /// <summary>
        /// Function code 0x00. The body is a single result byte.
        /// </summary>
        private const byte defaultFunctionCode = 0x00;

        public static byte DefaultFunctionCode { get { return defaultFunctionCode; } }
        /// <summary>
        /// 応答結果取得
        /// </summary>
        public Code ResultCode 
        {
            // Enum.Parse on the decimal text accepts any byte value, so codes outside Code come
            // back as undefined numeric values.
            get { return (Code)Enum.Parse(typeof(Code), MessageBody[0].ToString()); }
        }
        #endregion

        #region コンストラクタ
        /// <summary>
        /// Respondence クラスの初期化
        /// </summary>
        /// <param name="bytes">byte 配列</param>
        public Respondence(byte[] bytes)
            : base(bytes)
        {
            // Seven bytes: F0, 52, channel, device ID, 00, result code, F7.
            if (FunctionCode != DefaultFunctionCode || bytes.Length != (1 + 1 + 1 + 1 + 1 + 1 + 1))
            {
                throw new ArgumentOutOfRangeException();
            }
        }
        #endregion

        #region 公開メソッド
        /// <summary>
        /// 与えられた byte 配列が Respondence かどうか調べる
        /// </summary>
        /// <param name="bytes">調べる byte 配列</param>
        /// <returns>true：Respondence / false：Respondence でない</returns>
        public static bool IsRespondence(byte[] bytes)
        {
            // Index 4 is the function code. Length 7 leaves exactly one body byte.
            return IsZoomSysEx(bytes) && bytes.Length == (1 + 1 + 1 + 1 + 1 + 1 + 1)
                && bytes[(1 + 1 + 1 + 1)] == DefaultFunctionCode;

        }
        /// <summary>
        /// 与えられた byte 配列が指定した DeviceID をもつ Respondence かどうか調べる
        /// </summary>
        /// <param name="bytes">調べる byte 配列</param>
        /// <param name="deviceID">DeviceID</param>
        /// <returns>true：Respondence / false：Respondence でない</returns>
        public static bool IsRespondence(byte[] bytes, byte deviceID)
        {
            // Same as above, but also requires the device ID at byte 3.
            return IsZoomSysEx(bytes, deviceID) && bytes.Length == (1 + 1 + 1 + 1 + 1 + 1 + 1)
                && bytes[(1 + 1 + 1 + 1)] == DefaultFunctionCode;
        }
        #endregion

        #region 定数内部クラス
        /// <summary>
        /// 応答結果コード
        /// </summary>
        public enum Code
        {
            /// <summary>成功</summary>
            Success = 0x00,
            /// <summary>Flash ROM Erase Error（Defect Detect）消去失敗（欠陥検出）</summary>
            FlashEraseErrorDefect = 0x01,
            /// <summary>Flash ROM Erase Error（Not Erase）消去失敗（内部エラー）</summary>
            FlashEraseErrorNotErase = 0x02,
            /// <summary>Flash ROM Write Error（Defect Detect）書込み失敗（欠陥検出）</summary>
            FlashWriteErrorDefect = 0x03,
            /// <summary>Flash ROM Write Error（Not Erase）書込み失敗（内部エラー）</summary>
            FlashWriteErrorNotErase = 0x04,
            /// <summary>タイムアウト</summary>
            Timeout = 0x05,
            /// <summary>不正メモリ Access（Flash ROM 転送範囲指定エラー）</summary>
            IllegalFlashMemoryAccess = 0x06,
            /// <summary>不正データサイズ</summary>
            IllegalDataSize = 0x07,
            /// <summary>CRC check error</summary>
            CRC32Incorrect = 0x08,
            /// <summary>通信エラー（判別不可能）</summary>
            CommunicationError = 0x09,
            /// <summary>不正パッチ No</summary>
            IllegalPatchNumber = 0x0A,
            /// <summary>データ更新不可</summary>
            UpgradeNotPossible = 0x0B,
            /// <summary>エフェクトデータ消去一括エラー</summary>
            EfxEraseInvalidData = 0x0C,
        }
        #endregion
    }
}
