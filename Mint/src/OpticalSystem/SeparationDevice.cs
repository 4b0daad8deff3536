/*
 * Models a separation device by index and title with two observable lists, motor position curves
 * and messengers, also exposed together through AllItems. Membership changes in either list
 * re-point every item's ParentSeparationDevice at this device and announce both the list and
 * AllItems, while property edits inside items announce only the list name. The class is marked for
 * the data contract and can be parsed from JSON; its sanity check result is kept out of JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using Utils;
using System.Collections.Specialized;
using Mint;

namespace Mint.OpticalSystem
{
    [DataContract()]
    public class SeparationDevice : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [DataMember()]
        public int Index
        {
            get
            {
                return _Index;
            }
            set
            {
                if (_Index == value)
                    return;

                _Index = value;
                this.OnPropertyChanged();
            }
        }
        private int _Index;

        [DataMember()]
        public string Title
        {
            get
            {
                return _Title;
            }

            set
            {
                if (string.Equals(_Title, value, StringComparison.Ordinal))
                    return;

                _Title = value;
                this.OnPropertyChanged();
            }
        }
        private string _Title = "";

        [DataMember()]
        public FullyObservableCollection<SeparationMotorPositionCurve> MotorPositionCurves { get; } = new FullyObservableCollection<SeparationMotorPositionCurve>();

        [DataMember()]
        public FullyObservableCollection<SeparationMessenger> Messengers { get; } = new FullyObservableCollection<SeparationMessenger>();

        [JsonIgnore]
        public SanityCheckResultClass SanityCheckResult { get; } = new SanityCheckResultClass();

        public SeparationDevice()
        {
            // Subscriptions are made once here; the lists are get-only, so they are never swapped
            // and need no resubscription.
            this.MotorPositionCurves.CollectionChanged += MotorPositionCurves_CollectionChanged;
            this.MotorPositionCurves.ItemPropertyChanged += MotorPositionCurves_ItemPropertyChanged;
            this.Messengers.CollectionChanged += Messengers_CollectionChanged;
            this.Messengers.ItemPropertyChanged += Messengers_ItemPropertyChanged;
        }

        public List<object> AllItems
        {
            get
            {
                // Builds a new list on every read, curves first and then messengers, so changes to
                // the returned list do not reach the device; listeners learn of new content
                // through the AllItems notification raised on membership changes.
                var items = this.MotorPositionCurves.Cast<object>().ToList();
                items.AddRange(this.Messengers.Cast<object>());
                return items;
            }
        }

        public static string GenerateDefaultNameFromIndex(int index)
        {
            // Index 0 gives "OPA Separation"; index 3 gives "Mixer 3 Separation".
            return (index == 0 ? "OPA Separation" : "Mixer " + index.ToString() + " Separation");
        }

        private void Messengers_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            this.OnPropertyChanged(nameof(Messengers));
        }

        private void Messengers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.OnPropertyChanged(nameof(Messengers));
            this.OnPropertyChanged(nameof(AllItems));

            // All messengers are re-linked, not only new ones, which also covers a reset whose
            // event carries no item list.
            foreach (var item in this.Messengers)
            {
                item.ParentSeparationDevice = this;
            }
        }

        private void MotorPositionCurves_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            // Item edits do not raise AllItems, because its membership is unchanged.
            this.OnPropertyChanged(nameof(MotorPositionCurves));
        }

        private void MotorPositionCurves_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.OnPropertyChanged(nameof(MotorPositionCurves));
            this.OnPropertyChanged(nameof(AllItems));

            // As with messengers, every curve is re-linked after any change, so the parent link
            // holds for each current member.
            foreach (var item in this.MotorPositionCurves)
            {
                item.ParentSeparationDevice = this;
            }
        }

        public static SeparationDevice ParseFromJson(string jsonString)
        {
            return Utils.JsonSerializationHelpers.ParseFromStringNoThrow<SeparationDevice>(jsonString);
        }
    }
}
