using com.sydalix.presentation;
using Common;
using Core;
using EffectManageApp;
using SYDALIX.Common.InterfaceCommon;
using SYDALIX.Core.Object;
using SYDALIX.EffectManageAppUI.UndoRedo;
using SYDALIX.Framework.Command;
using Framework.Command;
using Framework.FileHandle;
using Framework.Multimedia.Midi;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using SYDALIX.Core.ObjectComponent;

namespace SYDALIX.EffectManageAppUI
{
    public partial class PatchPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Static, so every PatchPanel instance reads and writes this same list.
        /// </summary>
        public static List<PatchRows> ListPatch = new List<PatchRows>();

        private static readonly Brush brushDefault =
            Brushes.White;
        private static readonly Brush brushHighlight = Brushes.White;

        /// <summary>
        /// All the highlight thicknesses below are built from this value, so changing it resizes
        /// every one of them together.
        /// </summary>
        private static readonly int thicknessHighlight = 3;
        /// <summary>
        /// Only the top edge is 3 units thick; the other three sides are 0.
        /// </summary>
        private static readonly Thickness thicknessTop = new Thickness(0, thicknessHighlight, 0, 0);
        private static readonly Thickness thicknessBottom =
            new Thickness(0, 0, 0, thicknessHighlight);

        private static readonly Thickness thicknessNone = new Thickness(thicknessHighlight);

        /// <summary>
        /// Left, top and right are 3 units and the bottom is open; thicknessMultBottom mirrors this
        /// with the top open.
        /// </summary>
        private static readonly Thickness thicknessMultTop =
            new Thickness(thicknessHighlight, thicknessHighlight, thicknessHighlight, 0);
        private static readonly Thickness thicknessMultBottom =
            new Thickness(thicknessHighlight, 0, thicknessHighlight, thicknessHighlight);
        private static readonly Thickness thicknessFull = new Thickness(thicknessHighlight);

        /// <summary>
        /// 268435456 is 256 * 1024 * 1024, a limit of 256 MiB on JSON length.
        /// </summary>
        private static readonly int maxJsonLength = 268435456;
        public static ResourceDictionary dict = new ResourceDictionary();

        private enum DragDestination
        {
            PatchList,
            PatchPool
        }

        /// <summary>
        /// Unlike DragDestination, a drag can also start from somewhere other than the two panels.
        /// </summary>
        private enum DragSource
        {
            PatchList,
            PatchPool,
            Other
        }

        private enum NameType
        {
            Patch,
            Bank,
            Group
        }

        /// <summary>
        /// These flags are static, so they are shared by all panels.
        /// </summary>
        public static bool IsSendBufferBackup = true;

        public static bool AllowBakcupSelect = false;

        // Time delay trước khi cuộn tự động
        private static readonly int dragToScrollTime = 3000; // in milliseconds

        // Used to force select cell in DataGrid
        private static readonly System.Reflection.MethodInfo
            SelectCellMethod = typeof(DataGrid).GetMethod("HandleSelectionForCellInput",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    }
}
