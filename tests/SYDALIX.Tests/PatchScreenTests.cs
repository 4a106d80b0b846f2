/*
 * Tests three parts of the patch screen without a UI. PatchIndexer turns the unit's layout into
 * slot labels. LimitedStack keeps its capacity and order. SortJson survives a JavaScriptSerializer
 * round trip. Layout fills DeviceProperty with a small 10-slot layout and varies only the display
 * mode and the group and bank formats, so each expected label can be traced by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using SYDALIX.EffectManageAppUI.Patches;
using SYDALIX.EffectManageAppUI.PatchPool;
using SYDALIX.EffectManageAppUI.UndoRedo;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using Xunit;

namespace SYDALIX.Tests
{
    /// <summary>
    /// The parts of the patch screen that load without WPF: the slot labels, the undo stack and the
    /// pool's saved order.
    /// </summary>
    public class PatchScreenTests
    {
        /// <summary>
        /// Sets 10 patches, 4 per group and 2 per bank, with the bank number offset by 1 and group
        /// texts AB, CD and EF. It writes into the object Instance returns, so each Load sees the
        /// values from the latest call.
        /// </summary>
        private static DeviceProperty Layout(byte mode, byte groupFormat, byte bankFormat)
        {
            var p = DeviceProperty.Instance();
            p.ComDeviceID = 0x6E;
            p.PtcTotalNumberOfPatches = 10;
            p.PtcNumberOfPatchesInAGroup = 4;
            p.PtcNumberOfPatchesInABank = 2;
            p.PatchDispMode = mode;
            p.PtcOffsetOfGroupNumber = 0;
            p.PtcOffsetOfBankNumber = 1;
            p.PtcOffsetOfPatchNumber = 0;
            p.PtcGroupDispFormat0001 = groupFormat;
            p.PtcGroupDispFormat0010 = p.PtcGroupDispFormat0100 = p.PtcGroupDispFormat1000 = 0;
            p.PtcBankDispFormat0001 = bankFormat;
            p.PtcBankDispFormat0010 = p.PtcBankDispFormat0100 = p.PtcBankDispFormat1000 = 0;
            p.PtcPatchDispFormat0001 = p.PtcPatchDispFormat0010 = 1;
            p.PtcPatchDispFormat0100 = p.PtcPatchDispFormat1000 = 0;
            p.PtcGroupDispText = new[] { "AB", "CD", "EF" }
                .Select(t => new GroupDispText { GroupDispTextNo1 = (byte)t[0], GroupDispTextNo2 = (byte)t[1] }).ToList();
            return p;
        }

        [Fact]
        public void PatchIndexerLabelsEachSlotFromTheUnitsLayout()
        {
            var indexer = new PatchIndexer();
            // Group as the unit's text, bank as a letter after its offset, patch as two digits.
            indexer.Load(Layout(0, 4, 2));
            // Trace for slot 3: group 3/4=0 gives AB, bank (3%4)/2=1 plus offset 1 gives C, and
            // patch 3%2=1 gives 01. Slot 8 is in group 8/4=2, so it gets EF.
            Assert.Equal(new[] { "AB:B:00", "AB:C:01", "CD:B:01", "EF:B:00" },
                new[] { 0, 3, 5, 8 }.Select(i => indexer.Indices()[i]));

            // A part whose formats are all "none" is left out with its separator.
            indexer.Load(Layout(0, 1, 0));
            // With group format 1 the group shows as its number. Slot 9 is group 2, patch 1, and
            // the bank part is left out.
            Assert.Equal(new[] { "0:00", "2:01" }, new[] { 0, 9 }.Select(i => indexer.Indices()[i]));

            // Display modes 1 and 2 number the slots from 0 or from 1.
            indexer.Load(Layout(2, 4, 2));
            // Mode 2 gives plain numbers 1 through 10 for the 10 slots.
            Assert.Equal(Enumerable.Range(1, 10).Select(i => i.ToString()), indexer.Indices());

            // Without a unit nothing is loaded.
            var none = new PatchIndexer();
            // A device ID of 0 counts as no unit, so Load must throw ArgumentException and leave
            // Indices null.
            DeviceProperty.Instance().ComDeviceID = 0;
            Assert.Throws<ArgumentException>(() => none.Load(DeviceProperty.Instance()));
            Assert.Null(none.Indices());
        }

        [Fact]
        public void LimitedStackKeepsTheLastPushesNewestFirst()
        {
            var stack = new LimitedStack<int>(5);
            for (int i = 1; i <= 7; i++)
                stack.Push(i);
            Assert.Equal(5, stack.Count);
            // ToList lists the oldest first, while Pop returns the newest. Pushes 1 and 2 were
            // dropped once the capacity of 5 was reached.
            Assert.Equal(new[] { 3, 4, 5, 6, 7 }, stack.ToList());
            Assert.Equal(7, stack.Pop());
            stack.Push(8);
            // After 7 is popped and 8 is pushed, five items remain. Five pops empty the stack, and
            // the sixth throws.
            Assert.Equal(new[] { 8, 6, 5, 4, 3 }, Enumerable.Range(0, 5).Select(i => stack.Pop()));
            Assert.Throws<IndexOutOfRangeException>(() => stack.Pop());
        }

        [Fact]
        public void SortJsonKeepsFoldersWithTheirPatches()
        {
            var sort = new SortJson
            {
                Sorts = new List<SortObject>
                {
                    new SortObject { Path = @"C:\Pool\Backup\B1", Model = "G5n", IsFolder = true,
                        SubItem = new List<SortObject> { new SortObject { Path = @"C:\Pool\Backup\B1\0 - A.zptc", SubItem = new List<SortObject>() } } },
                    new SortObject { Path = @"C:\Pool\Lead.zptc", SubItem = new List<SortObject>() }
                }
            };
            var json = new JavaScriptSerializer();
            // Serializes and then deserializes, so the asserts check that top-level order, Model,
            // IsFolder and the nested SubItem all come back unchanged.
            var back = json.Deserialize<SortJson>(json.Serialize(sort));
            Assert.Equal(new[] { @"C:\Pool\Backup\B1", @"C:\Pool\Lead.zptc" }, back.Sorts.Select(s => s.Path));
            Assert.Equal(new object[] { "G5n", true, @"C:\Pool\Backup\B1\0 - A.zptc" },
                new object[] { back.Sorts[0].Model, back.Sorts[0].IsFolder, back.Sorts[0].SubItem.Single().Path });
        }
    }
}
