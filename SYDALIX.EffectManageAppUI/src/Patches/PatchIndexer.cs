/*
 * Builds the display label for every patch number of the connected device, according to the
 * device's display mode and per-digit formats. Load computes all labels once into an array,
 * Indices and Length read it, and UnLoad drops it. In setting mode each number is split into
 * group, bank and patch parts, which are offset, formatted digit by digit and joined with ":".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SYDALIX.Framework.Constant;
using SYDALIX.Framework.Common;

// PatchIndexer and UndoRedo.LimitedStack are internal; the tests reach them.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SYDALIX.Tests")]

namespace SYDALIX.EffectManageAppUI.Patches
{
    /// <summary>
    /// Holds one label per patch number; Indices returns null and Length returns 0 until Load
    /// succeeds.
    /// </summary>
    class PatchIndexer
    {
        /// <summary>
        /// Values of PatchDispMode; an unknown mode is handled like setting mode.
        /// </summary>
        private const byte PDM_SETTING = 0; // PatchDispMode:Setting
        private const byte PDM_0_ORIGIN = 1;
        private const byte PDM_1_ORIGIN = 2;

        /// <summary>
        /// Per-digit format codes; NONE produces no character, so that digit is left out of the
        /// label.
        /// </summary>
        private const byte FORMAT_NONE = 0;
        private const byte FORMAT_NUMBER = 1;
        private const byte FORMAT_UPPER = 2; /* A, B, C, ... */
        private const byte FORMAT_LOWER = 3;
        private const byte FORMAT_TEXT = 4;

        private const char CHAR_NULL = '\0';

        private static String SEPARATOR = ":";

        private String[] _indices;
        private Boolean _loaded;

        /// <summary>
        /// Load() has been called ?
        /// </summary>
        public Boolean IsLoaded
        {
            get
            {
                return _loaded;
            }
        }

        /// <summary>
        /// Zero before Load, otherwise the device's total number of patches.
        /// </summary>
        public Int32 Length
        {
            get
            {
                if (!_loaded)
                    return 0;

                return _indices.Length;
            }
        }

        /// <summary>
        /// Load pattern of patch indices from device's parameter
        /// </summary>
        /// <param name="deviceProperty"></param>
        public void Load(DeviceProperty deviceProperty)
        {
            // A missing device or a ComDeviceID of zero is rejected before any previous labels are
            // discarded.
            if (deviceProperty == null || deviceProperty.ComDeviceID == 0)
                throw new ArgumentException();

            try
            {
                // Reloading first discards the old labels; if the new load then fails, IsLoaded
                // stays false.
                if (_loaded)
                    UnLoad();

                uint total = deviceProperty.PtcTotalNumberOfPatches;
                _indices = new String[total];                

                // Digit1 formats the ones place and Digit4 the thousands place, matching the
                // property names.
                IndexFormat groupFormat = new IndexFormat()
                    {
                        Digit1 = deviceProperty.PtcGroupDispFormat0001,
                        Digit2 = deviceProperty.PtcGroupDispFormat0010,
                        Digit3 = deviceProperty.PtcGroupDispFormat0100,
                        Digit4 = deviceProperty.PtcGroupDispFormat1000
                    };
                IndexFormat bankFormat = new IndexFormat()
                {
                    Digit1 = deviceProperty.PtcBankDispFormat0001,
                    Digit2 = deviceProperty.PtcBankDispFormat0010,
                    Digit3 = deviceProperty.PtcBankDispFormat0100,
                    Digit4 = deviceProperty.PtcBankDispFormat1000
                };
                IndexFormat patchFormat = new IndexFormat()
                {
                    Digit1 = deviceProperty.PtcPatchDispFormat0001,
                    Digit2 = deviceProperty.PtcPatchDispFormat0010,
                    Digit3 = deviceProperty.PtcPatchDispFormat0100,
                    Digit4 = deviceProperty.PtcPatchDispFormat1000
                };

                for (uint i = 0; i < total; i++)
                {
                    _indices[i] = Index(i, deviceProperty, groupFormat, bankFormat, patchFormat);
      
                }

                _loaded = true;
            }
            catch (Exception e)
            {
                // On failure the partial array is dropped and the error logged, then rethrown
                // wrapped with the same message.
                _indices = null;
                FunctionCommons.LogError(e);
                throw new Exception(e.Message, e);
            }
        }

        public void UnLoad()
        {
            if (!_loaded)
                return;

            _loaded = false;
            _indices = null;
        }

        public String[] Indices()
        {
            if (!IsLoaded)
                return null;

            // Returns a copy, so callers cannot change the stored labels.
            return _indices.ToArray();
        }

        private String Index(uint index, DeviceProperty property, IndexFormat groupFormat, IndexFormat bankFormat, IndexFormat patchFormat)
        {
            String result = "";
            switch (property.PatchDispMode)
            {
                case PDM_0_ORIGIN:
                    result += index;
                    break;
                case PDM_1_ORIGIN:
                    result += index + 1; /* + 1 */
                    break;
                case PDM_SETTING:
                default:
                    // Example with 40 patches per group, 4 per bank and zero offsets: index 45
                    // gives group 1, bank (45%40)/4 = 1, patch 5%4 = 1. A device reporting zero
                    // for either size makes this division throw, which Load logs and rethrows.
                    uint group = index / property.PtcNumberOfPatchesInAGroup;
                    uint bank = (index % property.PtcNumberOfPatchesInAGroup) / property.PtcNumberOfPatchesInABank;
                    uint pch = (index % property.PtcNumberOfPatchesInAGroup) % property.PtcNumberOfPatchesInABank;

                    // Offsets are added after the split, so a group offset of 1 turns group 0 into
                    // 1.
                    group += (uint)property.PtcOffsetOfGroupNumber;
                    bank += (uint)property.PtcOffsetOfBankNumber;
                    pch += (uint)property.PtcOffsetOfPatchNumber;

                    StringBuilder builder = new StringBuilder();
                    String tmp;

                    tmp = GroupIndex(group, groupFormat, property.PtcGroupDispText);
                    // An empty group or bank part is left out together with its separator; with
                    // both empty only the patch part remains.
                    if (tmp.Length > 0)
                    {
                        builder.Append(tmp);
                        builder.Append(SEPARATOR);
                    }

                    tmp = PatchIndex(bank, bankFormat);
                    if (tmp.Length > 0)
                    {
                        builder.Append(tmp);
                        builder.Append(SEPARATOR);
                    }

                    builder.Append(PatchIndex(pch, patchFormat));

                    result = builder.ToString();
                    break;

            }
            return result;
        }

        private String GroupIndex(uint index, IndexFormat format, List<GroupDispText> texts)
        {
            // Only Digit1 selects text mode for the whole group number; the other digits are then
            // ignored.
            if (format.Digit1 != FORMAT_TEXT)
                return PatchIndex(index, format);

            try
            {
                // The offset group number indexes the device's text list directly; an index past
                // its end is logged and rethrown.
                return texts[(int)index].ToString();
            }
            catch(ArgumentOutOfRangeException e)
            {
                FunctionCommons.LogDebugMethod(String.Format("Accessing index {0} / {1}", index,texts.Count), 1, LogLevels.Error);
                throw e;
            }
        }

        /// <summary>
        /// Takes the four lowest decimal digits, least significant first, and prepends each
        /// formatted character, so digits above the thousands place are dropped. Example: 7 with
        /// formats [NUMBER, NUMBER, NONE, NONE] gives "07", and with [UPPER, NONE, NONE, NONE]
        /// gives "H".
        /// </summary>
        private String PatchIndex(uint index, IndexFormat format)
        {
            byte digit = 0;
            char tmp = CHAR_NULL;

            byte [] formats = format.ToArray();

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < 4; i++)
            {
                digit = (byte)(index % 10);
                tmp = Format(digit, formats[i]);

                if (tmp != CHAR_NULL) // TRIM FORMAT THAT OUTPUT ZERO-BYTE CHAR FROM LEFT
                    builder.Insert(0, tmp);

                index = index / 10;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Digits 0 to 9 map to '0'–'9', 'a'–'j' or 'A'–'J'; any other format code yields NUL,
        /// which PatchIndex skips.
        /// </summary>
        private char Format(byte digit, byte format)
        {
            char result = CHAR_NULL;
            switch (format)
            {
                    case FORMAT_NUMBER: result = Convert.ToChar(48 + digit); break;
                    case FORMAT_LOWER: result = Convert.ToChar(97 + digit); break;
                    case FORMAT_UPPER: result = Convert.ToChar(65+ digit); break;
                    case FORMAT_NONE:
                    default: break;
            }
            return result;
        }

        /// <summary>
        /// Four digit format codes read from the device for one part of the label.
        /// </summary>
        private class IndexFormat
        {
            public byte Digit1 { get; set; }

            public byte Digit2 { get; set; }

            public byte Digit3 { get; set; }

            public byte Digit4 { get; set; }

            public byte[] ToArray()
            {
                return new byte[] { Digit1, Digit2, Digit3, Digit4 };
            }
        }
    }
}
