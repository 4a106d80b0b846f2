/*
 * Converts between the bytes of an effect list file and a list of CategoryEffect objects, in both
 * directions. The data is a run of 26-byte records: a start record whose first three bytes equal
 * ParserConstants.Start, any number of effect records, and then an end record whose first three
 * bytes equal ParserConstants.End. ParserEffectList reads these records in order, and
 * ParserEffectListToBytes writes them back in the same layout. Only byte 4 of each start and end
 * record comes from the data; their other bytes come from the ParserConstants templates.
 */
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SYDALIX.Core.EffectListFile
{
    public class EffectListParser
    {
        public List<CategoryEffect> ParserEffectList(string filePath)
        {
            List<CategoryEffect> categoryEffectList = new List<CategoryEffect>();

            try
            {
                var sourceBytes = FunctionCommons.SafeReadFile(filePath, 10, 50);
                // Both loops read a record only while 26 full bytes remain, so a trailing partial
                // record is ignored; for 60 bytes of input, the records at offsets 0 and 26 are
                // read and bytes 52 to 59 are not.
                int totalLength = sourceBytes.Length;

                // Step 1: Restore the StartCategory.
                for (int startPoint = 0; (startPoint + 26) <= totalLength;)
                {
                    CategoryEffect categoryEffect = new CategoryEffect();

                    // Get the StartCategory aligned 26 bytes (index 0-25)
                    // If it's empty it means the list is done, we should exit the loop.
                    var bytes26 = FunctionCommons.SubArrayDeepClone(sourceBytes, startPoint, 26);
                    var checkBytes = FunctionCommons.SubArrayDeepClone(bytes26, 0, 3);
                    // Parsing ends at the first offset that lacks the start marker, and any later
                    // bytes are never examined; empty input returns an empty list.
                    if (!checkBytes.SequenceEqual(ParserConstants.Start)) break;

                    // 00 00 00 10 FF 00 00 00 00 00 00 00 00 00 00
                    // Type byte Fix FF 00 00 .......... 00

                    categoryEffect.StartCategory = ParserConstants.StartCategory.ToArray();
                    // ToArray gives each category its own copy of the template, so setting byte 4
                    // leaves ParserConstants.StartCategory unchanged.
                    categoryEffect.StartCategory[4] = bytes26[4];

                    List<EffectContent> effectContents = new List<EffectContent>();

                    startPoint = startPoint + 26;

                    // Step 2: Restore the Effects.
                    // A lot of 26 bytes list
                    for (; (startPoint + 26) <= totalLength;)
                    {
                        var bytes26Effect = FunctionCommons.SubArrayDeepClone(sourceBytes, startPoint, 26);
                        var checkBytesEffects = FunctionCommons.SubArrayDeepClone(bytes26Effect, 0, 3);
                        // Any record that does not begin with the end marker is read as an effect,
                        // even one that begins with the start marker.
                        if (!checkBytesEffects.SequenceEqual(ParserConstants.End))
                        {
                            EffectContent effectContent = new EffectContent();

                            // bytes 0~12
                            effectContent.FileNameStr = TextConst.TextEncoding.GetString(bytes26Effect, 0, 13).ToCharArray();

                            // bytes 13~16
                            effectContent.VersionStr = TextConst.TextEncoding.GetString(bytes26Effect, 13, 4).ToCharArray();

                            // bytes 17
                            effectContent.Favorite = bytes26Effect[17];

                            // bytes 18 when had loaded into the unit, it will be 0x01
                            effectContent.IsLoaded = bytes26Effect[18];

                            // values use the bytes 19~22
                            effectContent.TypeNum = FunctionCommons.SubArrayDeepClone(bytes26Effect, 19, 4);

                            // 23 ~ 25
                            effectContent.Reserve = FunctionCommons.SubArrayDeepClone(bytes26Effect, 23, 3);

                            effectContents.Add(effectContent);

                            startPoint = startPoint + 26;
                        }
                        else
                        {
                            // A category is added to the result only here, when its end record is
                            // found; if the data runs out first, both loops end and that category
                            // is dropped.
                            categoryEffect.EffectContents = effectContents;

                            // Byte 4 is written into the shared ParserConstants.EndCategory array
                            // itself before it is copied, so after the call the template keeps the
                            // last end record's byte 4.
                            ParserConstants.EndCategory[4] = bytes26Effect[4];
                            categoryEffect.EndCategory = ParserConstants.EndCategory.ToArray();
                            

                            startPoint = startPoint + 26;

                            categoryEffectList.Add(categoryEffect);

                            // Control returns to the outer loop, which expects the next start
                            // record at startPoint.
                            break;
                        }
                    }
                }
                return categoryEffectList;
            }
            catch (Exception ex)
            {
                throw ex;
            }            
        }

        /// <summary>
        /// Writes each category as StartCategory, then every effect's fields in the order the
        /// parser reads them, then EndCategory; an empty list gives an empty array.
        /// </summary>
        public byte[] ParserEffectListToBytes(List<CategoryEffect> categoryEffects)
        {
            List<byte> bytesParser;
            try
            {
                bytesParser = new List<byte>();
                foreach (var item in categoryEffects)
                {
                    bytesParser = FunctionCommons.AddBytes(bytesParser, item.StartCategory.ToList());

                    foreach (var effect in item.EffectContents)
                    {
                        // An effect record comes out at 26 bytes only if FileNameStr and
                        // VersionStr encode to exactly 13 and 4 bytes; nothing here pads or checks
                        // them.
                        var fileNameBytes = TextConst.TextEncoding.GetBytes(effect.FileNameStr);
                        bytesParser = FunctionCommons.AddBytes(bytesParser, fileNameBytes);

                        var versionStrBytes = TextConst.TextEncoding.GetBytes(effect.VersionStr);
                        bytesParser = FunctionCommons.AddBytes(bytesParser, versionStrBytes);

                        bytesParser.Add(effect.Favorite);
                        bytesParser.Add(effect.IsLoaded);

                        bytesParser = FunctionCommons.AddBytes(bytesParser, effect.TypeNum.ToList());
                        bytesParser = FunctionCommons.AddBytes(bytesParser, effect.Reserve.ToList());
                    }

                    bytesParser = FunctionCommons.AddBytes(bytesParser, item.EndCategory.ToList());
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            return bytesParser.ToArray();
        }
    }
}
