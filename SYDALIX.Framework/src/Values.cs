/*
 * Holds an int and raises ValueChanged, carrying the old and new value, each time the setter
 * stores a different value; storing an equal value raises nothing.
 */
using System;

namespace SYDALIX.Framework
{
    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(int lastValue, int newValue)
        {
            LastValue = lastValue;
            NewValue = newValue;
        }

        public int LastValue { get; }

        public int NewValue { get; }
    }

    /// <summary>An int that raises ValueChanged when it is set to a different value.</summary>
    public class Values
    {
        private int _value;

        public Values(int value)
        {
            _value = value;
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged;

        public int Value
        {
            get { return _value; }
            set
            {
                // The new value is stored before the event fires, so a handler that reads Value
                // already sees the new value.
                var last = _value;
                _value = value;
                if (last != value)
                {
                    ValueChanged?.Invoke(this, new ValueChangedEventArgs(last, value));
                }
            }
        }
    }
}
