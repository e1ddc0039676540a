/*
 * Holds WPF styles in an observable sorted dictionary keyed by name, ordering entries by key with
 * a culture-invariant, case-insensitive comparison.
 */
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System;

namespace IxvaBex
{
    public class ObservableStyleDictionary : ObservableSortedDictionary<string, Style>
    {
        public ObservableStyleDictionary() : base(new KeyComparer())
        {
        }
        private class KeyComparer : IComparer<DictionaryEntry>
        {
            /// <summary>
            /// Both keys are cast to string, so every entry key must be a string.
            /// </summary>
            public int Compare(DictionaryEntry entry1, DictionaryEntry entry2)
            {
                return String.Compare((string)entry1.Key, (string)entry2.Key, StringComparison.InvariantCultureIgnoreCase);
            }
        }
    }
}
