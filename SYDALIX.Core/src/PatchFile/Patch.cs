using System;
using System.Collections.Generic;
using System.Linq;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;

namespace SYDALIX.Core.PatchFile
{
    /// <summary>
    /// A patch file is the patch body the unit stores: chunks of a 4-character ID, a 4-byte size
    /// and the body, each starting on a 4-byte boundary, followed by zero padding.
    /// PTCF: Gen (uint), UseUnitNum (uint), SupportRegion (ulong); NAME: patch name;
    /// TXJ1 / TXE1: Japanese / English comment; TYPE: one uint effect type per slot;
    /// EDTB: edit buffer. Texts use TextConst.TextEncoding.
    /// </summary>
    public class Patch
    {
        /// <summary>
        /// Chunks are read in file order; the walk stops at the first ID it does not know, such
        /// as the zero padding. A chunk running past the end throws, wrapped in a plain Exception.
        /// </summary>
        public static PatchDataHdr ParserPatchFile(string filePath)
        {
            PatchDataHdr parserResult = new PatchDataHdr();
            try
            {
                var sourceBytes = FunctionCommons.SafeReadFile(filePath, 10, 50);
                for (int startIndex = 0; startIndex + 8 <= sourceBytes.Length;)
                {
                    DllChunkHdrPatch dllChunkHdr = new DllChunkHdrPatch();
                    dllChunkHdr.CkID = TextConst.TextEncoding.GetString(sourceBytes, startIndex, 4).ToCharArray();
                    dllChunkHdr.CkSize = BitConverter.ToInt32(sourceBytes, startIndex + 4);
                    startIndex += 8;
                    var body = FunctionCommons.SubArrayDeepClone(sourceBytes, startIndex, dllChunkHdr.CkSize);
                    switch (new string(dllChunkHdr.CkID))
                    {
                        case "PTCF":
                            parserResult.Gen = BitConverter.ToUInt32(body, 0);
                            parserResult.UseUnitNum = BitConverter.ToUInt32(body, 4);
                            parserResult.SupportRegion = BitConverter.ToUInt64(body, 8);
                            break;
                        case "NAME":
                            parserResult.PatchNameStr = TextConst.TextEncoding.GetString(body).Split('\0')[0];
                            break;
                        case "TXJ1":
                            parserResult.TextCkJapanesePatch = new TextCkJapanesePatch
                            {
                                Str = TextConst.TextEncoding.GetString(body).ToCharArray()
                            };
                            break;
                        case "TXE1":
                            parserResult.TextCkEnglishPatch = new TextCkEnglishPatch
                            {
                                Str = TextConst.TextEncoding.GetString(body).ToCharArray()
                            };
                            break;
                        case "TYPE":
                            for (int i = 0; i + 4 <= body.Length; i += 4)
                            {
                                parserResult.Type.Add(BitConverter.ToUInt32(body, i));
                            }
                            break;
                        case "EDTB":
                            parserResult.EditBufferCk = new EditBufferCk
                            {
                                DllChunkHdrPatch = dllChunkHdr,
                                CompressedEditBuffer = body
                            };
                            break;
                        default:
                            return parserResult;
                    }
                    startIndex = FunctionCommons.AlignUp(startIndex + dllChunkHdr.CkSize, 4);
                }
                return parserResult;
            }
            catch (Exception ex)
            {
                throw new Exception($"Parser Patch File: {ex}");
            }
        }

        /// <summary>
        /// Writes the chunks back in the order above, without padding; a changed name or comment
        /// is saved by parsing, setting PatchNameStr / TextCkJpStr / TextCkEnStr and writing this.
        /// </summary>
        public static byte[] PatchFileToBytes(PatchDataHdr patch)
        {
            var head = BitConverter.GetBytes(patch.Gen)
                                   .Concat(BitConverter.GetBytes(patch.UseUnitNum))
                                   .Concat(BitConverter.GetBytes(patch.SupportRegion));
            var chunks = new List<byte[]>
            {
                Chunk("PTCF", head.ToArray()),
                Chunk("NAME", TextConst.TextEncoding.GetBytes(patch.PatchNameStr)),
                Chunk("TXJ1", TextConst.TextEncoding.GetBytes(patch.TextCkJapanesePatch.Str)),
                Chunk("TXE1", TextConst.TextEncoding.GetBytes(patch.TextCkEnglishPatch.Str)),
                Chunk("TYPE", patch.Type.SelectMany(BitConverter.GetBytes).ToArray())
            };
            if (patch.EditBufferCk != null)
            {
                chunks.Add(Chunk("EDTB", patch.EditBufferCk.CompressedEditBuffer));
            }
            return FunctionCommons.AddBytes(chunks);
        }

        private static byte[] Chunk(string id, byte[] body)
        {
            var bytes = new byte[8 + FunctionCommons.AlignUp(body.Length, 4)];
            TextConst.TextEncoding.GetBytes(id).CopyTo(bytes, 0);
            BitConverter.GetBytes(body.Length).CopyTo(bytes, 4);
            body.CopyTo(bytes, 8);
            return bytes;
        }
    }
}
