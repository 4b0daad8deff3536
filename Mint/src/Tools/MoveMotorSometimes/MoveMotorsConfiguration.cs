/*
 * Stores a serializable list of per-motor settings and reports whether any motor has been
 * configured.
 */
using System.Linq;
using System.Runtime.Serialization;
using Utils;

namespace Mint.Tools.MoveMotorSometimes;

[DataContract]
public class MoveMotorsConfiguration
{
	/// <summary>
	/// False when the Motors list is empty.
	/// </summary>
	public bool HasAnyMotors => Motors.Any();

	[DataMember]
	public FullyObservableCollection<SingleMotorConfiguration> Motors { get; set; } = new FullyObservableCollection<SingleMotorConfiguration>();
}
