/*
 * Holds one serializable numeric range and raises a change notification when a different range is
 * assigned.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Mint.Abstractions.Generic;

namespace Mint.Tools.MoveMotorSometimes;

[System.Runtime.Serialization.DataContract]
public class RangeToAvoid : INotifyPropertyChanged
{
	private DoubleRange _Range = new DoubleRange();

	public event PropertyChangedEventHandler PropertyChanged;

	[DataMember]
	public DoubleRange Range
	{
		get
		{
			return _Range;
		}
		set
		{
			// Static Equals defers to DoubleRange's own equality, so assigning an equal range
			// raises no event.
			if (Equals(_Range, value))
			{
				return;
			}
			_Range = value;
			OnPropertyChanged(new PropertyChangedEventArgs(nameof(Range)));
		}
	}

	protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
	{
		// The null-conditional call skips raising when nothing has subscribed.
		PropertyChanged?.Invoke(this, eventArgs);
	}
}
