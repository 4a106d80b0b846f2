/*
 * Parses an effect file into a ZDLFck object. It reads a header chunk of fields at fixed offsets,
 * then the icon, Japanese text, English text, info and data chunks in that order. One running
 * index, startIndex, moves through the bytes, and each field's starting offset goes into the
 * caller's hashtable under a field name before the field is read, so the table maps field names to
 * positions in the raw file. Numbers are read with BitConverter in the machine's byte order, and
 * text is decoded with the shared TextConst encoding. A second running value tracks where the next
 * chunk would start if each chunk took exactly 8 header bytes plus its ckSize, and the reader
 * jumps forward to it whenever the fields it read end sooner.
 */
using System;
using System.Text;
using SYDALIX.Framework.Constant;
using SYDALIX.Framework.Common;
using System.Collections;

namespace SYDALIX.Core.EffectFile
{
    /// <summary>
    /// Walks the chunks of an effect file in fixed order and records each field's byte offset.
    /// </summary>
    public class Effect
    {
        /// <summary>
        /// Each field name is added to the hashtable with its offset; Hashtable.Add throws on a
        /// duplicate key, so the table must come in without these keys. Any read past the end is
        /// rethrown wrapped in a plain Exception.
        /// </summary>
        public ZDLFck ParserEffectFile(string filePath, ref Hashtable hashtable)
        {
            // The result is filled one field at a time and returned only if every read succeeds;
            // any failure leaves through the catch at the bottom.
            ZDLFck parserResult = new ZDLFck();
            try
            {
                // Whole file is held in memory; all offsets below index into this array.
                var sourceBytes = FunctionCommons.SafeReadFile(filePath, 10, 50);

                DllChunkHdrEffect dllChunkHdr = new DllChunkHdrEffect();
                // startIndex is the only read cursor. If the align calls add no padding and the
                // header's ckSize is 120, the fields fall at: ckID 0, ckSize 4, CRC 8, Gen 12,
                // SupportRegion 16, Lvl 24, UseUnitNum 88, verStr 89, Reserve 93, category 95,
                // type 96, TypeName 100, CategoryLongStr 111, colours 122 to 124, Reserve2 125.
                // The header fields end at 128.
                int startIndex = 0;

                // Each key is added before its field is read. If a later read throws, the keys
                // added so far stay in the caller's table, so a retry with the same table fails on
                // the first duplicate key.
                hashtable.Add("DllChunkHdr_ckID", startIndex);
                dllChunkHdr.CkID = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();
                startIndex += 4;

                hashtable.Add("DllChunkHdr_ckSize", startIndex);
                var tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                // sizeNum holds this chunk's ckSize only until the next chunk header overwrites
                // it. It is read as a signed 32-bit value.
                int sizeNum = BitConverter.ToInt32(tempByteArray, 0);        // CkSize;
                dllChunkHdr.CkSize = sizeNum;
                parserResult.DllChunkHdr = dllChunkHdr;
                startIndex += 4;

                // check is align 4bytes
                startIndex = FunctionCommons.AlignUp(startIndex, 4);
                hashtable.Add("CRC", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                // The CRC is stored exactly as read from the file.
                parserResult.Crc = BitConverter.ToUInt32(tempByteArray, 0);
                startIndex += 4;

                // check is align 4bytes
                startIndex = FunctionCommons.AlignUp(startIndex, 4);
                hashtable.Add("Gen", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                parserResult.Gen = BitConverter.ToUInt32(tempByteArray, 0);
                startIndex += 4;

                // check is align 8bytes
                startIndex = FunctionCommons.AlignUp(startIndex, 8);
                hashtable.Add("SupportRegion", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 8);
                parserResult.SupportRegion = BitConverter.ToUInt64(tempByteArray, 0);
                startIndex += 8;


                hashtable.Add("Lvl", startIndex);
                // Lvl is kept as 64 raw bytes and is not decoded.
                parserResult.Lvl = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 64);
                startIndex += 64;

                hashtable.Add("UseUnitNum", startIndex);
                parserResult.UseUnitNum = sourceBytes[startIndex];
                startIndex += 1;

                hashtable.Add("verStr", startIndex);
                // The cursor always moves by the byte width, 4 here. The decoded char array can
                // have a different length under a multibyte encoding.
                parserResult.VerStr = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();
                startIndex += 4;

                hashtable.Add("Reserve", startIndex);
                parserResult.Reserve = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 2).ToCharArray();
                startIndex += 2;

                hashtable.Add("category", startIndex);
                parserResult.Category = sourceBytes[startIndex];
                startIndex += 1;

                // check is align 4bytes
                startIndex = FunctionCommons.AlignUp(startIndex, 4);
                hashtable.Add("type", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                parserResult.Type = BitConverter.ToUInt32(tempByteArray, 0);
                startIndex += 4;

                hashtable.Add("TypeName", startIndex);
                parserResult.TypeName = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 11).ToCharArray();
                startIndex += 11;

                hashtable.Add("CategoryLongStr", startIndex);
                parserResult.CategoryLongStr = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 11).ToCharArray();
                startIndex += 11;

                hashtable.Add("DispColor_R", startIndex);
                parserResult.DispColor_R = sourceBytes[startIndex];
                startIndex += 1;

                hashtable.Add("DispColor_G", startIndex);
                parserResult.DispColor_G = sourceBytes[startIndex];
                startIndex += 1;

                hashtable.Add("DispColor_B", startIndex);
                parserResult.DispColor_B = sourceBytes[startIndex];
                startIndex += 1;

                hashtable.Add("Reserve2", startIndex);
                // Reserve2 is copied but startIndex only moves past it below, after the next chunk
                // objects are created.
                parserResult.Reserve2 = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 3);

