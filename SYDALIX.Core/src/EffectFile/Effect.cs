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
            ZDLFck parserResult = new ZDLFck();
            try
            {
                // Whole file is held in memory; all offsets below index into this array.
                var sourceBytes = FunctionCommons.SafeReadFile(filePath, 10, 50);

                DllChunkHdrEffect dllChunkHdr = new DllChunkHdrEffect();
                int startIndex = 0;

                hashtable.Add("DllChunkHdr_ckID", startIndex);
                var temp = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();   // CkID;
                dllChunkHdr.CkID = temp;
                startIndex += 4;

                hashtable.Add("DllChunkHdr_ckSize", startIndex);
                var tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                int sizeNum = BitConverter.ToInt32(tempByteArray, 0);        // CkSize;
                dllChunkHdr.CkSize = sizeNum;
                parserResult.DllChunkHdr = dllChunkHdr;
                startIndex += 4;

                // check is align 4bytes
                startIndex = FunctionCommons.Check4BytesAligned(startIndex, 4);
                hashtable.Add("CRC", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                uint crc = BitConverter.ToUInt32(tempByteArray, 0);
                parserResult.Crc = crc;
                startIndex += 4;

                // check is align 4bytes
                startIndex = FunctionCommons.Check4BytesAligned(startIndex, 4);
                hashtable.Add("Gen", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                uint gen = BitConverter.ToUInt32(tempByteArray, 0);
                parserResult.Gen = gen;
                startIndex += 4;

                // check is align 8bytes
                startIndex = FunctionCommons.Check4BytesAligned(startIndex, 8);
                hashtable.Add("SupportRegion", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 8);
                ulong SupportRegionLong = BitConverter.ToUInt64(tempByteArray, 0);
                parserResult.SupportRegion = SupportRegionLong;
                startIndex += 8;


                hashtable.Add("Lvl", startIndex);
                var lvl = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 64);
                parserResult.Lvl = lvl;
                startIndex += 64;

                hashtable.Add("UseUnitNum", startIndex);
                var useUnitNum = sourceBytes[startIndex];
                parserResult.UseUnitNum = useUnitNum;
                startIndex += 1;

                hashtable.Add("verStr", startIndex);
                var verStr = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();
                parserResult.VerStr = verStr;
                startIndex += 4;

                hashtable.Add("Reserve", startIndex);
                var reserve = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 2).ToCharArray();
                parserResult.Reserve = reserve;
                startIndex += 2;

                hashtable.Add("category", startIndex);
                var category = sourceBytes[startIndex];
                parserResult.Category = category;
                startIndex += 1;

                // check is align 4bytes
                startIndex = FunctionCommons.Check4BytesAligned(startIndex, 4);
                hashtable.Add("type", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                uint type = BitConverter.ToUInt32(tempByteArray, 0);
                parserResult.Type = type;
                startIndex += 4;

                hashtable.Add("TypeName", startIndex);
                var typeName = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 11).ToCharArray();
                parserResult.TypeName = typeName;
                startIndex += 11;

                hashtable.Add("CategoryLongStr", startIndex);
                var categoryLongStr = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 11).ToCharArray();
                parserResult.CategoryLongStr = categoryLongStr;
                startIndex += 11;

                hashtable.Add("DispColor_R", startIndex);
                var dispColor_R = sourceBytes[startIndex];
                parserResult.DispColor_R = dispColor_R;
                startIndex += 1;

                hashtable.Add("DispColor_G", startIndex);
                var dispColor_G = sourceBytes[startIndex];
                parserResult.DispColor_G = dispColor_G;
                startIndex += 1;

                hashtable.Add("DispColor_B", startIndex);
                var dispColor_B = sourceBytes[startIndex];
                parserResult.DispColor_B = dispColor_B;
                startIndex += 1;

                hashtable.Add("Reserve2", startIndex);
                var reserve2 = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 3);
                // Reserve2 is copied but startIndex only moves past it below, after the next chunk
                // objects are created.
                parserResult.Reserve2 = reserve2;

                // IconCk
                IconCk iconCk = new IconCk();
                dllChunkHdr = new DllChunkHdrEffect();
                startIndex += 3;
                // check is align 4bytes
                int startIndexAligne = 8 + sizeNum;
                if (startIndex < startIndexAligne)
                {
                    startIndex = startIndexAligne;
                }

                hashtable.Add("IconCk_ckID", startIndex);
                temp = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();   // CkID;
                dllChunkHdr.CkID = temp;
                startIndex += 4;

                hashtable.Add("IconCk_ckSize", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                sizeNum = BitConverter.ToInt32(tempByteArray, 0);        // CkSize;
                dllChunkHdr.CkSize = sizeNum;
                iconCk.DllChunkHdr = dllChunkHdr;
                startIndex += 4;

                hashtable.Add("IconCk_Bmp", startIndex);
                // Icon bytes are taken as exactly ckSize bytes.
                var bmp = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, sizeNum);
                iconCk.Bmp = bmp;
                parserResult.IconCk = iconCk;

                // TextCk_Japanese
                TextCkJapaneseEffect textCkJapanese = new TextCkJapaneseEffect();
                dllChunkHdr = new DllChunkHdrEffect();
                startIndex += sizeNum;
                // check is align 4bytes
                startIndexAligne = 8 + sizeNum + startIndexAligne;
                if (startIndex < startIndexAligne)
                {
                    startIndex = startIndexAligne;
                }

                hashtable.Add("TextCk_Japanese_ckId", startIndex);
                temp = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();   // CkID;
                dllChunkHdr.CkID = temp;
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
                var textCkJapaneseStr = TextConst.TextEncoding.GetString(sourceBytes, startIndex, sizeNum).ToCharArray();
                textCkJapanese.Str = textCkJapaneseStr;
                parserResult.TextCkJapanese = textCkJapanese;


                //TextCk_English
                TextCkEnglishEffect textCkEnglish = new TextCkEnglishEffect();
                dllChunkHdr = new DllChunkHdrEffect();
                startIndex += sizeNum;
                // check is align 4bytes
                startIndexAligne = 8 + sizeNum + startIndexAligne;
                if (startIndex < startIndexAligne)
                {
                    startIndex = startIndexAligne;
                }

                hashtable.Add("TextCk_English_ckID", startIndex);
                temp = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();   // CkID;
                dllChunkHdr.CkID = temp;
                startIndex += 4;

                hashtable.Add("TextCk_English_ckSize", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                sizeNum = BitConverter.ToInt32(tempByteArray, 0);        // CkSize;
                dllChunkHdr.CkSize = sizeNum;
                textCkEnglish.DllChunkHdr = dllChunkHdr;
                startIndex += 4;

                hashtable.Add("TextCk_English_Str", startIndex);
                // The Japanese-named variable is reused here; it holds the English text.
                textCkJapaneseStr = TextConst.TextEncoding.GetString(sourceBytes, startIndex, sizeNum).ToCharArray();
                textCkEnglish.Str = textCkJapaneseStr;
                parserResult.TextCkEnglish = textCkEnglish;

                // InfoCk
                InfoCk infoCk = new InfoCk();
                dllChunkHdr = new DllChunkHdrEffect();
                startIndex += sizeNum;
                // check is align 4bytes
                startIndexAligne = 8 + sizeNum + startIndexAligne;
                if (startIndex < startIndexAligne)
                {
                    startIndex = startIndexAligne;
                }

                hashtable.Add("InfoCk_DllChunkHdr_ckID", startIndex);
                temp = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();   // CkID;
                dllChunkHdr.CkID = temp;
                startIndex += 4;

                hashtable.Add("InfoCk_DllChunkHdr_ckSize", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                sizeNum = BitConverter.ToInt32(tempByteArray, 0);        // CkSize;
                dllChunkHdr.CkSize = sizeNum;
                infoCk.DllChunkHdr = dllChunkHdr;
                startIndex += 4;

                hashtable.Add("InfoCk_Flg", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                uint infoCkFlg = BitConverter.ToUInt32(tempByteArray, 0);
                infoCk.Flg = infoCkFlg;
                startIndex += 4;

                hashtable.Add("InfoCk_CategoryShortStr", startIndex);
                var categoryShortStr = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 3).ToCharArray();
                infoCk.CategoryShortStr = categoryShortStr;
                parserResult.InfoCk = infoCk;
                startIndex += 3;

                hashtable.Add("InfoCk_CategoryMidStr", startIndex);
                var categoryMidStr = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 6).ToCharArray();
                infoCk.CategoryMidStr = categoryMidStr;
                startIndex += 6;

                hashtable.Add("InfoCk_Reserve", startIndex);
                var infoCkReserve = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 3).ToCharArray();
                infoCk.Reserve = infoCkReserve;
                startIndex += 3;

                hashtable.Add("Processingload", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                // Processing load is a 4-byte IEEE single.
                float processingload = BitConverter.ToSingle(tempByteArray, 0);
                infoCk.Processingload = processingload;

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
                temp = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();   // CkID;
                dllChunkHdr.CkID = temp;
                startIndex += 4;

                hashtable.Add("DataCk_DllChunkHdr_ckSize", startIndex);
                tempByteArray = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, 4);
                sizeNum = BitConverter.ToInt32(tempByteArray, 0);        // CkSize;
                dllChunkHdr.CkSize = sizeNum;
                dataCk.DllChunkHdr = dllChunkHdr;
                startIndex += 4;

                hashtable.Add("DataCk_EffectPackage", startIndex);
                // Takes all remaining bytes rather than ckSize, so trailing bytes after the chunk
                // end up in the package.
                var effectPackage = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, (sourceBytes.Length - startIndex));
                dataCk.EffectPackage = effectPackage;
                parserResult.DataCk = dataCk;

                return parserResult;
            }
            catch (Exception ex)
            {
                throw new Exception($"Parser Effect File: {ex}");
            }
        }
    }
}
