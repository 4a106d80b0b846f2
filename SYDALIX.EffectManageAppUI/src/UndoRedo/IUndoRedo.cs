/*
 * Contract for an undo stack that records item backups tagged by action kind and can report
 * whether it is empty.
 */
using SYDALIX.Common.InterfaceCommon;
using SYDALIX.Core.ObjectComponent;
using System;
using System.Collections.Generic;

namespace SYDALIX.EffectManageAppUI.UndoRedo
{
    public interface IUndoRedo
    {
        /// <summary>
        /// The list is passed by ref, so an implementation may replace the caller's list.
        /// </summary>
        int Undo(ref List<PatchRows> list, ICommon interactSys, PatchPanel patchPanel);
        void InsertUndo(List<ItemBackup> list, int type);
        void InsertUndo(List<ItemBackup> list, ActionType type);
        Boolean IsStackUndoEmpty();
        void Clear();
    }
}