                // IconCk
                IconCk iconCk = new IconCk();
                dllChunkHdr = new DllChunkHdrEffect();
                startIndex += 3;
                // check is align 4bytes
                int startIndexAligne = 8 + sizeNum;
                // 8 + ckSize is where the header chunk ends, counted from offset 0: 8 bytes of
                // ckID and ckSize plus the body. The jump only moves forward. With ckSize 200 the
                // icon chunk starts at 208, even though the fields ended at 128. With ckSize 100
                // the target 108 is behind 128, so reading goes on at 128.
                if (startIndex < startIndexAligne)
                {
                    startIndex = startIndexAligne;
                }

                hashtable.Add("IconCk_ckID", startIndex);
                dllChunkHdr.CkID = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();
                startIndex += 4;

                hashtable.Add("IconCk_ckSize", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                // From here sizeNum is the icon chunk's size. It sets both how many bitmap bytes
                // are copied and how far the cursor moves afterwards.
                sizeNum = BitConverter.ToInt32(tempByteArray, 0);        // CkSize;
                dllChunkHdr.CkSize = sizeNum;
                iconCk.DllChunkHdr = dllChunkHdr;
                startIndex += 4;

                hashtable.Add("IconCk_Bmp", startIndex);
                // Icon bytes are taken as exactly ckSize bytes.
                iconCk.Bmp = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, sizeNum);
                parserResult.IconCk = iconCk;

                // TextCk_Japanese
                TextCkJapaneseEffect textCkJapanese = new TextCkJapaneseEffect();
                dllChunkHdr = new DllChunkHdrEffect();
                // This moves past the bitmap, so startIndex is the icon chunk's start plus 8 plus
                // its ckSize.
                startIndex += sizeNum;
                // check is align 4bytes
                startIndexAligne = 8 + sizeNum + startIndexAligne;
                // The target adds 8 + ckSize to the previous target, not to startIndex, so it is
                // where the next chunk begins if chunks sit end to end. With a header target of
                // 208 and icon ckSize 1000, both the target and startIndex are 1216. With a header
                // target of 108 and an actual start of 128, the target 1116 is behind startIndex
                // 1136, and 1136 is kept.
                if (startIndex < startIndexAligne)
                {
                    startIndex = startIndexAligne;
                }

                hashtable.Add("TextCk_Japanese_ckId", startIndex);
                dllChunkHdr.CkID = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();
                startIndex += 4;

