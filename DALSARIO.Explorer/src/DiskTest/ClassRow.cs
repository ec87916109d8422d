/*
 * Row data for a bound list: each ClassRow pairs a read class with a brush and a localized name,
 * and notifies the view when its count changes.
 */
using System.ComponentModel;
using System.Windows.Media;
using DALSARIO.Explorer.Core.Benchmark;
using Dalsario.Design;

namespace DALSARIO.Explorer.DiskTest
{
    public sealed record VolumeChoice(string Root, string Text, long Free);

    public sealed class ClassRow : INotifyPropertyChanged
    {
        private long _count;
        public ClassRow(ReadClass cls, Brush brush) { Class = cls; Brush = brush; }
        public ReadClass Class { get; }
        public Brush Brush { get; }
        public string Name => DalsarioTexts.Instance["Plattentest.Klasse." + Class];
        public long Count
        {
            get => _count;
            // Only CountText is announced, and only on a real change, so bindings to Count itself
            // are not refreshed.
            set { if (_count != value) { _count = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CountText))); } }
        }
        /// <summary>
        /// N0 uses the current culture with no decimals, so 1234567 shows as 1,234,567 under en-US.
        /// </summary>
        public string CountText => _count.ToString("N0");
        public event PropertyChangedEventHandler? PropertyChanged;
    }

}
