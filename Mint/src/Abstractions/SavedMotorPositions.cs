/*
 * Data-contract models for saved motor positions, presets, per-motor move filters, forbidden
 * position ranges and named positions, whose setters raise PropertyChanged only when the value
 * actually differs. PresetsData and SavedMotorPositionsClass receive a save callback through Setup
 * and call it with themselves whenever one of their observable collections changes or an item
 * inside one changes. Setup must therefore run after the object is loaded, because only the
 * collections present at that moment are watched. ForbiddenMotorPositionRange and
 * NamedMotorPosition round-trip through tab-separated text: ToString writes the fields and
 * FromTabulatedString reads them back. Copies are made either by Transfer of selected fields or by
 * cloning through JSON serialization.
 */
using Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Mint.Services;

namespace Mint.Abstractions
{
    /// <summary>
    /// Pairs a list of per-motor move choices with a switch that turns the whole filter on or off.
    /// </summary>
    [DataContract]
    public class MoveMotorFilterInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


       
        [DataMember]
        public List<MoveMotorOrNotFilter> MoveMotorOrNotFilters
        {
            get => _MoveMotorOrNotFilters;
            set
            {
                // Equals on a List compares references. Assigning a new list with the same
                // contents still raises the event, while adding to or removing from the current
                // list raises nothing.
                if (Equals(_MoveMotorOrNotFilters, value)) return;
                _MoveMotorOrNotFilters = value;
                OnPropertyChanged();
            }
        }
        private List<MoveMotorOrNotFilter> _MoveMotorOrNotFilters = new List<MoveMotorOrNotFilter>();
        
        
        [DataMember]
        public bool IsFilterEnabled
        {
            get => _IsFilterEnabled;
            set
            {
                if (_IsFilterEnabled == value) return;
                _IsFilterEnabled = value;
                OnPropertyChanged();
            }
        }
        private bool _IsFilterEnabled = false;
    }
    
    /// <summary>
    /// One entry per motor index, with a display title and whether that motor is to be moved.
    /// </summary>
    [DataContract]
    public class MoveMotorOrNotFilter : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [DataMember]
        public int Index
        {
            get => _Index;
            set
            {
                if (_Index == value) return;
                _Index = value;
                OnPropertyChanged();
            }
        }
        private int _Index;
        
        
        [DataMember]
        public string Title
        {
            get => _Title;
            set
            {
                // Ordinal comparison means only an exact character match counts as unchanged. Two
                // nulls are equal, so setting a null Title to null raises nothing.
                if (string.Equals(_Title, value, StringComparison.Ordinal)) return;
                _Title = value;
                OnPropertyChanged();
            }
        }
        private string _Title;
        
        
        [DataMember]
        public bool Move
        {
            get => _Move;
            set
            {
                if (_Move == value) return;
                _Move = value;
                OnPropertyChanged();
            }
        }
        private bool _Move;
        /// <summary>
        /// Values go through the property setters, but no handler can be attached yet, so these
        /// raise no visible events.
        /// </summary>
        public MoveMotorOrNotFilter(int index, string title)
        {
            Index = index;
            Title = title;
        }

        /// <summary>
        /// Yields Index 0, a null Title and Move false, for serializers or callers that fill the
        /// properties afterwards.
        /// </summary>
        public MoveMotorOrNotFilter()
        {

        }
    }
    
    
    
    
    
    
    
    
    /// <summary>
    /// Holds the preset list and writes the whole object through the supplied callback on every
    /// change to it.
    /// </summary>
    [DataContract]
    public class PresetsData
    {

        /// <summary>
        /// Call this once, after deserialization; each further call attaches the handlers again, so
        /// every change would be saved once more per call.
        /// </summary>
        public void Setup(Action<PresetsData> saveToFile)
        {
            SaveToFile = saveToFile;
            Items.CollectionChanged += Positions_CollectionChanged;
            Items.ItemPropertyChanged += Positions_ItemPropertyChanged;
        }
        /// <summary>
        /// Runs when a property of a preset already in Items changes, so an edit inside a preset is
        /// saved just like an add or remove.
        /// </summary>
        private void Positions_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            SaveToFile(this);
        }

        private void Positions_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SaveToFile(this);
        }


        /// <summary>
        /// The private setter lets deserialization supply the collection; handlers attached by
        /// Setup belong to whichever instance is present when Setup runs.
        /// </summary>
        [DataMember]
        public FullyObservableCollection<PresetData> Items { get; private set; } = new FullyObservableCollection<PresetData>();

        /// <summary>
        /// Not a DataMember, so it is never stored and must be given again through Setup after each
        /// load.
        /// </summary>
        private Action<PresetsData> SaveToFile;
    }

    /// <summary>
    /// DateTime.MinValue stands for no upload time recorded yet.
    /// </summary>
    [DataContract]
    class ConfigBackupState
    {
        [DataMember]
        public DateTime LastConfigUploadTime { get; set; } = DateTime.MinValue;
    }

    [DataContract]
    public class SavedMotorPosition : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// With NullValueHandling.Ignore, a null dictionary is left out of the JSON, and a null in
        /// incoming JSON is skipped, so the empty default stays.
        /// </summary>
        [DataMember]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<int, int> MotorPositions
        {
            get => _MotorPositions;
            private set
            {
                if (Equals(_MotorPositions, value)) return;
                _MotorPositions = value;
                OnPropertyChanged();
            }
        }
        private Dictionary<int, int> _MotorPositions = new Dictionary<int, int>();


        [DataMember]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<int, double> MotorPositionsUnits
        {
            get => _MotorPositionsUnits;
            private set
            {
                if (Equals(_MotorPositionsUnits, value)) return;
                _MotorPositionsUnits = value;
                // UsePositionsInUnits is derived from this dictionary, so listeners bound to it
                // are notified as well. Changing entries of the existing dictionary raises neither
                // event.
                OnPropertyChanged(nameof(UsePositionsInUnits));
                OnPropertyChanged();
            }
        }
        private Dictionary<int, double> _MotorPositionsUnits = new Dictionary<int, double>();



        /// <summary>
        /// Not serialized; computed on each read. For example, an entry {3: 12.5} gives true and an
        /// empty dictionary gives false.
        /// </summary>
        public bool UsePositionsInUnits
        { 
            get => (MotorPositionsUnits.Count > 0); 
        }



        [DataMember]
        public DateTime TimeCreated
        {
            get => _TimeCreated;
            set
            {
                if (DateTime.Equals(_TimeCreated, value)) return;
                _TimeCreated = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// A new instance is stamped with the local time at construction; Transfer or
        /// deserialization can overwrite it.
        /// </summary>
        private DateTime _TimeCreated = DateTime.Now;
        
        
        [DataMember]
        public string Name
        {
            get => _Name;
            set
            {
                if (string.Equals(_Name, value, StringComparison.Ordinal)) return;
                _Name = value;
                OnPropertyChanged();
            }
        }
        private string _Name = "";
        
        [DataMember]
        public string Comment
        {
            get => _Comment;
            set
            {
                if (string.Equals(_Comment, value, StringComparison.Ordinal)) return;
                _Comment = value;
                OnPropertyChanged();
            }
        }
        private string _Comment = "";
        
        
        [DataMember]
        public string Folder
        {
            get => _Folder;
            set
            {
                if (string.Equals(_Folder, value, StringComparison.Ordinal)) return;
                _Folder = value;
                OnPropertyChanged();
            }
        }
        private string _Folder = "";




        /// <summary>
        /// Set only in the constructor or by deserialization, so outside code cannot change an
        /// instance's identifier.
        /// </summary>
        [DataMember]
        public string GUID
        {
            get => _GUID;
            private set
            {
                if (string.Equals(_GUID, value, StringComparison.Ordinal)) return;
                _GUID = value;
                OnPropertyChanged();
            }
        }
        private string _GUID = "";

        /// <summary>
        /// Every constructed instance starts with a fresh random GUID string.
        /// </summary>
        public SavedMotorPosition()
        {
            GUID = Guid.NewGuid().ToString();
        }


        /// <summary>
        /// Copies only the descriptive fields. The target keeps its own GUID and both position
        /// dictionaries.
        /// </summary>
        public void Transfer(SavedMotorPosition source)
        {
            TimeCreated = source.TimeCreated;
            Name = source.Name;
            Comment = source.Comment;
            Folder = source.Folder;
        }


        /// <summary>
        /// For example, Folder "A" and Name "B" give "A\B"; an empty Folder gives "\B".
        /// </summary>
        public override string ToString()
        {
            return Folder + "\\" + Name;
        }

        /// <summary>
        /// Round-trips through JSON serialization, so the result holds only what that serialization
        /// carries over.
        /// </summary>
        public SavedMotorPosition DeepCopy()
        {
            return JsonSerializationHelpers.DeepCloneUsingJsonSerialization(this);
        }

    }

    /// <summary>
    /// Reduced form holding just the name and folder of a saved position.
    /// </summary>
    [DataContract]
    public class SmallSavedMotorPosition
    {
        [DataMember]
        public string Name { get; set; } = "";

        [DataMember]
        public string Folder { get; set; } = "";
    }

    /// <summary>
    /// Root object for saved positions and the motor move filter; it saves itself through the Setup
    /// callback whenever any of these changes.
    /// </summary>
    [DataContract]
    public class SavedMotorPositionsClass : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [DataMember]
        public FullyObservableCollection<SavedMotorPosition> Positions
        {
            get => _Positions;
            private set
            {
                if (Equals(_Positions, value)) return;
                _Positions = value;
                OnPropertyChanged();
            }
        }
        private FullyObservableCollection<SavedMotorPosition> _Positions = new FullyObservableCollection<SavedMotorPosition>();

        /// <summary>
        /// A plain property rather than a collection, so it reaches the save callback through
        /// CheckIfFilterOnChanged.
        /// </summary>
        [DataMember]
        public bool UseMotorFilter
        {
            get => _UseMotorFilter;

            set
            {
                if (_UseMotorFilter == value) return;
                _UseMotorFilter = value;
                OnPropertyChanged();
            }
        }
        private bool _UseMotorFilter = false;



        [DataMember]
        public FullyObservableCollection<MoveMotorOrNotFilter> MotorsToMoveFilter
        {
            get => _MotorsToMoveFilter;
            private set
            {
                if (Equals(_MotorsToMoveFilter, value)) return;
                _MotorsToMoveFilter = value;
                OnPropertyChanged();
            }
        }
        private FullyObservableCollection<MoveMotorOrNotFilter> _MotorsToMoveFilter = new FullyObservableCollection<MoveMotorOrNotFilter>();


        /// <summary>
        /// The same two handlers serve both collections, so a change in either saves the whole
        /// object. Call this once, after the collections are final; repeated calls add duplicate
        /// subscriptions.
        /// </summary>
        public void Setup(Action<SavedMotorPositionsClass> saveToFile)
        {

            SaveToFile = saveToFile;
            PropertyChanged += CheckIfFilterOnChanged;
            Positions.CollectionChanged += Positions_CollectionChanged;
            Positions.ItemPropertyChanged += Positions_ItemPropertyChanged;
            MotorsToMoveFilter.CollectionChanged += Positions_CollectionChanged;
            MotorsToMoveFilter.ItemPropertyChanged += Positions_ItemPropertyChanged;
        }

        /// <summary>
        /// Only UseMotorFilter triggers a save here; replacing Positions or MotorsToMoveFilter
        /// through their setters does not.
        /// </summary>
        void CheckIfFilterOnChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(UseMotorFilter))
                SaveToFile(this);
        }

        private void Positions_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            SaveToFile(this);
        }

        private void Positions_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SaveToFile(this);
        }

        private Action<SavedMotorPositionsClass> SaveToFile;


        /// <summary>
        /// Parses first and then wires the callback, so the returned object saves on its first
        /// change.
        /// </summary>
        [Obsolete]
        public static SavedMotorPositionsClass ParseFromJson(string jsonString, Action<SavedMotorPositionsClass> saveToFile)
        {
            SavedMotorPositionsClass toreturn = JsonSerializationHelpers.ParseFromStringNoThrow<SavedMotorPositionsClass>(jsonString);
            toreturn.Setup(saveToFile);

            return toreturn;
        }
    }

    /// <summary>
    /// A band of positions from From to To, bounds included, that can be switched off.
    /// </summary>
    [DataContract]
    public class ForbiddenMotorPositionRange : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        [DataMember]
        public bool IsEnabled
        {
            get => _IsEnabled;
            set
            {
                if (_IsEnabled == value) return;
                _IsEnabled = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// A new range is enabled by default.
        /// </summary>
        private bool _IsEnabled = true;
        
        
        [DataMember]
        public double From
        {
            get => _From;
            set
            {
                if (_From == value) return;
                _From = value;
                OnPropertyChanged();
            }
        }
        private double _From;
        
        
        [DataMember]
        public double To
        {
            get => _To;
            set
            {
                if (_To == value) return;
                _To = value;
                OnPropertyChanged();
            }
        }
        private double _To;

        /// <summary>
        /// Both bounds are inclusive: with From 10 and To 20, both 10 and 20 are in range and 20.1
        /// is not. If From is greater than To, no position is in range.
        /// </summary>
        public bool IsPositionInRange(double position)
        {
            return (position >= From) && (position <= To);
        }

        /// <summary>
        /// IsEnabled is not consulted here. With From 10 and To 20: 5 to 15 returns true through
        /// the first test, 25 to 18 through the second, and 12 to 25 returns false because it
        /// starts inside the range.
        /// </summary>
        public bool WillCrossThisRange(double currentPosition, double targetPosition)
        {
            if ((currentPosition <= From) && (targetPosition >= From))
                return (true);

            if ((currentPosition >= To) && (targetPosition <= To))
                return (true);

            return (false);
        }

        public override string ToString()
        {
            // Produces e.g. "10\t20\tTrue". The boolean is written as True or False, which
            // bool.Parse accepts when the line is read back.
            return From.ToString() + "\t" + To.ToString() + "\t" + (IsEnabled ? true : false);
        }

        public void Transfer(ForbiddenMotorPositionRange source)
        {
            IsEnabled = source.IsEnabled;
            From = source.From;
            To = source.To;
        }

        public static ForbiddenMotorPositionRange FromTabulatedString(string text)
        {
            char delimiter = '\t';
            // Counts the fields in a default instance's own output ("0\t0\tTrue" gives 3), so the
            // parser follows whatever ToString writes.
            var items = new ForbiddenMotorPositionRange().ToString().Split(delimiter);

            int numberOfItemsForForbiddenMotorPositionRange = items.Count();
            var splitLine = (text.Split(delimiter)).ToList();
            // A line with too few or extra tabs returns null without trying to parse it.
            if (splitLine.Count != numberOfItemsForForbiddenMotorPositionRange)
            {
                return null;
            }
            
            try
            {
                ForbiddenMotorPositionRange newPosition = new ForbiddenMotorPositionRange()
                {
                    From = double.Parse(splitLine[0]),
                    To = double.Parse(splitLine[1]),
                    IsEnabled = bool.Parse(splitLine[2])
                };

                return newPosition;
            }
            catch (Exception ex)
            {
                // A number or boolean that does not parse is logged, and null is returned instead
                // of an exception.
                exceptionLogger.logException(ex);
                return null;
            }
        }
    }

    [DataContract]
    public class NamedMotorPosition : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [DataMember]
        public string Name
        {
            get => _Name;
            set
            {
                if (string.Equals(_Name, value, StringComparison.Ordinal)) return;
                _Name = value;
                OnPropertyChanged();
            }
        }
        private string _Name = "Untitled";
        
        
        [DataMember]
        public string ShortName
        {
            get => _ShortName;
            set
            {
                if (string.Equals(_ShortName, value, StringComparison.Ordinal)) return;
                _ShortName = value;
                OnPropertyChanged();
            }
        }
        private string _ShortName = "";


        [DataMember]
        public int Position
        {
            get => _Position;
            set
            {
                if (_Position == value) return;
                _Position = value;
                OnPropertyChanged();
            }
        }
        private int _Position;

        /// <summary>
        /// Not a DataMember, so it is not stored, and it is absent from ToString and so from
        /// IsSameAs.
        /// </summary>
        public int Index
        {
            get => _Index;
            set
            {
                if (_Index == value) return;
                _Index = value;
                OnPropertyChanged();
            }
        }
        private int _Index = 0;



        public NamedMotorPosition DeepClone()
        {
            return JsonSerializationHelpers.DeepCloneUsingJsonSerialization(this);
        }


        public override string ToString()
        {
            // Produces e.g. "Home\tH\t1500".
            return Name + "\t" + ShortName + "\t" + Position.ToString();
        }

        /// <summary>
        /// A Name or ShortName that contains a tab splits into more than three fields and gives
        /// null.
        /// </summary>
        public static NamedMotorPosition FromTabulatedString(string text)
        {
            char delimiter = '\t';
            var items = new NamedMotorPosition().ToString().Split(delimiter);

            int numberOfItemsForNamedMotorPosition = items.Count();
            var splitLine = (text.Split(delimiter)).ToList();
            if (splitLine.Count != numberOfItemsForNamedMotorPosition)
            {
                return null;
            }

            try
            {
                NamedMotorPosition newMotorPosition = new NamedMotorPosition()
                {
                    Name = splitLine[0],
                    ShortName = splitLine[1],
                    Position = (int)Math.Round(double.Parse(splitLine[2])),
                };

                return newMotorPosition;
            }
            catch (Exception ex)
            {
                exceptionLogger.logException(ex);
                return null;
            }
        }

        /// <summary>
        /// Two items match when Name, ShortName and Position agree; Index is ignored.
        /// </summary>
        public bool IsSameAs(NamedMotorPosition item)
        {
            return item.ToString() == ToString();
        }
    }
}