                hashtable.Add("TextCk_Japanese_ckSize", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                sizeNum = BitConverter.ToInt32(tempByteArray, 0);        // CkSize;
                dllChunkHdr.CkSize = sizeNum;
                textCkJapanese.DllChunkHdr = dllChunkHdr;
                startIndex += 4;

                hashtable.Add("TextCk_Japanese_str", startIndex);
                // Text is decoded with the shared encoding over exactly ckSize bytes, so any
                // padding inside the chunk stays in the char array.
                textCkJapanese.Str = TextConst.TextEncoding.GetString(sourceBytes, startIndex, sizeNum).ToCharArray();
                parserResult.TextCkJapanese = textCkJapanese;


                //TextCk_English
                TextCkEnglishEffect textCkEnglish = new TextCkEnglishEffect();
                dllChunkHdr = new DllChunkHdrEffect();
                // This skips the Japanese text by its ckSize before the same forward-only jump is
                // applied to find the English chunk.
                startIndex += sizeNum;
                // check is align 4bytes
                startIndexAligne = 8 + sizeNum + startIndexAligne;
                if (startIndex < startIndexAligne)
                {
                    startIndex = startIndexAligne;
                }

                hashtable.Add("TextCk_English_ckID", startIndex);
                dllChunkHdr.CkID = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();
                startIndex += 4;

                hashtable.Add("TextCk_English_ckSize", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                sizeNum = BitConverter.ToInt32(tempByteArray, 0);        // CkSize;
                dllChunkHdr.CkSize = sizeNum;
                textCkEnglish.DllChunkHdr = dllChunkHdr;
                startIndex += 4;

                hashtable.Add("TextCk_English_Str", startIndex);
                // This uses the same decoding as the Japanese text, over exactly this chunk's
                // ckSize bytes.
                textCkEnglish.Str = TextConst.TextEncoding.GetString(sourceBytes, startIndex, sizeNum).ToCharArray();
                parserResult.TextCkEnglish = textCkEnglish;

                // InfoCk
                InfoCk infoCk = new InfoCk();
                dllChunkHdr = new DllChunkHdrEffect();
                // This skips the English text by its ckSize before the info chunk is located.
                startIndex += sizeNum;
                // check is align 4bytes
                startIndexAligne = 8 + sizeNum + startIndexAligne;
                if (startIndex < startIndexAligne)
                {
                    startIndex = startIndexAligne;
                }

                hashtable.Add("InfoCk_DllChunkHdr_ckID", startIndex);
                dllChunkHdr.CkID = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();
                startIndex += 4;

                hashtable.Add("InfoCk_DllChunkHdr_ckSize", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                sizeNum = BitConverter.ToInt32(tempByteArray, 0);        // CkSize;
                dllChunkHdr.CkSize = sizeNum;
                infoCk.DllChunkHdr = dllChunkHdr;
                startIndex += 4;

                // The info body read here is 20 bytes: Flg 4, the three text fields 3 + 6 + 3, and
                // the float 4. Any bytes past those 20 within ckSize are left unread, because the
                // jump below targets 8 + ckSize.
                hashtable.Add("InfoCk_Flg", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                infoCk.Flg = BitConverter.ToUInt32(tempByteArray, 0);
                startIndex += 4;

                hashtable.Add("InfoCk_CategoryShortStr", startIndex);
                // The three info strings take 3, 6 and 3 bytes, read back to back with no
                // alignment between them.
                infoCk.CategoryShortStr = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 3).ToCharArray();
                parserResult.InfoCk = infoCk;
                startIndex += 3;

                hashtable.Add("InfoCk_CategoryMidStr", startIndex);
                infoCk.CategoryMidStr = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 6).ToCharArray();
                startIndex += 6;

                hashtable.Add("InfoCk_Reserve", startIndex);
                infoCk.Reserve = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 3).ToCharArray();
                startIndex += 3;

                hashtable.Add("Processingload", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                // Processing load is a 4-byte IEEE single.
                infoCk.Processingload = BitConverter.ToSingle(tempByteArray, 0);

                // DataCk
                DataCk dataCk = new DataCk();
                dllChunkHdr = new DllChunkHdrEffect();
                // Steps past the 4-byte float just read before moving to the data chunk.
                startIndex += 4;
                // check is align 4bytes
                startIndexAligne = 8 + sizeNum + startIndexAligne;
                if (startIndex < startIndexAligne)
                {
                    startIndex = startIndexAligne;
                }

                hashtable.Add("DataCk_DllChunkHdr_ckID", startIndex);
                dllChunkHdr.CkID = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();
                startIndex += 4;

                hashtable.Add("DataCk_DllChunkHdr_ckSize", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                sizeNum = BitConverter.ToInt32(tempByteArray, 0);        // CkSize;
                // The data chunk's ckSize is stored in its header object but does not limit the
                // package copy below.
                dllChunkHdr.CkSize = sizeNum;
                dataCk.DllChunkHdr = dllChunkHdr;
                startIndex += 4;

                hashtable.Add("DataCk_EffectPackage", startIndex);
                // Takes all remaining bytes rather than ckSize, so trailing bytes after the chunk
                // end up in the package.
                dataCk.EffectPackage = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, (sourceBytes.Length - startIndex));
                parserResult.DataCk = dataCk;

                return parserResult;
            }
            catch (Exception ex)
            {
                // The new exception carries the original only as text from ex.ToString(), which
                // includes the stack trace. The original is not attached as InnerException, so
                // callers can catch only the general Exception type.
                throw new Exception($"Parser Effect File: {ex}");
            }
        }
    }
}
