/*
 * Holds one edit band: an id, an action, begin and end positions with matching long times, and an
 * offset. It also keeps Prev counterparts of the action, positions, times and offset, plus a
 * LastBand flag. Every value is a plain settable property with no validation or range check. The
 * constructors set only the current values, so Prev values and LastBand keep their type defaults
 * until assigned.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class EditBandInfo : IEditBandInfo
    {
        private int _id;
        private EditBandAction _action;
        private EditBandAction _prevAction;
        private int _begin;
        private int _end;
        private int _prevBegin;
        private int _prevEnd;
        private float _offset;
        private float _prevOffset;
        private bool _lastBand;

        #region IEditBands interface properties

        public int Id
        {
            get => _id;
            set => _id = value;
        }

        public EditBandAction Action
        {
            get => _action;
            set => _action = value;
        }

        public EditBandAction PrevAction
        {
            get => _prevAction;
            set => _prevAction = value;
        }

        public int Begin
        {
            get => _begin;
            set => _begin = value;
        }

        /// <summary>
        /// Times are stored as longs beside the int positions; nothing here keeps the two in step.
        /// </summary>
        public long BeginTime { get; set; }

        public int End
        {
            get => _end;
            set => _end = value;
        }

        public long EndTime { get; set; }

        public int PrevBegin
        {
            get => _prevBegin;
            set => _prevBegin = value;
        }

        public long PrevBeginTime { get; set; }

        public int PrevEnd
        {
            get => _prevEnd;
            set => _prevEnd = value;
        }

        public long PrevEndTime { get; set; }

        public float Offset
        {
            get => _offset;
            set => _offset = value;
        }

        public float PrevOffset
        {
            get => _prevOffset;
            set => _prevOffset = value;
        }

        public bool LastBand
        {
            get => _lastBand;
            set => _lastBand = value;
        }
        #endregion

        /// <summary>
        /// Default band: id 0, Offset action, zero positions and times, and an offset of 0.0.
        /// </summary>
        public EditBandInfo() : this(0, EditBandAction.Offset, 0, 0, 0, 0, 0.0f) { }

        /// <summary>
        /// Passes src's id, action, begin, begin time, end, end time and offset to the full
        /// constructor; src must not be null.
        /// </summary>
        public EditBandInfo(EditBandInfo src) : this(src.Id, src.Action, src.Begin, src.BeginTime, src.End, src.EndTime, src.Offset) { }

        public EditBandInfo(int id, EditBandAction action, int begin, long beginTime, int end, long endTime, float offset)
        {
            _id = id;
            _action = action;
            _begin = begin;
            BeginTime = beginTime;
            _end = end;
            EndTime = endTime;
            _offset = offset;
        }
    }
}
